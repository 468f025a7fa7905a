/*
 * Cloud alert kinds for the desk, where None is the default value.
 */
namespace Belretor.Desktop.Cloud;

public enum CloudDeskAlert { None, Conflict, Deferred, Failed, SignedOut, StorageFull }
