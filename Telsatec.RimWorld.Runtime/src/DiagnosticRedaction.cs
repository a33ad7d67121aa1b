using System.Text.RegularExpressions;

namespace Telsatec.RimWorld.Runtime;

/// <summary>
/// Masks what a diagnostic text file may reveal about the user: the configured secrets (server
/// passwords, player name), the values of known fields and user paths.
/// </summary>
public static partial class DiagnosticRedaction
{
    const string Mask = "[REDACTED]";

    [GeneratedRegex(@"(""\w*(?:password|token|secret|username|playername)""\s*:\s*)""(?:[^""\\]|\\.)*""", RegexOptions.IgnoreCase)]
    private static partial Regex JsonField();

    [GeneratedRegex(@"(<(\w*(?:password|token|secret|username|playername))(?:\s[^>]*)?(?<!/)>)[^<]*(</\2>)", RegexOptions.IgnoreCase)]
    private static partial Regex XmlField();

    [GeneratedRegex(@"\b(\w*(?:password|token|secret|username|playername)\s*[:=]\s*)\S+", RegexOptions.IgnoreCase)]
    private static partial Regex TextField();

    /// <summary>The folder name after C:\Users\, /home/ or /Users/, also with JSON-escaped backslashes.</summary>
    [GeneratedRegex(@"((?:\b[a-z]:[\\/]+users|/home|/users)[\\/]+)[^\\/:*?""<>|\r\n]+", RegexOptions.IgnoreCase)]
    private static partial Regex UserFolder();

    /// <summary>
    /// Secrets are replaced longest first, so one that contains another is masked whole. The
    /// extension (.json/.jsonl, .xml, otherwise .txt/.log) decides how known fields are found; the
    /// profile root becomes [Profil] with either slash.
    /// </summary>
    public static string Redact(string text, string extension, string profileRoot, IReadOnlyList<string> secrets)
    {
        foreach (var secret in secrets.Where(value => !string.IsNullOrEmpty(value)).OrderByDescending(value => value.Length)) text = text.Replace(secret, Mask, StringComparison.Ordinal);
        text = extension.ToLowerInvariant() switch
        {
            ".json" or ".jsonl" => JsonField().Replace(text, "$1\"" + Mask + "\""),
            ".xml" => XmlField().Replace(text, "${1}" + Mask + "$3"),
            _ => TextField().Replace(text, "${1}" + Mask),
        };
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(profileRoot));
        foreach (var form in new[] { root, root.Replace('\\', '/'), root.Replace("\\", "\\\\") }.Distinct()) text = text.Replace(form, "[Profil]", StringComparison.OrdinalIgnoreCase);
        return UserFolder().Replace(text, "${1}" + Mask);
    }
}
