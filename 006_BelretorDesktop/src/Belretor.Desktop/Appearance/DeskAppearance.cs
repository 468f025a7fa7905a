/*
 * Appearance choice: follow the system, or force light or dark.
 */
namespace Belretor.Desktop.Appearance;

using Belretor.Core;

public enum DeskAppearance { System, Light, Dark }
