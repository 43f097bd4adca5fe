// Stand-in for Rhino.Display and the document's view table: one perspective model view whose
// viewport keeps a real camera (location, target, up, projection, lens), construction plane and
// display mode; zooms move that camera, and captures draw the view plainly (background, the
// construction grid, and each visible object's bounding box projected through the camera).
using System.Drawing;
using Rhino.DocObjects;
// System.Drawing runs here on libgdiplus (System.Drawing.EnableUnixSupport), not only on Windows.
#pragma warning disable CA1416
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None, Top, Bottom, Left, Right, Front, Back, Perspective }

    public class DisplayModeDescription
    {
        private static readonly DisplayModeDescription[] Modes =
            { new("Wireframe"), new("Shaded"), new("Rendered") };

        private DisplayModeDescription(string name) => EnglishName = name;

        public string EnglishName { get; }

        public static DisplayModeDescription[] GetDisplayModes() => (DisplayModeDescription[])Modes.Clone();

        public static DisplayModeDescription? FindByName(string englishName) =>
            Array.Find(Modes, m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc) => ActiveViewport = new RhinoViewport(doc);

        public RhinoViewport ActiveViewport { get; }

        /// <summary>Nothing is on screen, so there is nothing to redraw.</summary>
        public void Redraw() { }

        /// <summary>The view as shown: viewport size, grid and axes.</summary>
        public Bitmap CaptureToBitmap() => ActiveViewport.Draw(ActiveViewport.Size, true, true);

        /// <summary>
        /// World axes and construction plane axes share one flag here, and either one draws only
        /// the construction plane's X and Y axes. Rhino treats the two separately.
        /// </summary>
        public Bitmap CaptureToBitmap(Size size, bool grid, bool worldAxes, bool cplaneAxes) =>
            ActiveViewport.Draw(size, grid, worldAxes || cplaneAxes);
    }

    /// <summary>A page layout view; the stand-in document has none.</summary>
    public class RhinoPageView : RhinoView
    {
        private RhinoPageView(RhinoDoc doc) : base(doc) { }
    }

    public class RhinoViewport
    {
        private readonly RhinoDoc _doc;
        private Plane _cplane = Plane.WorldXY;

        internal RhinoViewport(RhinoDoc doc)
        {
            _doc = doc;
            SetProjection(DefinedViewportProjection.Perspective, "Perspective", false);
        }

        public string Name { get; private set; } = "";
        /// <summary>
        /// The size is fixed at 800 by 600 and cannot be set, whereas a Rhino viewport takes its
        /// size from its view window.
        /// </summary>
        internal Size Size { get; } = new(800, 600);
        public Point3d CameraLocation { get; private set; }
        public Point3d CameraTarget { get; private set; }
        public Vector3d CameraUp { get; set; }
        public bool IsPerspectiveProjection { get; private set; }
        /// <summary>The stand-in has no two-point perspective mode.</summary>
        public bool IsTwoPointPerspectiveProjection => false;

        /// <summary>Parallel and looking straight down the construction plane's Z.</summary>
        public bool IsPlanView
        {
            get
            {
                var forward = CameraTarget - CameraLocation;
                var z = _cplane.ZAxis;
                return !IsPerspectiveProjection && forward.Unitize() && z.Unitize() && forward * z < -1 + 1e-9;
            }
        }

        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Shaded")!;

        /// <summary>35 mm lens length of the perspective projection.</summary>
        internal double LensLength = 50.0;

        /// <summary>Half the height of what a parallel projection shows.</summary>
        internal double ParallelHalfHeight = 10.0;

        public Plane ConstructionPlane() => _cplane;

        public ConstructionPlane GetConstructionPlane() => new() { Plane = _cplane };

        public void SetConstructionPlane(Plane plane) => _cplane = plane;

        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
        {
            if (updateTargetLocation) CameraTarget += cameraLocation - CameraLocation;
            CameraLocation = cameraLocation;
        }

        public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
        {
            if (updateCameraLocation) CameraLocation += targetLocation - CameraTarget;
            CameraTarget = targetLocation;
        }

        /// <summary>Either the target moves in front of the camera, or the camera moves behind the target.</summary>
        public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            var direction = cameraDirection;
            if (!direction.Unitize()) return;
            var distance = CameraLocation.DistanceTo(CameraTarget);
            if (updateTargetLocation) CameraTarget = CameraLocation + direction * distance;
            else CameraLocation = CameraTarget - direction * distance;
        }

        /// <summary>Keeps what is seen at the target the same size.</summary>
        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            // The symmetricFrustum argument is ignored here. In Rhino it chooses whether the
            // frustum is symmetric.
            if (IsPerspectiveProjection) ParallelHalfHeight = CameraLocation.DistanceTo(CameraTarget) * HalfHeightPerDistance;
            IsPerspectiveProjection = false;
            return true;
        }

        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            IsPerspectiveProjection = true;
            if (lensLength > 0) LensLength = lensLength;
            return true;
        }

        /// <summary>The named projections of Rhino's standard views, looking at the world origin.</summary>
        public bool SetProjection(DefinedViewportProjection projection, string? viewportName, bool updateConstructionPlane)
        {
            var (direction, up, plane) = projection switch
            {
                DefinedViewportProjection.Top => (-Vector3d.ZAxis, Vector3d.YAxis, Plane.WorldXY),
                DefinedViewportProjection.Bottom => (Vector3d.ZAxis, Vector3d.YAxis, new Plane(Point3d.Origin, -Vector3d.XAxis, Vector3d.YAxis)),
                DefinedViewportProjection.Front => (Vector3d.YAxis, Vector3d.ZAxis, new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis)),
                DefinedViewportProjection.Back => (-Vector3d.YAxis, Vector3d.ZAxis, new Plane(Point3d.Origin, -Vector3d.XAxis, Vector3d.ZAxis)),
                DefinedViewportProjection.Right => (-Vector3d.XAxis, Vector3d.ZAxis, new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis)),
                DefinedViewportProjection.Left => (Vector3d.XAxis, Vector3d.ZAxis, new Plane(Point3d.Origin, -Vector3d.YAxis, Vector3d.ZAxis)),
                DefinedViewportProjection.Perspective => (new Vector3d(-1, 1, -0.75), Vector3d.ZAxis, Plane.WorldXY),
                _ => (Vector3d.Zero, Vector3d.Zero, Plane.WorldXY),
            };
            if (!direction.Unitize()) return false;
            CameraTarget = Point3d.Origin;
            CameraLocation = CameraTarget - direction * 100.0;
            CameraUp = up;
            IsPerspectiveProjection = projection == DefinedViewportProjection.Perspective;
            if (!string.IsNullOrEmpty(viewportName)) Name = viewportName;
            if (updateConstructionPlane) _cplane = plane;
            return true;
        }

        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            CameraLocation = projection.CameraLocation;
            CameraTarget = projection.CameraTarget;
            CameraUp = projection.CameraUp;
            IsPerspectiveProjection = projection.IsPerspectiveProjection;
            LensLength = projection.LensLength;
            ParallelHalfHeight = projection.ParallelHalfHeight;
            return true;
        }

        /// <summary>Keeps the view direction and moves the camera so the box's bounding sphere fills the view.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            var direction = CameraTarget - CameraLocation;
            if (!direction.Unitize()) direction = -Vector3d.ZAxis;
            // A box without extent (one point) is shown as if it were one unit across.
            var radius = box.Diagonal.Length / 2 > 0 ? box.Diagonal.Length / 2 : 0.5;
            var aspect = (double)Size.Width / Size.Height;
            var halfHeight = radius / Math.Min(1.0, aspect);
            var halfAngle = Math.Atan(HalfHeightPerDistance * Math.Min(1.0, aspect));
            CameraTarget = box.Center;
            CameraLocation = CameraTarget - direction * (radius / Math.Sin(halfAngle));
            ParallelHalfHeight = halfHeight;
            return true;
        }

        /// <summary>Zooms to the visible objects; false when there are none.</summary>
        public bool ZoomExtents()
        {
            var box = BoundingBox.Empty;
            foreach (var o in VisibleObjects())
            {
                var b = o.ViewBox();
                if (b.IsValid) box.Union(b);
            }
            return ZoomBoundingBox(box);
        }

        /// <summary>A frustum test: true when some of the box's projected corners fall on screen.</summary>
        public bool IsVisible(BoundingBox bbox)
        {
            if (!bbox.IsValid) return false;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            var any = false;
            foreach (var corner in bbox.GetCorners())
            {
                if (Project(corner) is not { } p) continue;
                any = true;
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            }
            return any && maxX >= -1 && minX <= 1 && maxY >= -1 && minY <= 1;
        }

        /// <summary>Vertical half-size of the view per unit of distance: a 24 mm tall frame behind the lens.</summary>
        private double HalfHeightPerDistance => 12.0 / LensLength;

        private IEnumerable<RhinoObject> VisibleObjects() =>
            _doc.Objects.Items.Where(o => o.Visible && _doc.Layers.Items.ElementAtOrDefault(o.Committed.LayerIndex)?.IsVisible != false);

        /// <summary>Camera-space frame: right, up and forward unit vectors.</summary>
        private (Vector3d X, Vector3d Y, Vector3d Forward) Frame()
        {
            var forward = CameraTarget - CameraLocation;
            if (!forward.Unitize()) forward = -Vector3d.ZAxis;
            var x = Vector3d.CrossProduct(forward, CameraUp);
            if (!x.Unitize())
            {
                x = Vector3d.CrossProduct(forward, Math.Abs(forward.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.YAxis);
                x.Unitize();
            }
            return (x, Vector3d.CrossProduct(x, forward), forward);
        }

        /// <summary>Normalized screen position (-1..1 across the view), or null behind the camera.</summary>
        private Point2d? Project(Point3d point)
        {
            var (x, y, forward) = Frame();
            var v = point - CameraLocation;
            double cx = v * x, cy = v * y, depth = v * forward;
            var aspect = (double)Size.Width / Size.Height;
            if (!IsPerspectiveProjection)
                return new Point2d(cx / (ParallelHalfHeight * aspect), cy / ParallelHalfHeight);
            if (depth <= 1e-9) return null;
            var half = depth * HalfHeightPerDistance;
            return new Point2d(cx / (half * aspect), cy / half);
        }

        internal Bitmap Draw(Size size, bool grid, bool axes)
        {
            var bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
            using var g = Graphics.FromImage(bitmap);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.FromArgb(190, 190, 190));
            PointF? ToPixel(Point3d p) => Project(p) is { } n
                ? new PointF((float)((n.X + 1) / 2 * bitmap.Width), (float)((1 - n.Y) / 2 * bitmap.Height))
                : null;
            void Line(Pen pen, Point3d a, Point3d b)
            {
                if (ToPixel(a) is { } pa && ToPixel(b) is { } pb) g.DrawLine(pen, pa, pb);
            }

            // The grid is fixed at 100 by 100 units with lines every 10 units, instead of
            // following the document's grid settings as Rhino does.
            if (grid)
            {
                using var gridPen = new Pen(Color.FromArgb(150, 150, 150));
                for (var i = -50; i <= 50; i += 10)
                {
                    Line(gridPen, _cplane.Origin + i * _cplane.XAxis - 50 * _cplane.YAxis, _cplane.Origin + i * _cplane.XAxis + 50 * _cplane.YAxis);
                    Line(gridPen, _cplane.Origin - 50 * _cplane.XAxis + i * _cplane.YAxis, _cplane.Origin + 50 * _cplane.XAxis + i * _cplane.YAxis);
                }
            }
            if (axes)
            {
                using var xPen = new Pen(Color.FromArgb(150, 75, 75), 2);
                using var yPen = new Pen(Color.FromArgb(75, 150, 75), 2);
                Line(xPen, _cplane.Origin, _cplane.Origin + 50 * _cplane.XAxis);
                Line(yPen, _cplane.Origin, _cplane.Origin + 50 * _cplane.YAxis);
            }

            var shaded = DisplayMode.EnglishName != "Wireframe";
            // Objects are drawn only as their bounding boxes, plus a translucent screen-aligned
            // rectangle in any mode but Wireframe. Rhino draws the geometry itself.
            foreach (var o in VisibleObjects())
            {
                var box = o.ViewBox();
                if (!box.IsValid) continue;
                var color = ObjectColor(o);
                var c = box.GetCorners();
                if (shaded)
                {
                    var pixels = c.Select(ToPixel).OfType<PointF>().ToArray();
                    if (pixels.Length > 0)
                    {
                        using var fill = new SolidBrush(Color.FromArgb(96, color));
                        float left = pixels.Min(p => p.X), top = pixels.Min(p => p.Y);
                        g.FillRectangle(fill, left, top, pixels.Max(p => p.X) - left, pixels.Max(p => p.Y) - top);
                    }
                }
                using var pen = new Pen(color, o.Selected ? 3 : 1);
                int[][] edges = { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 3 }, new[] { 3, 0 }, new[] { 4, 5 }, new[] { 5, 6 },
                                  new[] { 6, 7 }, new[] { 7, 4 }, new[] { 0, 4 }, new[] { 1, 5 }, new[] { 2, 6 }, new[] { 3, 7 } };
                foreach (var e in edges) Line(pen, c[e[0]], c[e[1]]);
            }
            return bitmap;
        }

        /// <summary>The object's display color: its own, else its layer's.</summary>
        private Color ObjectColor(RhinoObject o) =>
            o.Committed.ColorSource == ObjectColorSource.ColorFromObject
                ? o.Committed.ObjectColor
                : _doc.Layers.Items.ElementAtOrDefault(o.Committed.LayerIndex)?.Color ?? Color.Black;
    }
}

