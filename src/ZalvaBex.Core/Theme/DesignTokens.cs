using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvaBex.Workspace;

namespace ZalvaBex.Theme;

/// <summary>
/// Parsed contents of the shared <c>tokens/design-tokens.json</c> registry:
/// color palettes plus the non-palette design tokens (radii, spacing,
/// typography and layout metrics).
/// </summary>
public sealed class DesignTokensDocument
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("colors")]
    public ColorsSection Colors { get; set; } = new();

    [JsonPropertyName("radii")]
    public Dictionary<string, double> Radii { get; set; } = new();

    [JsonPropertyName("spacing")]
    public Dictionary<string, double> Spacing { get; set; } = new();

    [JsonPropertyName("typography")]
    public Dictionary<string, FontStyleSpec> Typography { get; set; } = new();

    [JsonPropertyName("layout")]
    public Dictionary<string, double> Layout { get; set; } = new();

    /// <summary>Light and dark palettes as hex strings, plus the optional
    /// ANSI terminal palettes.</summary>
    public sealed class ColorsSection
    {
        [JsonPropertyName("light")]
        public Dictionary<string, string> Light { get; set; } = new();

        [JsonPropertyName("dark")]
        public Dictionary<string, string> Dark { get; set; } = new();

        /// <summary>
        /// Stays null when the file has no ansi section, so callers must check it before use.
        /// </summary>
        [JsonPropertyName("ansi")]
        public AnsiSection? Ansi { get; set; }
    }

    /// <summary>ANSI terminal palettes per mode.</summary>
    public sealed class AnsiSection
    {
        [JsonPropertyName("light")]
        public Dictionary<string, string> Light { get; set; } = new();

        [JsonPropertyName("dark")]
        public Dictionary<string, string> Dark { get; set; } = new();
    }

    public sealed class FontStyleSpec
    {
        [JsonPropertyName("size")]
        public double Size { get; set; }

        [JsonPropertyName("weight")]
        public string Weight { get; set; } = "regular";

        [JsonPropertyName("lineHeight")]
        public double LineHeight { get; set; }
    }

    private static DesignTokensDocument? _cached;

    /// <summary>Loads <paramref name="sharedDir"/>'s
    /// <c>tokens/design-tokens.json</c>, defaulting to
    /// <see cref="HomePaths.ResolveSharedResourcesDir"/>. The result of a call
    /// with no explicit directory is cached for the process lifetime.</summary>
    public static DesignTokensDocument Load(string? sharedDir = null)
    {
        // Only the default-directory call reads the cache, so an explicit directory always rereads
        // the file and never replaces the cached copy.
        if (sharedDir is null && _cached is not null)
        {
            return _cached;
        }

        var dir = sharedDir ?? HomePaths.ResolveSharedResourcesDir();
        var file = Path.Combine(dir, "tokens", "design-tokens.json");
        var json = File.ReadAllText(file);
        // A file whose whole content is the JSON literal null deserializes to null and is reported
        // here; a missing file or malformed JSON throws earlier.
        var doc = JsonSerializer.Deserialize<DesignTokensDocument>(json)
            ?? throw new InvalidOperationException($"Failed to load design-tokens.json at {file}");
        if (sharedDir is null)
        {
            // The cache is a plain static with no lock, so two first calls at the same time may
            // each read the file; the last one stored wins.
            _cached = doc;
        }
        return doc;
    }

    // Lookups with an explicit fallback for a missing key.

    public double Radius(string key, double fallback) =>
        Radii.GetValueOrDefault(key, fallback);

    public double Space(string key, double fallback) =>
        Spacing.GetValueOrDefault(key, fallback);

    public double Metric(string key, double fallback) =>
        Layout.GetValueOrDefault(key, fallback);
}

/// <summary>
/// A plain straight-alpha 32-bit ARGB color.
/// </summary>
public readonly record struct TokenColor(byte A, byte R, byte G, byte B)
{
    /// <summary>Parses 6-digit CSS <c>#RRGGBB</c> or 8-digit <c>#RRGGBBAA</c>
    /// hex (no <c>#</c> prefix required). Any other length yields an opaque
    /// magenta sentinel that makes a bad token obvious.</summary>
    public static TokenColor Parse(string hex)
    {
        var raw = hex.Trim().TrimStart('#');
        if (raw.Length != 6 && raw.Length != 8)
        {
            // Blank, three-digit shorthand and other wrong lengths all land here instead of
            // throwing.
            return new TokenColor(255, 255, 0, 255);
        }

        // Throws FormatException for a six- or eight-character string that is not hex; only the
        // length is checked above. Example: "#3366CC" becomes 0x3366CC, giving R=0x33, G=0x66,
        // B=0xCC with A=255.
        var value = uint.Parse(raw, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (raw.Length == 8)
        {
            // CSS hex-with-alpha packs the alpha channel last (RRGGBBAA), not first.
            return new TokenColor(
                A: (byte)(value & 0xFF),
                R: (byte)((value >> 24) & 0xFF),
                G: (byte)((value >> 16) & 0xFF),
                B: (byte)((value >> 8) & 0xFF));
        }

        // Six digits always give full opacity.
        return new TokenColor(255, (byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF));
    }

    /// <summary>Returns a copy with this color's alpha multiplied by
    /// <paramref name="opacity"/>.</summary>
    public TokenColor WithOpacity(double opacity) => this with { A = (byte)Math.Round(A * opacity) };
}
