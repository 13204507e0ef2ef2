using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace GaldeBex;

/// <summary>
/// Loads the report template assets and renders the report shell with tokens.
/// </summary>
/// <remarks>
/// The page shell and the static assets (stylesheet, logo, fonts) are read from the assembly's
/// embedded resources, or from an override directory when one is supplied.
/// </remarks>
public class HtmlTemplateProvider
{
    /// <summary>
    /// Paths use forward slashes relative to the template root. Embedded lookups prefix them with
    /// "Templates/", and directory lookups convert the slashes to the platform separator.
    /// </summary>
    private static readonly string[] StaticAssets =
    {
        "report.css",
        "logo.png",
        "fonts/plex-sans-var.woff2",
        "fonts/plex-mono-400.woff2",
        "fonts/plex-mono-500.woff2"
    };

    /// <summary>
    /// Only upper-case letters and underscores form a token, so "{{Title}}" or "{{ROW2}}" never
    /// match and stay in the output.
    /// </summary>
    private static readonly Regex TokenPattern = new Regex(@"\{\{([A-Z_]+)\}\}", RegexOptions.Compiled);

    private readonly string? _templateDirectory;

    /// <summary>Creates a provider that reads assets from the assembly's embedded template resources.</summary>
    public HtmlTemplateProvider()
    {
    }

    /// <summary>Creates a provider that reads assets from a directory instead of the embedded resources.</summary>
    public HtmlTemplateProvider(string templateDirectory)
    {
        _templateDirectory = templateDirectory;
    }

    /// <summary>The override directory, or null when using embedded resources.</summary>
    public string? TemplateDirectory => _templateDirectory;

    /// <summary>Loads the raw full-page shell document.</summary>
    public string LoadPageShell()
    {
        using (Stream stream = OpenAsset("page-shell.html"))
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Enumerates the static assets (stylesheet, logo, fonts) as relative-path / stream pairs
    /// suitable for extraction or embedding. Streams are opened lazily by the caller.
    /// </summary>
    public IEnumerable<(string RelativePath, Func<Stream> Open)> EnumerateStaticAssets()
    {
        foreach (string name in StaticAssets)
        {
            // In directory mode a missing file is skipped. In embedded mode every asset is listed,
            // and a missing resource only throws once its Open delegate is called.
            if (_templateDirectory != null && !File.Exists(Path.Combine(_templateDirectory, name.Replace('/', Path.DirectorySeparatorChar))))
            {
                continue;
            }

            yield return (name.Replace('/', Path.DirectorySeparatorChar), () => OpenAsset(name));
        }
    }

    private Stream OpenAsset(string name)
    {
        if (_templateDirectory != null)
        {
            return File.OpenRead(Path.Combine(_templateDirectory, name.Replace('/', Path.DirectorySeparatorChar)));
        }

        Stream? stream = typeof(HtmlTemplateProvider).Assembly.GetManifestResourceStream("Templates/" + name);
        if (stream == null)
        {
            throw new FileNotFoundException("Embedded report template asset not found: " + name);
        }

        return stream;
    }

    /// <summary>Replaces <c>{{TOKEN}}</c> placeholders with the supplied values; unknown tokens are left untouched.</summary>
    public static string ReplaceTokens(string template, IReadOnlyDictionary<string, string> tokens)
    {
        // A token mapped to null becomes empty. For example, "{{A}}-{{B}}" with A = "x" and no
        // entry for B gives "x-{{B}}".
        return TokenPattern.Replace(
            template,
            match => tokens.TryGetValue(match.Groups[1].Value, out string? value) ? value ?? string.Empty : match.Value);
    }

    /// <summary>HTML-encodes text, normalizing null to an empty string.</summary>
    public static string Encode(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // "&" must be replaced first, or the ampersands of the entities added below would be
        // escaped a second time.
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }

    /// <summary>
    /// Encodes a string for safe embedding inside a CSS <c>'content:'</c> string literal. Every
    /// character that is not a letter, digit, or space is emitted as a <c>\</c> + hexadecimal
    /// escape with a terminating space, which is valid both in HTML input and inside a CSS string
    /// (angle brackets, quotes, and backslashes can never reach the output verbatim).
    /// </summary>
    public static string EncodeCssString(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        StringBuilder encoded = new StringBuilder(text.Length);
        // Enumerating runes keeps a surrogate pair together, so a character above U+FFFF becomes a
        // single escape such as "\1F600 ".
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (Rune.IsLetterOrDigit(rune) || rune.Value == ' ')
            {
                encoded.Append(rune.ToString());
                continue;
            }

            // The trailing space ends the CSS escape, so a following hex digit is not absorbed:
            // "-1" becomes "\2D 1", not "\2D1".
            encoded.Append('\\').Append(rune.Value.ToString("X", System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
        }

        return encoded.ToString();
    }
}
