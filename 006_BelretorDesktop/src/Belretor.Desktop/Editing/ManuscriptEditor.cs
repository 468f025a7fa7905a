/*
 * Save states for a manuscript and the marks the editor can apply, from inline styling to
 * block-level structure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using Belretor.Core;
using AEditing = AvaloniaEdit.Editing;

namespace Belretor.Desktop.Editing;

/// <summary>
/// Saved is the first member, so it is the default value.
/// </summary>
public enum ManuscriptState { Saved, Saving, Unsaved, Conflict, Error }

/// <summary>
/// Spans inline marks such as bold and links as well as block marks such as headings, lists and
/// scene breaks.
/// </summary>
public enum ManuscriptMark { Bold, Italic, Underline, Heading, Quote, List, SceneBreak, Code, Link }
