using System;
using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>
/// The band behind a single chapter's column on the canvas.
/// </summary>
/// <param name="ChapterId">The chapter this band belongs to.</param>
/// <param name="Label">The chapter's label.</param>
/// <param name="Left">Horizontal pixel offset of the band within the canvas.</param>
/// <param name="Width">The band's column width in pixels.</param>
/// <param name="WordCount">The chapter's word count.</param>
/// <param name="DialogueShare">The chapter's dialogue share.</param>
/// <param name="SceneTicks">The scene tick positions within the band.</param>
public sealed record PulseCanvasBand(
    Guid ChapterId,
    string Label,
    int Left,
    int Width,
    int WordCount,
    double DialogueShare,
    IReadOnlyList<int> SceneTicks);
