using System;
using System.Collections.Generic;
using System.Linq;
using Belretor.Contract;

namespace Belretor.Domain
{
    /// <summary>One extracted thread, ready to be written as a <c>CanonSituation</c> row
    /// (spec 013 §34).</summary>
    public sealed record CanonThreadDraft(
        string Kind,
        string Title,
        string Detail,
        Guid? OpenedFactId,
        Guid? ChapterId,
        int? SceneIndex,
        IReadOnlyList<string> Evidence);

    /// <summary>Open-thread derivation (spec 013 §34): a promise, unresolved mystery, or
    /// character goal, taken from assertions already extracted.
    /// Deterministic and pure; no I/O.</summary>
    public static class CanonThreads
    {
        public static IReadOnlyList<CanonThreadDraft> Extract(IReadOnlyList<CanonMemoryItem> items) =>
            [.. items.Where(row => row.Status != "rejected")
                .Select(row => new { Row = row, Kind = KindOf(row) })
                .Where(pair => pair.Kind is not null)
                .Select(pair => new CanonThreadDraft(
                    pair.Kind!,
                    TitleOf(pair.Kind!, pair.Row),
                    pair.Row.Statement,
                    pair.Row.Kind == "assertion" ? pair.Row.FactId : null,
                    pair.Row.ChapterId, pair.Row.SceneIndex,
                    string.IsNullOrWhiteSpace(pair.Row.Evidence)
                        ? Array.Empty<string>() : new[] { pair.Row.Evidence! }))
                .GroupBy(draft => $"{draft.Kind}\n{draft.Title}\n{draft.Detail}", StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())];

        /// <summary>Only resolved or dismissed threads may close; any other word keeps
        /// the thread open.</summary>
        public static bool CanClose(string status) =>
            status is "resolved" or "dismissed";

        /// <summary>The thread kind a tracked assertion belongs to, or <see langword="null"/>
        /// when it is none of them. Matches the predicate's meaning, not its exact wording —
        /// ordinary prose forms like "promised", "promise", or "swore" all amount to a promise.</summary>
        public static string? KindOf(CanonMemoryItem item)
        {
            var predicate = item.Predicate.Replace('_', ' ').Trim().ToLowerInvariant();
            return predicate switch
            {
                "promised" or "promise" or "swore" or "vowed" or "commitment" => "promise",
                "mystery" or "unresolved mystery" or "open question" => "mystery",
                "goal" or "pursues" or "aims to" or "meant to" => "goal",
                _ => null,
            };
        }

        /// <summary>A short heading for the thread: the person it concerns when the
        /// assertion names one, and the kind of thing overall when it does not.</summary>
        private static string TitleOf(string kind, CanonMemoryItem item) => kind switch
        {
            "promise" when item.SubjectName.Length > 0 => item.SubjectName + "'s promise",
            "promise" => "A promise",
            "mystery" when item.SubjectName.Length > 0 => "Mystery around " + item.SubjectName,
            "mystery" => "A mystery",
            _ when item.SubjectName.Length > 0 => item.SubjectName + "'s goal",
            _ => "A goal",
        };
    }
}
