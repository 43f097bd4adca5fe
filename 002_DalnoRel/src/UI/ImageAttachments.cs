/*
 * Collects up to three images for the next chat message from four sources: the active Rhino
 * viewport, a file dialog, the clipboard and a base64 payload from the WebView. Each entry point
 * checks the cap and prepares a System.Drawing bitmap or byte array on the calling thread. It then
 * hands a closure to EncodeInBackground, which scales and PNG-encodes on the thread pool. The
 * result returns through Application.Instance.AsyncInvoke to AddPending, which stores it and posts
 * an add_image message with the base64 and chip type. Failures are logged with a code and shown as
 * an error toast.
 */
using Eto.Drawing;
using Eto.Forms;
using DalnoRel.Server;
using DalnoRel.Server.Ops;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;

namespace DalnoRel.UI
{
    /// <summary>
    /// Owns the chat's pending image attachments end to end: viewport capture, file picker,
    /// clipboard paste, and bridge attach all funnel here and all resolve to the same
    /// host-scaled base64 <c>add_image</c> chip.
    /// </summary>
    public sealed class ImageAttachments
    {
        /// <summary>
        /// Shown both when an entry point is gated and when a finished encode finds no free slot.
        /// </summary>
        const string MaxImagesToast = "Maximum 3 images allowed";

        readonly HostMessenger _messenger;
        readonly Control _owner;
        readonly PendingImageList _pending = new PendingImageList();

        public ImageAttachments(HostMessenger messenger, Control owner)
        {
            _messenger = messenger;
            _owner = owner;
        }

        /// <summary>
        /// Drains the pending base64 images for inclusion in the next send. Encode callbacks that
        /// are still queued arrive later via AsyncInvoke, so the drained list stays stable.
        /// </summary>
        public List<string> DrainPending() => _pending.Drain();

        public void Clear() => _pending.Clear();

        public void RemoveAt(int index) => _pending.RemoveAt(index);

        public void CaptureViewport()
        {
            if (RejectWhenFull())
                return;
            var doc = RhinoDoc.ActiveDoc;
            // With no active document the call returns without any toast.
            if (doc == null)
                return;
            try
            {
                var view = doc.Views.ActiveView;
                if (view == null)
                {
                    _messenger.Post(HostMessages.ShowToast("No active viewport", "error"));
                    return;
                }

                var bitmap = ViewportCapture.CaptureNative(view);
                if (bitmap == null)
                {
                    _messenger.Post(HostMessages.ShowToast("Viewport capture failed", "error"));
                    return;
                }

                // The closure takes ownership of the bitmap and disposes of it after encoding, on
                // the worker thread.
                EncodeInBackground(() =>
                {
                    using (bitmap)
                    {
                        return EncodeScaledPng(bitmap);
                    }
                }, "viewport_capture", "VIEWPORT_CAPTURE_FAILED", "Viewport capture failed");
            }
            catch (Exception)
            {
                // This covers failures before the hand-off. Errors inside the encode are reported
                // by EncodeInBackground with the same code and toast.
                Log.Warn(new PluginLogEvent("VIEWPORT_CAPTURE_FAILED"));
                _messenger.Post(HostMessages.ShowToast("Viewport capture failed", "error"));
            }
        }

        public void OpenImagePicker()
        {
            if (RejectWhenFull())
                return;
            using var dialog = new OpenFileDialog
            {
                Title = "Select Image",
                MultiSelect = false,
            };
            // The filter only narrows what the dialog lists. The chosen file is decoded by
            // System.Drawing in the background, and a file it cannot read ends as
            // IMAGE_LOAD_FAILED.
            dialog.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg", ".gif", ".webp"));
            if (dialog.ShowDialog(_owner) != DialogResult.Ok)
                return;
            if (string.IsNullOrEmpty(dialog.FileName))
                return;

            // Only the path is captured, so opening and decoding the file happen on the worker
            // thread.
            var path = dialog.FileName;
            EncodeInBackground(() =>
            {
                using (var source = new System.Drawing.Bitmap(path))
                {
                    return EncodeScaledPng(source);
                }
            }, "image", "IMAGE_LOAD_FAILED", "Failed to load image");
        }