namespace Rhino.DocObjects
{
    /// <summary>A copy of a viewport's camera and projection.</summary>
    public class ViewportInfo : CommonObject
    {
        public ViewportInfo(Display.RhinoViewport viewport)
        {
            CameraLocation = viewport.CameraLocation;
            CameraTarget = viewport.CameraTarget;
            CameraUp = viewport.CameraUp;
            IsPerspectiveProjection = viewport.IsPerspectiveProjection;
            LensLength = viewport.LensLength;
            ParallelHalfHeight = viewport.ParallelHalfHeight;
        }

        public Point3d CameraLocation { get; }
        public Point3d CameraTarget { get; }
        public Vector3d CameraUp { get; }
        public bool IsPerspectiveProjection { get; }
        internal double LensLength { get; }
        internal double ParallelHalfHeight { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.Display;

    public sealed class ViewTable : IEnumerable<RhinoView>
    {
        private readonly List<RhinoView> _views = new();

        /// <summary>
        /// The table always holds just the one perspective view made with the document, while
        /// Rhino's view table holds each open view and page.
        /// </summary>
        internal ViewTable(RhinoDoc doc) => _views.Add(new RhinoView(doc));

        public RhinoView? ActiveView => _views.FirstOrDefault();

        /// <summary>Finds a view by its main viewport's name.</summary>
        public RhinoView? Find(string mainViewportName, bool compareCase) =>
            _views.Find(v => string.Equals(v.ActiveViewport.Name, mainViewportName,
                compareCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));

        /// <summary>Nothing is on screen, so there is nothing to redraw.</summary>
        public void Redraw() { }

        public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
