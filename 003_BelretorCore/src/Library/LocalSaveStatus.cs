/*
 * The two outcomes of a local save: saved, or a conflict.
 */
namespace Belretor.Core.Library;

public enum LocalSaveStatus
{
    Saved,
    Conflict
}
