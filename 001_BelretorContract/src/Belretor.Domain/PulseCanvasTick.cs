using System;

namespace Belretor.Domain;

/// <summary>
/// One vertical tick on the canvas for an event.
/// </summary>
/// <param name="EventId">The event.</param>
/// <param name="ChapterId">The chapter the tick belongs to.</param>
/// <param name="Title">The event's title.</param>
/// <param name="WhenLabel">The event's "when" label.</param>
/// <param name="X">The tick's horizontal pixel position on the canvas.</param>
public sealed record PulseCanvasTick(
    Guid EventId,
    Guid ChapterId,
    string Title,
    string WhenLabel,
    int X);
