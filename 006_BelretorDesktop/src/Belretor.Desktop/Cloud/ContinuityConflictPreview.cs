/*
 * Builds a readable, multi-line text preview of one synced continuity record, shown when a sync
 * conflict needs the author to compare versions. The record's kind and payload are decoded into a
 * typed value, and a type switch picks a layout for it. Labels pass through L10n.T for
 * localization. Local helpers turn IDs into display names through the supplied map and share the
 * timeline-event and reference-source layouts between their own records and proposals.
 */
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using System.Linq;
using System.Text.Json;
namespace Belretor.Desktop.Cloud;
internal static class ContinuityConflictPreview
{
    /// <summary>
    /// Any decoded type not listed below makes the call throw InvalidDataException instead of
    /// returning an empty preview.
    /// </summary>
    internal static string Describe(
        CloudSyncRecord record,
        IReadOnlyDictionary<Guid, string> names)
    {
        return ContinuityRecords.Decode(record.Kind, record.Payload) switch
        {
            LocalSeriesGuidance value => $"{L10n.T("Series AI guidance")} · {Name(value.SeriesId)}\n\n{value.Text}",
            LocalContinuitySourceChunk value => $"{L10n.T("Analysed passage")} · {value.ChapterTitle}\n{value.Text}\n\n{value.Summary}",
            LocalPulseDecision value => string.Join("\n\n", value.History.Select(h =>
                $"{L10n.T(h.Action is "remove" ? "Remove point" : "Your interpretation")} · {h.Point.Track} · {h.Point.Value}/10\n{h.Point.Note}\n{h.At:g}")),
            LocalKnowledgeEntity value => $"{value.Name} · {value.Kind}\n{string.Join(" · ", value.Aliases)}",
            LocalKnowledgeClaim value => $"{value.Assertion.Truth} · {value.Assertion.Text}\n{string.Join("\n", value.Evidence.Select(e => e.Quote))}",
            LocalKnowledgeDecision value => string.Join("\n\n", value.History.Select(Entry)),
            LocalBookAnalysisRun value => $"{L10n.T(value.Kind)} · {L10n.T(value.State)} · {value.Model}\n{value.AuthorRequest}\n{value.Error}\n{value.Plan.Count}",
            LocalBookAnalysisChunk value => $"{L10n.T(value.State)} · {value.Plan.ChapterTitle}\n{value.Summary}\n" +
                string.Join("\n", value.Findings.Select(f => f.Title + " · " + f.Explanation).Concat(value.Extracted.Select(e => e.Name + " · " + e.Claim))),
            LocalReviewDecision value => $"{L10n.T(value.Decision)}\n{value.Note}\n{value.Fingerprint}",
            LocalTimelineEvent value => TimelineEvent(value),
            LocalReferenceSource value => ReferenceSource(value),
            LocalContinuityProposal value => $"{L10n.T(value.State)} · {value.Title}\n{Locations(value.BookId, value.ChapterId)}\n\n" +
                (value.Kind is "timeline-event" ? TimelineEvent(JsonSerializer.Deserialize<LocalTimelineEvent>(value.Body)!) :
                 value.Kind is "reference-source" ? ReferenceSource(JsonSerializer.Deserialize<LocalReferenceSource>(value.Body)!) : value.Body) +
                $"\n\n{value.Aliases}\n{value.RequestText}\n“{value.Quote}”",
            LocalPulseRun value => $"{L10n.T("Pulse")} · {Name(value.BookId)} · {L10n.T(value.State)}\n{value.Summary}\n{value.Error}\n\n" +
                string.Join("\n\n", value.Points.Take(200).Select(p => $"{Name(p.ChapterId)} · {L10n.T(char.ToUpperInvariant(p.Track[0]) + p.Track[1..])}: {p.Value}/10\n{p.Note}")) + $"\n({value.Points.Count})",
            LocalTimelineRun value => $"{L10n.T("Timeline")} · {L10n.T(value.State)}\n{string.Join(" · ", value.BookIds.Select(id => Name(id)))}\n{value.CompletedChunks.Count}\n{value.Error}",
            _ => throw new InvalidDataException("Unsupported continuity preview.")
        };

        // A null ID yields an empty string. An ID missing from the map, or a null map, yields the
        // localized "Unavailable source".
        string Name(Guid? id) => id is not { } value ? "" : names?.GetValueOrDefault(value) ?? L10n.T("Unavailable source");
        // Empty names are dropped so a missing chapter leaves no stray separator. A known book
        // with a null chapter gives just the book name.
        string Locations(Guid? book, Guid? chapter) => string.Join(" · ", new[] { Name(book), Name(chapter) }.Where(s => s.Length > 0));
        // SortOrder is zero-based, so 0 displays as "Position: 1".
        string TimelineEvent(LocalTimelineEvent e) =>
            $"{e.Title}\n{L10n.T("When")}: {e.When}\n{L10n.T("Position")}: {e.SortOrder + 1}\n{Locations(e.BookId, e.ChapterId)}\n\n{e.Notes}\n" +
            string.Join(" · ", e.CharacterIds.Concat(e.LoreIds).Select(id => Name(id)));
        string ReferenceSource(LocalReferenceSource s) =>
            $"{L10n.T("Books and chapters")} · {Name(s.EntryId)}\n{Locations(s.BookId, s.ChapterId)}\n\n{s.Note}\n\n“{s.Quote}”";
        // Null Reconciliations count as none, so the entry ends after its timestamp.
        string Entry(LocalKnowledgeDecisionEntry h) => $"{h.Decision} · {h.Correction?.Truth}\n{h.Correction?.Text}\n{h.Note}\n{h.At:O}" +
            string.Concat((h.Reconciliations ?? []).Select(r => $"\n{L10n.T(r.Allowed ? "Saved notes approved for broad author context." : "Saved notes removed from broad author context.")} · {Name(r.RecordId)} · {r.RecordId} · {r.RecordHash} · {r.At:O}"));
    }
}