        public void PasteFromClipboard()
        {
            if (RejectWhenFull())
                return;
            try
            {
                var clipImg = Clipboard.Instance.Image;
                if (clipImg == null)
                {
                    _messenger.Post(HostMessages.ShowToast("No image in clipboard", "warning"));
                    return;
                }

                System.Drawing.Bitmap original;
                // The Eto clipboard image goes through an in-memory PNG to get a System.Drawing
                // bitmap that the shared encoder accepts.
                using (Bitmap bitmap = new Bitmap(clipImg))
                using (var ms = new MemoryStream())
                {
                    bitmap.Save(ms, ImageFormat.Png);
                    ms.Position = 0;
                    using (var decoded = new System.Drawing.Bitmap(ms))
                    {
                        // A bitmap built from a stream depends on that stream staying open.
                        // Copying it gives one that stays usable after the MemoryStream is
                        // disposed at the end of this block.
                        original = new System.Drawing.Bitmap(decoded);
                    }
                }

                EncodeInBackground(() =>
                {
                    using (original)
                    {
                        return EncodeScaledPng(original);
                    }
                }, "image", "CLIPBOARD_PASTE_FAILED", "Failed to paste image");
            }
            catch (Exception)
            {
                Log.Warn(new PluginLogEvent("CLIPBOARD_PASTE_FAILED"));
                _messenger.Post(HostMessages.ShowToast("Failed to paste image", "error"));
            }
        }

        public void AttachFromWebView(string base64)
        {
            if (RejectWhenFull())
                return;
            // Decoding here rejects a malformed payload before any background work. Only the
            // payload's length is logged, never its content.
            if (!ImageScaling.TryDecodeBase64(base64, out var bytes))
            {
                Log.Warn(new PluginLogEvent(
                    "IMAGE_ATTACH_FAILED",
                    new Dictionary<string, object>
                    {
                        ["reason_code"] = "invalid_base64",
                        ["payload_length"] = base64?.Length ?? 0,
                    }));
                _messenger.Post(HostMessages.ShowToast("Failed to attach image", "error"));
                return;
            }

            EncodeInBackground(() =>
            {
                // The MemoryStream stays open until encoding finishes, which the bitmap read from
                // it needs.
                using (var ms = new MemoryStream(bytes))
                using (var source = new System.Drawing.Bitmap(ms))
                {
                    return EncodeScaledPng(source);
                }
            }, "image", "IMAGE_ATTACH_FAILED", "Failed to attach image");
        }

        /// <summary>Returns true (and toasts) when no slot is free; all entry points gate through here.</summary>
        bool RejectWhenFull()
        {
            // This is checked only when an entry point starts. Several encodes can be in flight at
            // once, so AddPending checks the cap again.
            if (!_pending.IsFull)
                return false;
            _messenger.Post(HostMessages.ShowToast(MaxImagesToast, "warning"));
            return true;
        }

        /// <summary>
        /// Runs the expensive decode/scale/encode off the UI thread; posts the chip back on it.
        /// A failure is logged with the failure code and surfaced as a toast rather than being
        /// eaten as an unhandled async exception.
        /// </summary>
        void EncodeInBackground(Func<string> encode, string chipType, string failureCode, string failureToast)
        {
            // The task is not awaited; every outcome reaches the UI only through AsyncInvoke.
            Task.Run(() =>
            {
                string base64;
                try
                {
                    base64 = encode();
                }
                catch (Exception)
                {
                    Log.Warn(new PluginLogEvent(failureCode));
                    Application.Instance.AsyncInvoke(() =>
                        _messenger.Post(HostMessages.ShowToast(failureToast, "error")));
                    return;
                }

                // AddPending runs on the UI thread, so the pending list is changed there.
                Application.Instance.AsyncInvoke(() => AddPending(base64, chipType));
            });
        }

        void AddPending(string base64, string chipType)
        {
            // Example: with two images pending, three quick pastes all pass the entry gate. The
            // first result to arrive takes the last slot, and the other two are turned away here
            // with the warning toast.
            if (!_pending.TryAdd(base64))
            {
                _messenger.Post(HostMessages.ShowToast(MaxImagesToast, "warning"));
                return;
            }

            // The chip type is "viewport_capture" for captures and "image" for the other three
            // sources.
            _messenger.Post(HostMessages.AddImageFromPlugin(base64, chipType));
        }

        /// <summary>
        /// Scales so the longest edge fits <see cref="ImageScaling.MaxImageEdge"/> (aspect
        /// preserved; sources within the bounds are never upscaled) and returns base64 PNG.
        /// </summary>
        static string EncodeScaledPng(System.Drawing.Bitmap source)
        {
            using (var scaled = ResizeToMaxEdge(source))
            using (var ms = new MemoryStream())
            {
                // The output is PNG whatever the source format was.
                scaled.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        static System.Drawing.Bitmap ResizeToMaxEdge(System.Drawing.Bitmap source)
        {
            // Within bounds a copy is still returned, so EncodeScaledPng disposes of its result
            // the same way in both cases.
            if (!ImageScaling.ExceedsMaxEdge(source.Width, source.Height, ImageScaling.MaxImageEdge))
                return new System.Drawing.Bitmap(source);

            (int w, int h) = ImageScaling.FitToMaxEdge(source.Width, source.Height, ImageScaling.MaxImageEdge);
            var dest = new System.Drawing.Bitmap(w, h);
            using (var g = System.Drawing.Graphics.FromImage(dest))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, w, h);
            }

            return dest;
        }
    }
}
