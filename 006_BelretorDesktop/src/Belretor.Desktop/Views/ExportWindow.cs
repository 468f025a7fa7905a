/*
 * Handles the export window's events and resolves template destination paths. Field, selection and
 * option edits all go through Changed, and opening the window starts LoadAsync. Closing and closed
 * both cancel lifetime and any running operation; closed also sets the closed flag, releases the
 * preview bitmap and cleans up preview files. CanonicalPath stands apart from the events: it walks
 * a path one part at a time and swaps each link for its resolved target.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using AvaloniaEdit.Editing;
using Belretor.AgentTools;
using Belretor.Core;
using Belretor.Domain;
using System;
using System.IO;

namespace Belretor.Desktop.Views;

public partial class ExportWindow : Window
{
    private void FieldTextChanged(object? sender, TextChangedEventArgs e)
    {
        Changed();
    }

    private void FieldSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        Changed();
    }

    private void OptionChanged(object? sender, RoutedEventArgs e)
    {
        Changed();
    }

    private async void WindowOpened(object? sender, EventArgs e)
    {
        await LoadAsync();
    }

    private void WindowClosing(object? sender, WindowClosingEventArgs e)
    {
        lifetime.Cancel();
        operation?.Cancel();
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        closed = true;
        lifetime.Cancel();
        operation?.Cancel();
        // The image source is cleared before the bitmap is disposed, so the control no longer
        // shows a bitmap that is being released.
        PdfPreviewImage.Source = null;
        previewBitmap?.Dispose();
        previewBitmap = null;
        CleanPreviewFiles();
    }

    private void WindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Escape) return;
        e.Handled = true;
        // While busy, Escape only cancels the running operation and keeps the window open; it
        // closes the window only when not busy.
        if (busy)
        {
            operation?.Cancel();
            return;
        }
        Close();
    }

    internal static string CanonicalPath(string input, int depth = 0)
    {
        // Each link followed recurses with depth + 1, so a link cycle throws here instead of
        // recursing without end.
        if (depth > 32)
            throw new IOException("The template destination contains too many links.");
        var full = Path.GetFullPath(input);
        var root = Path.GetPathRoot(full)!;
        var current = root;
        foreach (var part in full[root.Length..]
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            var item = Directory.Exists(current)
                ? (FileSystemInfo)new DirectoryInfo(current)
                : new FileInfo(current);
            if (item.LinkTarget is null) continue;
            var target = item.ResolveLinkTarget(true)?.FullName;
            // A link with no resolvable target throws; otherwise the target is made canonical and
            // later parts are appended to it, so if /a links to /x/y, /a/b becomes /x/y/b.
            current = target is null ? throw new IOException()
                : CanonicalPath(target, depth + 1);
        }
        return Path.TrimEndingDirectorySeparator(current);
    }
}
