/*
 * Records for a desktop release manifest and its per-platform installer assets. An asset's Label
 * turns its runtime identifier into UI text, and Linux labels also name the package format.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Distribution;

/// The desktop release manifest: version, notes and per-platform assets.
public sealed record DesktopRelease(
    int SchemaVersion,
    string Version,
    DateTimeOffset PublishedAt,
    string Notes,
    IReadOnlyList<DesktopReleaseAsset> Assets);

public sealed record DesktopReleaseAsset(
    string Rid,
    string Format,
    string FileName,
    long Size,
    string Sha256,
    string? EdSignature = null)
{
    /// UI copy for the asset's platform.
    public string Label => Rid switch
    {
        "osx-arm64" => "Mac · Apple silicon",
        "osx-x64" => "Mac · Intel",
        "win-arm64" => "Windows · ARM64",
        "win-x64" => "Windows · Intel / AMD",
        "linux-arm64" => "Linux · ARM64 · " + PackageLabel,
        "linux-x64" => "Linux · Intel / AMD · " + PackageLabel,
        _ => Rid,
    };

    /// <summary>
    /// The "pkg.tar.zst" format shows as "pacman". Any other format is upper-cased, so "deb"
    /// becomes "DEB".
    /// </summary>
    string PackageLabel => Format == "pkg.tar.zst" ? "pacman" : Format.ToUpperInvariant();
}
