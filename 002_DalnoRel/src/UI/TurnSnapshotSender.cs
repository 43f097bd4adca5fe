using Eto.Forms;
using DalnoRel.Server;
using Log = DalnoRel.Server.Log;
using Rhino;
using Rhino.Display;
using System;
using System.Threading.Tasks;

namespace DalnoRel.UI;

/// <summary>
/// Captures a completed turn's viewport render and uploads it as a
/// <c>snapshot/upload</c> notification.
///
/// Threading:
///   * <c>SnapshotHelper.CaptureViewportBitmap</c> runs on the UI thread.
///   * Bitmap encoding and the notification send run on a background thread.
/// </summary>
public static class TurnSnapshotSender
{
	/// <summary>
	/// Queue a turn snapshot capture on the UI message pump. Fire-and-forget.
	/// </summary>
	public static void DeferCapture(RhinoDoc doc, int turnIndex)
	{
		// Runs on a later pass of the UI pump, so the doc and the active view are read at capture
		// time, not at queue time.
		Eto.Forms.Application.Instance.AsyncInvoke(() => FireSnapshotUpload(doc, turnIndex));
	}

	/// <summary>
	/// Synchronously capture a completed turn's snapshot. Callers invoke this on
	/// the UI thread themselves.
	/// </summary>
	public static void CaptureNow(RhinoDoc doc, int turnIndex) => FireSnapshotUpload(doc, turnIndex);

	private static void FireSnapshotUpload(RhinoDoc doc, int turnIndex)
	{
		var conn = DalnoRelPlugin.Instance?.ServerConnection;
		// Snapshots are dropped unless the connection is live and a conversation is active,
		// because the turn index only has meaning within that conversation.
		if (conn is not { IsConnected: true, IsConversationActive: true }) return;

		RhinoView? view = doc?.Views.ActiveView;
		if (view == null) return;

		try
		{
			// Capture on the UI thread; encoding and the send run on a
			// background thread so the UI pump stays responsive.
			(System.Drawing.Bitmap BitmapBytes, string DisplayModeName)? captured =
				SnapshotHelper.CaptureViewportBitmap(view);
			if (captured == null) return;
			var (bitmap, displayModeName) = captured.Value;

			// The bitmap is moved into the task, which becomes its owner; the using block disposes
			// it on every path, including an early return when encoding yields null.
			Task.Run(() =>
			{
				using (bitmap)
				{
					try
					{
						string? snapshotBase64 = SnapshotHelper.EncodeViewportBitmap(bitmap, displayModeName);
						if (snapshotBase64 == null) return;

						Log.Debug($"Snapshot upload: sending snapshot/upload notification (turnIndex={turnIndex})");
						var fireAndForget = conn.SendNotificationAsync(
							"snapshot/upload",
							new { snapshotBase64, turnIndex });
						// The send is not awaited, so a faulted send would otherwise go
						// unobserved; only faults are logged, and cancellations or successes leave
						// no trace.
						_ = fireAndForget.ContinueWith(
							_ => Log.Warn(new PluginLogEvent("SNAPSHOT_UPLOAD_SEND_FAILED", null)),
							TaskContinuationOptions.OnlyOnFaulted);
					}
					catch (Exception)
					{
						// Deliberately no exception text in the log event.
						Log.Warn(new PluginLogEvent("SNAPSHOT_UPLOAD_FAILED", null));
					}
				}
			});
		}
		catch (Exception)
		{
			// Only capture failures arrive here; failures after Task.Run are caught inside the
			// task, since that work runs after this method returns.
			Log.Warn(new PluginLogEvent("SNAPSHOT_CAPTURE_FAILED", null));
		}
	}
}
