namespace Belretor.Desktop.Views;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Belretor.Core.Library;

/// <summary>
/// Review-local Codex decisions keyed by continuity proposal id, so Accept
/// applies exactly what was previewed. Scoped to the local library instance:
/// the desktop shell creates a fresh library for every opened mod/campaign,
/// so a shell-wide map would leak reviewed edits and bases across modules
/// opened in the same session and could apply a decision to the wrong module.
/// The weak key collects the drafts with their library, so no explicit
/// teardown is needed.
/// </summary>
internal sealed class ProposalReviewDrafts
{
    /// <summary>The draft set for one local library (mod/campaign).</summary>
    public static ProposalReviewDrafts For(ILocalLibrary library) =>
        Libraries.GetOrCreateValue(library);

    /// <summary>Reviewed Codex edit per proposal id.</summary>
    public readonly Dictionary<Guid, LocalReferenceEdit> Edits =
        new();

    /// <summary>
    /// The exact proposal each reviewed Codex edit was produced against,
    /// keyed by proposal id. Accept applies the drafted edit only when the
    /// CURRENT proposal still equals the base — a regenerated proposal
    /// invalidates the draft.
    /// </summary>
    public readonly Dictionary<Guid, LocalContinuityProposal> Bases =
        new();

    private static readonly ConditionalWeakTable<ILocalLibrary, ProposalReviewDrafts> Libraries = new();
}
