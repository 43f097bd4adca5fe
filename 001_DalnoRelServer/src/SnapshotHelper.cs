using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DalnoRel.Server.Ops;
using Rhino.Display;

namespace DalnoRel.Server;

/// <summary>
/// Captures the active viewport to a PNG and returns it inline as base64 —
/// no disk round-trip.
/// </summary>
internal static class SnapshotHelper
{
    private const int SnapshotWidth = 960;
    private const int SnapshotHeight = 720;

    internal static string CaptureViewportPng(RhinoView view)
    {
        try
        {
            // Fixed 960x720 keeps every snapshot the same size regardless of viewport window
            // dimensions.
            using var bitmap = ViewportCapture.Capture(view, SnapshotWidth, SnapshotHeight);
            // A null capture yields null rather than an empty string, so callers can tell "no
            // image" apart.
            if (bitmap == null) return null;
            using var ms = new MemoryStream();
            ((Image)bitmap).Save(ms, ImageFormat.Png);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception ex)
        {
            // Any failure degrades to a null image and a warning instead of failing the whole
            // request.
            Log.Warn("SnapshotHelper: capture failed: " + ex.Message);
            return null;
        }
    }
}
