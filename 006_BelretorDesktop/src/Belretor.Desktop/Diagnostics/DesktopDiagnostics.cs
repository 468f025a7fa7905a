/*
 * Categories of desktop operation, from startup and lifetime through chapter and book work to
 * cloud sync.
 */
using Sentry;

namespace Belretor.Desktop.Diagnostics;

public enum DesktopOperation
{
    StartupOrLifetime,
    WritingAction,
    ChapterOpen,
    ChapterSave,
    ChapterReload,
    ChapterRestore,
    ChapterSplit,
    RevisionHistory,
    BenchLoad,
    ReferenceLoad,
    WorkspaceRestore,
    BookImport,
    CloudSync,
}
