using System.Collections.Generic;
using Rhino.Display;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// Shared wire shape for the viewport camera pose: location, target, up,
    /// projection, plan flag, two-point-perspective flag and viewport name.
    /// Location and target are rounded to the requested number of decimals,
    /// the up vector to 3.
    ///
    /// Shared by view_capture's response and view_camera's get_camera response,
    /// so both report the camera the same way.
    /// </summary>
    public static class CameraPoseFormatter
    {
        /// <summary>
        /// `lengthDecimals` applies only to location and target. The up vector is a direction, so
        /// it always uses 3 decimals.
        /// </summary>
        public static Dictionary<string, object> Build(RhinoViewport vp, int lengthDecimals)
        {
            // A null viewport name is sent as an empty string, so the key is always present.
            return new Dictionary<string, object>
            {
                ["location"] = WireNumeric.Round(vp.CameraLocation, lengthDecimals),
                ["target"] = WireNumeric.Round(vp.CameraTarget, lengthDecimals),
                ["up"] = WireNumeric.Round(vp.CameraUp, 3),
                ["projection"] = vp.IsPerspectiveProjection ? "perspective" : "parallel",
                ["is_plan_view"] = vp.IsPlanView,
                ["is_two_point_perspective"] = vp.IsTwoPointPerspectiveProjection,
                ["viewport_name"] = vp.Name ?? "",
            };
        }
    }
}
