using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using Belretor.Core.Library;
using Belretor.Domain;

namespace Belretor.Desktop.Publishing;

/// <summary>Reads identity metadata from the exact bytes Belretor will embed.</summary>
public static class PublishingFontInspector
{
    private const int MaximumBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Strict big-endian UTF-16: malformed bytes raise DecoderFallbackException, which Names turns
    /// into InvalidDataException.
    /// </summary>
    private static readonly UnicodeEncoding Utf16 = new(
        bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Priority ranks records of the same name ID, and the higher value wins.
    /// </summary>
    private sealed record FontName(int Id, string Value, int Priority);
    private sealed record FontTable(int Offset, int Length);

    /// <summary>Holds only an original OFL, Apache or MIT notice for this file.</summary>
    public static LocalPublishingFont Read(
        byte[] bytes, string fileName, string licenceText, string source)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(licenceText);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        // Allows 1 to 200 characters that start with a letter or digit and contain only letters,
        // digits, spaces, dots, underscores and hyphens, so no path separator or leading dot can
        // appear.
        if (!Regex.IsMatch(fileName,
                @"\A[A-Za-z0-9][A-Za-z0-9 ._-]{0,199}\z",
                RegexOptions.IgnoreCase))
            throw new ArgumentException(
                "Choose a safe TrueType or OpenType filename.",
                nameof(fileName));
        if (licenceText.Length > 1024 * 1024 || source.Length > 4000 ||
            licenceText.Contains('\0') || source.Contains('\0') ||
            !PermittedNotice(licenceText))
            throw new ArgumentException(
                "Supply the font's original OFL, Apache 2.0 or MIT notice " +
                "and source. A copyright or embedding flag alone is not permission.",
                nameof(licenceText));

        // A private copy, so later changes to the caller's array cannot alter the bytes that are
        // checked and stored.
        var immutable = bytes.ToArray();
        Dictionary<string, FontTable> tables = Tables(immutable);
        // The extension must match the detected format; for example, Book.ttf whose bytes LooksOtf
        // accepts is rejected.
        string format = BookFontRules.LooksOtf(immutable) ? "otf" : "ttf";
        if (!fileName.EndsWith("." + format,
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "The font filename does not match its actual format.",
                nameof(fileName));

        List<FontName> names = Names(immutable, Required(tables, "name", 6));
        // The typographic family (ID 16) wins over the legacy family (ID 1), so a font with Foo
        // Semibold under ID 1 and Foo under ID 16 yields Foo.
        string family = BestName(names, 16) ?? BestName(names, 1) ??
            throw new InvalidDataException(
                "This font does not contain a readable family name.");
        if (!BookFontRules.IsSafeFamilyName(family))
            throw new InvalidDataException(
                "The font family name is invalid or unsupported.");

        FontTable os2 = Required(tables, "OS/2", 10);
        ushort weight = U16(immutable, os2.Offset + 4);
        if (weight is < 1 or > 1000)
            throw new InvalidDataException(
                "The font has an invalid OS/2 weight.");

        // Bits 1, 2, 8 and 9 prohibit editable embedding or subsetting.
        ushort fsType = U16(immutable, os2.Offset + 8);
        if ((fsType & 0x0306) != 0)
            throw new InvalidDataException(
                "This font restricts editable embedding or subsetting. " +
                "Choose a permitted replacement.");

        // Italic is set if the typographic or legacy subfamily name contains the word italic or
        // oblique, or if fsSelection bit 0 is set in an OS/2 table long enough to hold it; the
        // head macStyle bit below can also set it.
        bool italic = Regex.IsMatch(
                BestName(names, 17) ?? BestName(names, 2) ?? "",
                @"\b(?:italic|oblique)\b", RegexOptions.IgnoreCase) ||
            ((os2.Length >= 64 &&
              (U16(immutable, os2.Offset + 62) & 0x0001) != 0));

        if (tables.TryGetValue("head", out FontTable? head) && head.Length >= 46)
            italic |= (U16(immutable, head.Offset + 44) & 0x0002) != 0;

        string copyright = Copyright(names);
        string storedLicence = licenceText;
        if (copyright.Length != 0 && !storedLicence.Contains(
                copyright, StringComparison.Ordinal))
            storedLicence += "\n\nEmbedded font copyright:\n" + copyright;

        return new LocalPublishingFont(
            fileName, family, weight, italic, format,
            immutable, storedLicence, source);
    }

    /// <summary>Uses copyright only as a pointer to a license already in the
    /// font. A copyright or embedding flag alone is never accepted as
    /// permission. For an OFL 1.1 notice the bundled original OFL 1.1 text
    /// is appended after the copyright and notice.</summary>
    public static string? LicenceFromMetadata(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var immutable = bytes.ToArray();
        Dictionary<string, FontTable> tables = Tables(immutable);
        List<FontName> names = Names(immutable, Required(tables, "name", 6));
        string copyright = Copyright(names);
        if (copyright.Length == 0)
            return null;

        // Licence descriptions (ID 13) are tried in table order with duplicates removed; the first
        // that qualifies decides, and null means none did.
        foreach (string notice in names.Where(x => x.Id == 13)
                     .Select(x => x.Value).Distinct(StringComparer.Ordinal).ToArray())
        {
            // Accepts either a short statement of licensing under SIL OFL Version 1.1, or the full
            // OFL text recognised by its title, conditions heading and grant sentence; && binds
            // tighter than ||, so the three Contains tests form one alternative.
            if (Regex.IsMatch(notice,
                    @"(?:licensed|released|distributed)\s+under\s+(?:the\s+)?" +
                    @"SIL\s+Open\s+Font\s+License,?\s*Version\s*1\.1\b",
                    RegexOptions.IgnoreCase) ||
                notice.Contains("SIL OPEN FONT LICENSE Version 1.1",
                    StringComparison.OrdinalIgnoreCase) &&
                notice.Contains("PERMISSION & CONDITIONS",
                    StringComparison.OrdinalIgnoreCase) &&
                notice.Contains("Permission is hereby granted",
                    StringComparison.OrdinalIgnoreCase))
            {
                using Stream standard = typeof(PublishingFontInspector).Assembly
                    .GetManifestResourceStream("Publishing/FontLicences/OFL-1.1.txt")
                    ?? throw new InvalidDataException(
                        "The bundled original OFL 1.1 text is missing. Restore or " +
                        "update Belretor before importing this font.");
                using var reader = new StreamReader(standard, Encoding.UTF8);
                return copyright + "\n\n" + notice + "\n\n" + reader.ReadToEnd();
            }

            // Apache 2.0 counts only as the full text, recognised by title, version, terms heading
            // and end marker, and is returned as written with no bundled copy.
            if (notice.Contains("Apache License", StringComparison.OrdinalIgnoreCase) &&
                notice.Contains("Version 2.0", StringComparison.OrdinalIgnoreCase) &&
                notice.Contains("TERMS AND CONDITIONS FOR USE, REPRODUCTION, AND DISTRIBUTION",
                    StringComparison.OrdinalIgnoreCase) &&
                notice.Contains("END OF TERMS AND CONDITIONS",
                    StringComparison.OrdinalIgnoreCase))
                return copyright + "\n\n" + notice;
        }
        return null;
    }

    /// <summary>
    /// Matches OFL by its title, Apache by title plus Version 2.0 (that &amp;&amp; pair binds
    /// first), or the MIT-style grant sentence; it checks only for these phrases.
    /// </summary>
    private static bool PermittedNotice(string text) =>
        text.Contains("SIL OPEN FONT LICENSE",
            StringComparison.OrdinalIgnoreCase) ||
        text.Contains("Apache License",
            StringComparison.OrdinalIgnoreCase) &&
        text.Contains("Version 2.0",
            StringComparison.OrdinalIgnoreCase) ||
        text.Contains("Permission is hereby granted, free of charge",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the 12-byte header, whose table count sits at offset 4, then one 16-byte record per
    /// table; offset and length come from bytes 8 and 12, and checksums are never read.
    /// </summary>
    private static Dictionary<string, FontTable> Tables(byte[] bytes)
    {
        int length = bytes.Length;
        if (length < 12 || length > MaximumBytes ||
            (!BookFontRules.LooksTtf(bytes) && !BookFontRules.LooksOtf(bytes)))
            throw new InvalidDataException(
                "Choose a complete TrueType or OpenType font smaller than 20 MB.");

        ushort count = U16(bytes, 4);
        if (count == 0 || count > 4095 || 12 + 16UL * count > (uint)length)
            throw new InvalidDataException(
                "The font table directory is invalid.");

        var result = new Dictionary<string, FontTable>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            int offset = 12 + i * 16;
            string tag = Encoding.ASCII.GetString(bytes, offset, 4);
            uint tableOffset = BinaryPrimitives.ReadUInt32BigEndian(
                bytes.AsSpan(offset + 8, 4));
            uint tableLength = BinaryPrimitives.ReadUInt32BigEndian(
                bytes.AsSpan(offset + 12, 4));
            // Sums use ulong so they cannot wrap. With 10 tables the directory ends at byte 172,
            // so a table that starts before it, ends past the file, or repeats a tag is rejected.
            if (tableOffset < 12UL + 16UL * count ||
                tableOffset + (ulong)tableLength > (uint)length ||
                !result.TryAdd(tag, new(
                    checked((int)tableOffset), checked((int)tableLength))))
                throw new InvalidDataException(
                    "The font contains invalid or duplicate table ranges.");
        }
        return result;
    }

    private static FontTable Required(
        Dictionary<string, FontTable> tables, string tag, int minimum)
    {
        if (!tables.TryGetValue(tag, out FontTable? table) || table.Length < minimum)
            throw new InvalidDataException(
                "The font is missing its readable " + tag + " metadata.");
        return table;
    }

    private static List<FontName> Names(byte[] bytes, FontTable table)
    {
        ushort format = U16(bytes, table.Offset);
        ushort count = U16(bytes, table.Offset + 2);
        ushort stringOffset = U16(bytes, table.Offset + 4);
        // String storage must start after the records and inside the table; for example, 20
        // records need 6 + 240 = 246 bytes, so a storage offset below 246 fails.
        if (format > 1 || 6 + 12UL * count > (uint)table.Length ||
            stringOffset < 6 + 12UL * count ||
            stringOffset > table.Length)
            throw new InvalidDataException("The font name table is invalid.");

        var values = new List<FontName>();
        for (int i = 0; i < count; i++)
        {
            int record = table.Offset + 6 + i * 12;
            ushort platform = U16(bytes, record);
            ushort encoding = U16(bytes, record + 2);
            ushort language = U16(bytes, record + 4);
            ushort id = U16(bytes, record + 6);
            ushort sourceLength = U16(bytes, record + 8);
            ushort sourceOffset = U16(bytes, record + 10);
            // Every record is bounds-checked before the ID filter, so one malformed record of any
            // ID rejects the font.
            if (stringOffset + (ulong)sourceOffset + sourceLength > (uint)table.Length)
                throw new InvalidDataException(
                    "A font name points outside its name table.");
            if (id is not (0 or 1 or 2 or 13 or 16 or 17))
                continue;

            Span<byte> data = bytes.AsSpan(
                table.Offset + stringOffset + sourceOffset, sourceLength);
            string text;
            try
            {
                // Unicode-platform and Windows Unicode records decode as UTF-16, which needs an
                // even byte length. Macintosh encoding 0 uses code page 10000 when the provider
                // has it, else ASCII, and all other records are skipped.
                if (platform == 0 ||
                    (platform == 3 && encoding is 0 or 1 or 10))
                {
                    if (sourceLength % 2 != 0)
                        throw new DecoderFallbackException();
                    text = Utf16.GetString(data);
                }
                else if (platform == 1 && encoding == 0)
                {
                    text = (CodePagesEncodingProvider.Instance.GetEncoding(10000) ??
                            Encoding.ASCII)
                        .GetString(data);
                }
                else
                    continue;
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException(
                    "The font contains an invalid encoded name.", exception);
            }

            // Strips surrounding whitespace and NUL padding, so "Foo \0\0" becomes "Foo"; names
            // left empty are skipped.
            text = text.Trim().Trim('\0').Trim();
            if (text.Length == 0)
                continue;
            if (text.Contains('\0') ||
                ((id is >= 1 and <= 2 or 16 or 17) &&
                 text.Any(char.IsControl)))
                throw new InvalidDataException(
                    "The font contains an invalid name.");
            // A Windows record with language 0x409 scores 20 + 5 = 25 and beats a Macintosh record
            // with language 0, which scores 0 + 5 = 5.
            int priority = (platform == 3 ? 20 : platform == 0 ? 10 : 0) +
                (language == 0x409 || language == 0 ? 5 : 0);
            values.Add(new(id, text, priority));
        }
        return values;
    }

    /// <summary>
    /// Returns null when no record has the ID; OrderByDescending is stable, so equal priorities
    /// keep table order.
    /// </summary>
    private static string? BestName(IEnumerable<FontName> names, int id) =>
        names.Where(x => x.Id == id).OrderByDescending(x => x.Priority)
            .Select(x => x.Value).FirstOrDefault();

    private static string Copyright(IEnumerable<FontName> names) =>
        string.Join("\n", names.Where(x => x.Id == 0)
            .OrderByDescending(x => x.Priority)
            .Select(x => x.Value)
            .Distinct(StringComparer.Ordinal));

    /// <summary>
    /// AsSpan throws if the two bytes lie outside the array, so callers depend on the length checks
    /// made earlier.
    /// </summary>
    private static ushort U16(byte[] bytes, int at) =>
        BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(at, 2));
}
