/*
 * Commits prepared list items through a caller-supplied callback in list order, gathering each
 * returned ID into CreatedIds or ModifiedIds according to idKind and passing non-null diagnostics
 * to an optional buildData that fills Data. The first failing item ends the loop and returns its
 * ErrorInfo; items committed before it are not undone.
 */
using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops;

/// <summary>Result of committing one prepared list-apply item.</summary>
internal readonly struct ListApplyCommit
{
    public bool Ok { get; }
    public string? Id { get; }
    public object? Diagnostic { get; }
    public ErrorInfo? Error { get; }

    /// <summary>
    /// The two factories pair Ok true with an Id and Ok false with an ErrorInfo, with no ID or
    /// diagnostic on failure.
    /// </summary>
    private ListApplyCommit(bool ok, string? id, object? diagnostic, ErrorInfo? error)
    {
        Ok = ok;
        Id = id;
        Diagnostic = diagnostic;
        Error = error;
    }

    public static ListApplyCommit Committed(string id, object? diagnostic = null) =>
        new(true, id, diagnostic, null);

    public static ListApplyCommit Failed(string code, string message) =>
        new(false, null, null, new ErrorInfo { Code = code, Message = message });
}

internal static class ListApply
{
    /// <summary>
    /// Commits prepared apply-list items in deterministic input order. On the
    /// first commit failure the result keeps the historical fail-fast semantics
    /// and preserves <see cref="OpResult.TouchedDocument"/> for the non-atomic
    /// prefix that did commit.
    /// </summary>
    public static OpResult CommitAll<T>(
        IReadOnlyList<T> prepared,
        ListApplyIdKind idKind,
        Func<T, ListApplyCommit> commit,
        Func<IReadOnlyList<object>, Dictionary<string, object>?>? buildData = null)
    {
        var ids = new List<string>(prepared.Count);
        var diagnostics = new List<object>(prepared.Count);

        foreach (var item in prepared)
        {
            var result = commit(item);
            // When the third of five items fails, the result carries the first two IDs,
            // TouchedDocument true and the third item's error; buildData is not called and
            // collected diagnostics are dropped.
            if (!result.Ok)
                return new OpResult
                {
                    Ok = false,
                    TouchedDocument = ids.Count > 0,
                    CreatedIds = idKind == ListApplyIdKind.Created && ids.Count > 0 ? ids : null,
                    ModifiedIds = idKind == ListApplyIdKind.Modified && ids.Count > 0 ? ids : null,
                    Error = result.Error
                };

            // Committed takes a non-null id, so the null-forgiving operator relies on items that
            // reach this point having come from that factory.
            ids.Add(result.Id!);
            if (result.Diagnostic is not null)
                diagnostics.Add(result.Diagnostic);
        }

        // An empty prepared list gives TouchedDocument false but an empty, non-null list for the
        // matching ID kind, unlike the failure path, which reports null when nothing committed.
        return new OpResult
        {
            Ok = true,
            TouchedDocument = ids.Count > 0,
            CreatedIds = idKind == ListApplyIdKind.Created ? ids : null,
            ModifiedIds = idKind == ListApplyIdKind.Modified ? ids : null,
            Data = buildData?.Invoke(diagnostics)
        };
    }
}
