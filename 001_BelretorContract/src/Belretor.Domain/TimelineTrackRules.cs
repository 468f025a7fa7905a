/*
 * Validation and construction rules for timeline tracks. Each check returns an error message, or
 * null when the input is valid. Validate covers the user-entered fields alone. ValidateParent,
 * ValidateEvent and ValidatePrimary need series context that the caller passes in: a parent map,
 * an event-id set, or the existing tracks. Create re-runs only Validate before normalising the
 * fields, so the caller must run the contextual checks itself. Ordered sorts tracks for display
 * with the primary track first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// Rules for a timeframe track on a series.
public static class TimelineTrackRules
{
    public const int MaxNoteLength = 1000;

    /// Validates the user-entered fields of a track (not its parent chain or
    /// branch-event membership, which need store context).
    public static string? Validate(string? title, string? note, string? kind)
    {
        var titleError = TitleRules.Validate(title);
        if (titleError is not null)
        {
            return titleError;
        }
        // A null note counts as empty. Length is measured before trimming, so surrounding
        // whitespace counts toward the limit.
        if ((note ?? "").Length > MaxNoteLength)
        {
            return $"Track note must be {MaxNoteLength} characters or fewer.";
        }
        // A blank kind passes here; Normalise later turns it into "parallel". A kind like " Branch
        // " is trimmed and lower-cased before it is checked.
        if (!string.IsNullOrWhiteSpace(kind)
            && !TimelineTrackKinds.IsValid(kind.Trim().ToLowerInvariant()))
        {
            return "Track kind must be primary, parallel, or branch.";
        }
        return null;
    }

    /// Parent track must be an existing track on the same series and may
    /// not cause a cycle. Returns null when valid.
    public static string? ValidateParent(
        string? kind,
        Guid? trackId,
        Guid? parentTrackId,
        IReadOnlyDictionary<Guid, Guid?> parentsByTrack)
    {
        var parent = TimelineRules.NormaliseId(parentTrackId);
        // Only a branch must have a parent; other kinds may have none.
        if (kind == TimelineTrackKinds.Branch && parent is null)
        {
            return "A branch needs a track it branches from.";
        }
        if (parent is null)
        {
            return null;
        }
        // The map's keys are the ids of this series' tracks, so a parent from another series fails
        // here.
        if (!parentsByTrack.ContainsKey(parent.Value))
        {
            return "Track must branch from a track on this series.";
        }
        // A track with no id yet is being created, and no track can point at it, so the self and
        // loop checks apply only to existing tracks.
        if (trackId is { } id)
        {
            if (parent == id)
            {
                return "A track cannot branch from itself.";
            }
            if (WouldLoop(id, parent.Value, parentsByTrack))
            {
                return "That would loop the branch back on itself.";
            }
        }
        return null;
    }

    /// Branch/rejoin event, when supplied, must belong to this series.
    public static string? ValidateEvent(Guid? eventId, IReadOnlySet<Guid> seriesEventIds, string label)
    {
        var id = TimelineRules.NormaliseId(eventId);
        if (id is null)
        {
            return null;
        }
        if (!seriesEventIds.Contains(id.Value))
        {
            return $"{label} must be an event on this series.";
        }
        return null;
    }

    /// <summary>
    /// A null trackId, meaning a new track, conflicts with any existing primary. Passing the edited
    /// track's id excludes that track from the check.
    /// </summary>
    public static string? ValidatePrimary(string? kind, Guid? trackId, IEnumerable<TimelineTrack> existing)
    {
        if (kind != TimelineTrackKinds.Primary)
        {
            return null;
        }
        var other = existing.Any(
            track => track.Kind == TimelineTrackKinds.Primary
                && track.Id != trackId);
        return other ? "This series already has a main line." : null;
    }

    /// <summary>
    /// Throws ArgumentException carrying Validate's message. A primary track always gets a null
    /// parent, whatever parentTrackId was passed.
    /// </summary>
    public static TimelineTrack Create(
        Guid userId,
        Guid seriesId,
        string? title,
        string? kind,
        string? accent,
        Guid? parentTrackId,
        Guid? branchEventId,
        Guid? rejoinEventId,
        string? note,
        int sortOrder,
        DateTimeOffset now)
    {
        var error = Validate(title, note, kind);
        if (error is not null)
        {
            throw new ArgumentException(error);
        }
        var normalisedKind = TimelineTrackKinds.Normalise(kind);
        return new TimelineTrack
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            SeriesId = seriesId,
            Title = TitleRules.Normalise(title),
            Kind = normalisedKind,
            Accent = TimelineAccents.Normalise(accent),
            ParentTrackId = normalisedKind == TimelineTrackKinds.Primary
                ? null
                : TimelineRules.NormaliseId(parentTrackId),
            BranchEventId = TimelineRules.NormaliseId(branchEventId),
            RejoinEventId = TimelineRules.NormaliseId(rejoinEventId),
            Note = (note ?? "").Trim(),
            SortOrder = sortOrder,
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    /// <summary>
    /// Sort keys in order are: primary first, then SortOrder, then CreatedAt, then Title ignoring
    /// case. Two parallel tracks that both have SortOrder 2 are ordered by creation time.
    /// </summary>
    public static IReadOnlyList<TimelineTrack> Ordered(IEnumerable<TimelineTrack> tracks)
    {
        return tracks
            .OrderBy(track => track.Kind == TimelineTrackKinds.Primary ? 0 : 1)
            .ThenBy(track => track.SortOrder)
            .ThenBy(track => track.CreatedAt)
            .ThenBy(track => track.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Walks up the parent chain starting from the proposed parent. If the walk reaches trackId,
    /// the new link would close a loop. Example: giving A the parent C, where C's parent is A,
    /// visits C and then A, and returns true. A track missing from the map has no parent, which
    /// ends the walk. The seen set stops an already-looping chain that never contains trackId, and
    /// that case returns false.
    /// </summary>
    static bool WouldLoop(Guid trackId, Guid parentId, IReadOnlyDictionary<Guid, Guid?> parentsByTrack)
    {
        var seen = new HashSet<Guid>();
        Guid? current = parentId;
        while (current is { } step)
        {
            if (!seen.Add(step))
            {
                return false;
            }
            if (step == trackId)
            {
                return true;
            }
            current = parentsByTrack.GetValueOrDefault(step);
        }
        return false;
    }
}
