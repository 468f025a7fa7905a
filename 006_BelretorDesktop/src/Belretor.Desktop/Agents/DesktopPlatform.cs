/*
 * Names the desktop operating system as one of three platforms.
 */
namespace Belretor.Desktop.Agents;

public enum DesktopPlatform { Mac, Windows, Linux }
