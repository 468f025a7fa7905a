namespace Belretor.Desktop.Localization;

internal static class LibraryOpenFailure
{
    public static LocalizedText Notice(string path, Exception error)
    {
        if (IsAlreadyOpen(error)) return L10n.Error(error);

        return IsDriveOrIoDisconnect(path, error)
            ? L10n.M("Your last library could not be reopened at {0}. Reconnect its drive or choose Open library in Settings → Library & backup. {1}", path, L10n.Error(error))
            : error is InvalidDataException
                ? L10n.Error(error)
                : L10n.M("Your last library could not be reopened at {0}. Reconnect its drive or choose Open library in Settings → Library & backup. {1}", path, L10n.Error(error));
    }

    /// <summary>True when an I/O failure in the chain reports that the library is already open.</summary>
    public static bool IsAlreadyOpen(Exception error)
    {
        for (Exception? cause = error; cause is not null; cause = cause.InnerException)
            if (IsAlreadyOpenMessage(cause))
                return true;

        return false;
    }

    /// <summary>True when the path is missing or an I/O failure sits in the chain (disconnect, removed drive).</summary>
    public static bool IsDriveOrIoDisconnect(string path, Exception error)
    {
        if (!Directory.Exists(path))
            return true;

        for (Exception? cause = error; cause is not null; cause = cause.InnerException)
            if (cause is IOException && !IsAlreadyOpenMessage(cause))
                return true;

        return false;
    }

    private static bool IsAlreadyOpenMessage(Exception error)
        => error is IOException && error.Message.Contains("already open", StringComparison.OrdinalIgnoreCase);
}
