using System.Text.Json;
using Rhino;
using DalnoRel.Server.Models;

namespace DalnoRel.Server;

/// <summary>
/// The `ops.commit` ingress worker: one batch at a time.
///
/// A single-slot admission semaphore admits one batch; a request that arrives
/// while a batch is running is refused at once with `-32001` rather than
/// queued. Each admitted batch waits for the idle drain before releasing
/// admission, so the next commit starts on a settled document.
/// </summary>
internal sealed class OpsCommitHandler : IDisposable
{
    private readonly Func<CancellationTokenSource?> _getCts;
    private readonly Func<bool> _isConnected;
    private readonly Func<JsonElement?, Task<BatchResponse>> _executeBatch;
    private readonly Func<string, object?, JsonRpcError?, CancellationToken, Task> _sendResponse;
    private readonly Func<Task> _whenIdle;
    private readonly Action<PluginLogEvent> _warn;
    private readonly Action<PluginLogEvent> _error;
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public OpsCommitHandler(
        Func<CancellationTokenSource?> getCts,
        Func<bool> isConnected,
        Func<JsonElement?, Task<BatchResponse>> executeBatch,
        Func<string, object?, JsonRpcError?, CancellationToken, Task> sendResponse,
        Func<Task> whenIdle,
        Action<PluginLogEvent> warn,
        Action<PluginLogEvent> error)
    {
        _getCts = getCts;
        _isConnected = isConnected;
        _executeBatch = executeBatch;
        _sendResponse = sendResponse;
        _whenIdle = whenIdle;
        _warn = warn;
        _error = error;
    }

    /// <summary>
    /// Admit without blocking or queueing. A busy slot is answered with a busy
    /// error; admitted work, and the release that trails it, runs in the async
    /// helpers.
    /// </summary>
    public void Handle(string requestId, JsonElement? @params)
    {
        var cts = _getCts();
        if (cts is null)
        {
            LogDropped("cts_null", requestId);
            return;
        }

        try
        {
            // Wait(0) never blocks: it takes the single slot or returns false at once, so
            // concurrent commits are refused, not queued. It throws if the token is already
            // canceled or the semaphore is disposed.
            if (!_semaphore.Wait(0, cts.Token))
            {
                // Logged like every other drop, so the refusal is visible.
                LogBusyRejected(requestId, @params);
                // Fire-and-forget, because Handle is synchronous and the refusal must not hold up
                // the dispatcher.
                _ = _sendResponse(requestId, null, new JsonRpcError
                {
                    Code = -32001,
                    Message = "Batch already in progress",
                }, cts.Token);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            LogDropped("cts_canceled", requestId);
            return;
        }
        catch (ObjectDisposedException)
        {
            LogDropped("disposed", requestId);
            return;
        }

        // Not awaited; the slot taken above is released only by DrainThenReleaseAsync inside this
        // task.
        _ = RunAdmittedAsync(requestId, @params);
    }

    private async Task RunAdmittedAsync(string requestId, JsonElement? @params)
    {
        try
        {
            await ExecuteAndRespondAsync(requestId, @params).ConfigureAwait(false);
        }
        finally
        {
            // Release waits for the idle drain even when execution threw, so the next admitted
            // batch sees a settled document.
            await DrainThenReleaseAsync().ConfigureAwait(false);
        }
    }

    private async Task ExecuteAndRespondAsync(string requestId, JsonElement? @params)
    {
        try
        {
            var result = await _executeBatch(@params).ConfigureAwait(false);
            // A response is sent only while connected; otherwise the result is logged as dropped
            // and never delivered.
            if (_isConnected())
                await _sendResponse(requestId, result, null, CurrentToken()).ConfigureAwait(false);
            else
                _warn(new PluginLogEvent("BATCH_RESPONSE_DROPPED", new Dictionary<string, object?>
                {
                    ["request_id"] = requestId,
                }));
        }
        catch (Exception ex)
        {
            _error(new PluginLogEvent("BATCH_REQUEST_FAILED", new Dictionary<string, object?>
            {
                ["request_id"] = requestId,
            }));
            try
            {
                // The error message carries ex.Message to the client as a -32603 internal error.
                if (_isConnected())
                    await _sendResponse(requestId, null, new JsonRpcError
                    {
                        Code = -32603,
                        Message = $"Internal error: {ex.Message}",
                    }, CurrentToken()).ConfigureAwait(false);
            }
            catch
            {
                // A failed error-response must not strand the worker slot.
            }
        }
    }

    private async Task DrainThenReleaseAsync()
    {
        try
        {
            // A failed drain is logged, but the slot is still released in finally so admission
            // cannot stay locked forever.
            await _whenIdle().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _error(new PluginLogEvent("ADMISSION_DRAIN_FAILED", new Dictionary<string, object?>
            {
                ["error_type"] = ex.GetType().Name,
            }));
        }
        finally
        {
            ReleaseAdmission();
        }
    }

    private void ReleaseAdmission()
    {
        try
        {
            // Called exactly once per admitted batch, which keeps the count at most 1.
            _semaphore.Release();
        }
        catch (ObjectDisposedException)
        {
            // Bridge already torn down; the worker slot dies with it.
        }
    }

    // Resolved at send time: handlers are fire-and-forget from the dispatcher,
    // so a copy captured at dispatch would predate a disconnect/reconnect.
    private CancellationToken CurrentToken() => _getCts()?.Token ?? CancellationToken.None;

    private void LogDropped(string reason, string requestId)
        => _warn(new PluginLogEvent("OPS_COMMIT_DROPPED", new Dictionary<string, object?>
        {
            ["reason_code"] = reason,
            ["request_id"] = requestId,
        }));

    private void LogBusyRejected(string requestId, JsonElement? @params)
    {
        var extras = new Dictionary<string, object?>
        {
            ["request_id"] = requestId,
            ["error_code"] = -32001,
        };
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("batch_id", out var batchId)
            && batchId.ValueKind == JsonValueKind.String)
        {
            // batch_id is logged only when params is an object whose batch_id is a string.
            extras["batch_id"] = batchId.GetString() ?? "";
        }
        _warn(new PluginLogEvent("BATCH_BUSY_REJECTED", extras));
    }

    /// <summary>
    /// Disposing while a batch is running makes its later Release throw ObjectDisposedException,
    /// which ReleaseAdmission swallows.
    /// </summary>
    public void Dispose() => _semaphore.Dispose();
}
