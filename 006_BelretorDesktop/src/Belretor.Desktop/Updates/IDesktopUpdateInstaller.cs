/*
 * Declares a disposable update installer with status flags, change and restart-request events, and
 * calls to start an update or finish a restart.
 */
using System;

namespace Belretor.Desktop.Updates;

public interface IDesktopUpdateInstaller : IDisposable
{
    bool IsAvailable { get; }
    bool IsBusy { get; }
    bool RestartPending { get; }

    event Action? Changed;
    event Action? RestartRequested;

    void StartUpdate();
    void CompleteRestart(bool ready);
}
