// Stand-in for the Eto drawing and system handlers of the platform Rhino gives a plug-in: Bitmap
// (pixels kept in a System.Drawing bitmap), Font (kept as given), the Clipboard (one store for the
// process) and the OpenFileDialog (no user to ask: it returns the file a host or test chose
// beforehand in OpenFileDialogHandler.NextFileName, else Cancel).
using Eto;
using Eto.Drawing;
using Eto.Forms;
using SD = System.Drawing;

// System.Drawing runs on Linux through libgdiplus, which the host enables (System.Drawing.EnableUnixSupport).
#pragma warning disable CA1416

namespace Rhino.UI.EtoStandIn;

public sealed class BitmapHandler : WidgetHandler<SD.Bitmap, Bitmap>, Bitmap.IHandler
{
    public Size Size => new(Control.Width, Control.Height);

    public void Create(Stream stream)
    {
        // GDI+ reads a bitmap from its stream for the bitmap's life, so the pixels are copied out.
        using var source = new SD.Bitmap(stream);
        Control = new SD.Bitmap(source);
    }

    public void Create(int width, int height, PixelFormat pixelFormat) => Control = new SD.Bitmap(width, height, pixelFormat switch
    {
        PixelFormat.Format24bppRgb => SD.Imaging.PixelFormat.Format24bppRgb,
        PixelFormat.Format32bppRgb => SD.Imaging.PixelFormat.Format32bppRgb,
        _ => SD.Imaging.PixelFormat.Format32bppArgb,
    });

    /// <summary>
    /// The interpolation argument is ignored here, whereas Eto scales with the quality it names;
    /// the image must have been made by this stub, or the cast throws.
    /// </summary>
    public void Create(Image image, int width, int height, ImageInterpolation interpolation)
        => Control = new SD.Bitmap(((BitmapHandler)image.Handler).Control, width, height);

    public void Save(Stream stream, ImageFormat format) => Control.Save(stream, format switch
    {
        ImageFormat.Jpeg => SD.Imaging.ImageFormat.Jpeg,
        ImageFormat.Bitmap => SD.Imaging.ImageFormat.Bmp,
        ImageFormat.Tiff => SD.Imaging.ImageFormat.Tiff,
        ImageFormat.Gif => SD.Imaging.ImageFormat.Gif,
        _ => SD.Imaging.ImageFormat.Png,
    });

    public Color GetPixel(int x, int y)
    {
        var c = Control.GetPixel(x, y);
        return Color.FromArgb(c.R, c.G, c.B, c.A);
    }

    public void Create(string fileName) => throw Unsupported.Member();
    public void Create(int width, int height, Graphics graphics) => throw Unsupported.Member();
    public void Save(string fileName, ImageFormat format) => throw Unsupported.Member();
    public Bitmap Clone(Rectangle? rectangle) => throw Unsupported.Member();
    public BitmapData Lock() => throw Unsupported.Member();
    public void Unlock(BitmapData bitmapData) => throw Unsupported.Member();
}

public sealed class FontHandler : WidgetHandler<object, Font>, Font.IHandler
{
    public float Size { get; private set; }
    public string FamilyName { get; private set; }
    public FontStyle FontStyle { get; private set; }
    public FontDecoration FontDecoration { get; private set; }

    // Windows' message font, the system font of the desktop Rhino runs on.
    public void Create(SystemFont systemFont, float? size, FontDecoration decoration)
    {
        FamilyName = "Segoe UI";
        Size = size ?? 9;
        FontStyle = systemFont == SystemFont.Bold ? FontStyle.Bold : FontStyle.None;
        FontDecoration = decoration;
    }

