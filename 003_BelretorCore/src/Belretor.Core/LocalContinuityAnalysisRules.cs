/*
 * Validates and merges retained pacing analysis: chunks of chapter text with agent-proposed pulse
 * points, and author decisions that override those points. ValidatePlan checks that a run's chunk
 * plan covers every chapter's text in order, and runs Validate on each chunk. Overlay replays
 * author decisions over agent points, and PointFingerprint is the key that ties a decision to the
 * points it replaces.
 */
namespace Belretor.Core.Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

public static class LocalContinuityAnalysisRules
{
 /// <summary>
 /// Points with evidence are keyed by UTF-16 evidence offset and points without it by word offset.
 /// The unit is part of the hash, so the same number in different units gives different
 /// fingerprints.
 /// </summary>
 public static string PointFingerprint(LocalPulsePoint point)
  => LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(new { point.ChapterId, point.Track, point.SourceHash, offset = point.Evidence?.Offset ?? point.OffsetWords, unit = point.Evidence == null ? "word" : "utf16" }));

 /// <summary>
 /// Decisions are applied in list order, so a later decision can remove a point that an earlier one
 /// added. DistinctBy keeps the first point for each Id.
 /// </summary>
 public static IReadOnlyList<LocalPulsePoint> Overlay(IReadOnlyList<LocalPulsePoint> points, IReadOnlyList<LocalPulseDecision> decisions)
 {
  var result = points.ToList();
  foreach (var decision in decisions)
  {
   result.RemoveAll(p => PointFingerprint(p) == decision.Fingerprint || decision.History.Any(h => h.Point.Id == p.Id || PointFingerprint(h.Point) == PointFingerprint(p)));
   // Last() throws on an empty history; Validate requires at least one entry.
   var last = decision.History.Last();
   if (last.Action == "set") result.Add(last.Point with { Source = "author", DecisionId = decision.Id });
  }
  return result.DistinctBy(p => p.Id).ToArray();
 }

 public static void Validate(object value)
 {
  // Any failed check throws, so the first violation stops validation.
  void Require(bool valid) { if (!valid) throw new InvalidDataException("Invalid retained continuity analysis data."); }
  bool Id(Guid id) => id != Guid.Empty;
  void Point(LocalPulsePoint p)
  {
   Require(p is not null && Id(p.Id) && Id(p.ChapterId) && p.Track is "tension" or "momentum" or "excitement" or "dread" &&
    p.Value is >= 0 and <= 10 && p.OffsetWords >= 0 && p.Note is { Length: <= 8000 } && p.Source is "agent" or "author" && (p.SourceHash == null || IsHexHash(p.SourceHash)));
   var e = p.Evidence; if (e is not null) Require(Id(e.ChunkId) && e.ChapterId == p.ChapterId && e.SourceHash == p.SourceHash && e.Offset >= 0 && e.Quote is { Length: > 0 and <= 4000 });
  }
  switch (value)
  {
   case LocalContinuitySourceChunk c:
    Require(Id(c.Id) && Id(c.RunId) && Id(c.SeriesId) && Id(c.BookId) && Id(c.ChapterId) && c.Revision >= 0 && c.ChapterTitle is { Length: <= 240 } && IsHexHash(c.SourceHash) &&
     c.Offset >= 0 && c.FirstWord >= 0 && c.Text is { Length: > 0 and <= 12000 } && !char.IsLowSurrogate(c.Text[0]) && !char.IsHighSurrogate(c.Text[^1]) && c.Kind is "pulse" or "timeline" && c.Summary is { Length: <= 4000 } &&
     c.Points is { Count: <= 32 } && c.ProposalIds is { Count: <= 32 } && c.ProposalIds.All(Id) && c.ProposalIds.Distinct().Count() == c.ProposalIds.Count &&
     (c.Complete || (c.Points.Count == 0 && c.ProposalIds.Count == 0 && c.Summary.Length == 0)));
    foreach (var point in c.Points)
    {
     Point(point);
     // Evidence offsets are chapter-wide, so they are shifted by the chunk Offset. For example,
     // with Offset 100, text length 50 and a quote of length 10, e.Offset must lie in 100..140 and
     // the quote must match the text verbatim.
     Require(point.Source == "agent" && point.DecisionId == null && point.ChapterId == c.ChapterId && point.SourceHash == c.SourceHash && point.Evidence is { } e &&
      e.ChunkId == c.Id && e.Offset >= c.Offset && e.Offset <= c.Offset + c.Text.Length - e.Quote.Length &&
      c.Text.AsSpan(e.Offset - c.Offset, e.Quote.Length).SequenceEqual(e.Quote.AsSpan()));
    }
    Require(c.Points.Select(p => p.Id).Distinct().Count() == c.Points.Count);
    // Pulse chunks carry only points and timeline chunks only proposal ids.
    Require(c.Kind == "pulse" ? c.ProposalIds.Count == 0 : c.Points.Count == 0);
    break;
   case LocalPulseDecision d:
    Require(Id(d.Id) && Id(d.SeriesId) && Id(d.BookId) && IsHexHash(d.Fingerprint) && d.Revision >= 0 && d.History is { } && d.History.Count is > 0 and <= 10000);
    foreach (var h in d.History)
    {
     Require(h is { Action: "set" or "remove" } && h.At != default); Point(h.Point); Require(h.Point.DecisionId == d.Id);
    }
    // The id is derived from book and fingerprint, so a book has at most one decision per
    // fingerprint.
    Require(d.Id == LocalBookAnalysisRules.StableId("pulse-decision:" + d.BookId + ":" + d.Fingerprint));
    break;
   default: throw new InvalidDataException("Unsupported continuity analysis record.");
  }
 }

 public static void ValidatePlan(Guid runId, Guid seriesId, IReadOnlyDictionary<Guid, string> hashes, IReadOnlyList<Guid> plan, IReadOnlyList<LocalContinuitySourceChunk> chunks, string kind, IReadOnlyList<string> completed)
 {
  void Require(bool valid) { if (!valid) throw new InvalidDataException("Incomplete or mismatched continuity source plan."); }
  Require(plan.Count == chunks.Count && plan.Count <= 20000 && plan.Distinct().Count() == plan.Count);
  // ToDictionary throws ArgumentException, not InvalidDataException, if two chunks share an Id.
  var byId = chunks.ToDictionary(c => c.Id);
  Require(plan.All(byId.ContainsKey));
  var ordered = plan.Select(id => byId[id]).ToArray();
  foreach (var c in ordered) { Validate(c); Require(c.RunId == runId && c.SeriesId == seriesId && c.Kind == kind); }
  Require(ordered.Select(c => c.ChapterId).Distinct().Order().SequenceEqual(hashes.Keys.Order()));
  var seen = new HashSet<Guid>();
  Guid? id = null;
  // A chapter's chunks must be contiguous in plan order; seen.Add fails if a chapter reappears
  // after another.
  foreach (var c in ordered) if (id is not { } current || current != c.ChapterId) { Require(seen.Add(c.ChapterId)); id = c.ChapterId; }
  foreach (var group in ordered.GroupBy(c => c.ChapterId))
  {
   int offset = 0, words = 0; bool inside = false; var text = new StringBuilder();
   foreach (var chunk in group)
   {
    Require(chunk.Offset == offset && chunk.FirstWord == words && chunk.SourceHash == hashes[chunk.ChapterId]);
    // The inside flag carries across chunks, so a word split at a boundary counts once. For
    // example, after "ab c" (2 words) a next chunk "d e" must have FirstWord 2.
    for (var i = 0; i < chunk.Text.Length; i++) if (char.IsWhiteSpace(chunk.Text[i])) inside = false; else if (!inside) { words++; inside = true; }
    text.Append(chunk.Text); offset += chunk.Text.Length;
   }
   // The chunks concatenated in plan order must reproduce the chapter text whose hash was
   // recorded.
   Require(LocalBookAnalysisRules.Hash(text.ToString()) == hashes[group.Key]);
  }
  // The completed keys and the set of complete chunks must match in both directions.
  Require(completed.All(k => ordered.Any(c => c.Key == k && c.Complete)));
  Require(ordered.All(c => !c.Complete || completed.Contains(c.Key)));
 }

 /// <summary>
 /// Accepts exactly 64 lowercase hex digits.
 /// </summary>
 internal static bool IsHexHash(string s) => s is { Length: 64 } && s.All(c => char.IsAsciiHexDigit(c) && !char.IsUpper(c));
}

/// <summary>
/// ChapterId may be null here, and Revision defaults to zero.
/// </summary>
public sealed record LocalReferenceSource(Guid Id, Guid SeriesId, Guid EntryId, Guid BookId, Guid? ChapterId, string Note, string Quote, string SourceHash, long Revision = 0);
