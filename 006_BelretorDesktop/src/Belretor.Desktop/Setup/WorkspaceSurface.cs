/*
 * Three workspace surfaces, with Writing as the default value.
 */
namespace Belretor.Desktop.Setup;

public enum WorkspaceSurface { Writing, Bookshelf, Series }