    public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration) => throw Unsupported.Member();
    public void Create(FontTypeface typeface, float size, FontDecoration decoration) => throw Unsupported.Member();
    public SizeF MeasureString(string text) => throw Unsupported.Member();
    public float XHeight => throw Unsupported.Member();
    public float Ascent => throw Unsupported.Member();
    public float Descent => throw Unsupported.Member();
    public float LineHeight => throw Unsupported.Member();
    public float Leading => throw Unsupported.Member();
    public float Baseline => throw Unsupported.Member();
    public float UnderlinePosition => throw Unsupported.Member();
    public float UnderlineThickness => throw Unsupported.Member();
    public FontFamily Family => throw Unsupported.Member();
    public FontTypeface Typeface => throw Unsupported.Member();
}

/// <summary>The system clipboard: what is put on it, by type, for the whole process.</summary>
public sealed class ClipboardHandler : WidgetHandler<object, Clipboard>, Clipboard.IHandler
{
    static readonly Dictionary<string, object> Data = new();
    const string TextType = "text/plain", HtmlType = "text/html", ImageType = "image", UrisType = "text/uri-list";

    public string[] Types { get { lock (Data) return Data.Keys.ToArray(); } }
    public bool ContainsText => Contains(TextType);
    public bool ContainsHtml => Contains(HtmlType);
    public bool ContainsImage => Contains(ImageType);
    public bool ContainsUris => Contains(UrisType);
    public string Text { get => GetObject<string>(TextType); set => SetObject(value, TextType); }
    public string Html { get => GetObject<string>(HtmlType); set => SetObject(value, HtmlType); }
    public Image Image { get => GetObject<Image>(ImageType); set => SetObject(value, ImageType); }
    public Uri[] Uris { get => GetObject<Uri[]>(UrisType); set => SetObject(value, UrisType); }

    public void SetObject(object value, string type)
    {
        lock (Data) Data[type] = value;
    }

    public T GetObject<T>(string type)
    {
        lock (Data) return Data.TryGetValue(type, out var value) && value is T t ? t : default!;
    }

    public bool Contains(string type)
    {
        lock (Data) return Data.ContainsKey(type);
    }

    public void Clear()
    {
        lock (Data) Data.Clear();
    }

    public void SetString(string value, string type) => SetObject(value, type);
    public void SetData(byte[] value, string type) => SetObject(value, type);
    public string GetString(string type) => GetObject<string>(type);
    public byte[] GetData(string type) => GetObject<byte[]>(type);
    public object GetObject(string type) => GetObject<object>(type);
    public object GetObject(string type, Type objectType) => throw Unsupported.Member();
    public bool TrySetObject(object value, string type) => throw Unsupported.Member();
    public bool TryGetObject(string type, Type objectType, out object value) => throw Unsupported.Member();
}

public sealed class OpenFileDialogHandler : WidgetHandler<object, OpenFileDialog>, OpenFileDialog.IHandler
{
    /// <summary>The file the user picks in the next dialog shown; null makes it Cancel. Taken once.</summary>
    public static string? NextFileName { get; set; }

    readonly List<FileFilter> _filters = new();

    public bool MultiSelect { get; set; }
    /// <summary>
    /// Holds at most one name here even when MultiSelect is set, because ShowDialog takes a single
    /// preset pick.
    /// </summary>
    public IEnumerable<string> Filenames => FileName == null ? [] : [FileName];
    public string FileName { get; set; }
    public int CurrentFilterIndex { get; set; }
    public bool CheckFileExists { get; set; } = true;
    public string Title { get; set; }
    public Uri Directory { get; set; }

    public void InsertFilter(int index, FileFilter filter) => _filters.Insert(index, filter);
    public void RemoveFilter(int index) => _filters.RemoveAt(index);
    public void ClearFilters() => _filters.Clear();

    public DialogResult ShowDialog(Window parent)
    {
        var pick = NextFileName;
        NextFileName = null;
        // The preset name is accepted whether or not the file exists, whereas a native dialog with
        // CheckFileExists set refuses a missing file; the filters are kept but not applied.
        if (pick == null) return DialogResult.Cancel;
        FileName = pick;
        return DialogResult.Ok;
    }
}
