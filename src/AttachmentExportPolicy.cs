/*
 * Validates attachment download URLs and cleans attachment names before they reach disk. Parse
 * accepts only a webmail URL for /api.php with no fragment whose query holds exactly six unique
 * parameters. These include action=attachment, download=1, an account containing '@', a folder, a
 * positive uid and a numeric or offline blob part. Parse returns them decoded, and SafeName
 * produces a Windows-safe file name of at most 180 characters.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CalviVia.Windows;

internal static class AttachmentExportPolicy
{
    /// <summary>
    /// 64 MiB, enforced on both the declared length and the bytes actually read.
    /// </summary>
    internal const long MaximumBytes = 64L * 1024 * 1024;

    internal static Dictionary<string, string>? Parse(string value, string host)
    {
        if (value.Length > 8192 || value.Any(char.IsControl) || !WebmailSecurityPolicy.IsWebmail(value, host)) return null;
        Uri uri = new(value);
        if (uri.AbsolutePath != "/api.php" || uri.Fragment != "") return null;
        Dictionary<string, string> query = new(StringComparer.Ordinal);
        try
        {
            // A duplicate key or a pair without '=' rejects the whole URL rather than keeping
            // either value.
            foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] item = pair.Split('=', 2);
                if (item.Length != 2 || !query.TryAdd(Uri.UnescapeDataString(item[0]),
                        Uri.UnescapeDataString(item[1].Replace('+', ' ')))) return null;
            }
        }
        catch (UriFormatException) { return null; }
        if (query.Count != 6 || query.GetValueOrDefault("action") != "attachment" ||
            query.GetValueOrDefault("download") != "1" || !query.TryGetValue("account", out string? account) ||
            account.Length > 320 || !account.Contains('@') || account.Any(char.IsControl) ||
            !query.TryGetValue("folder", out string? folder) || folder.Length is < 1 or > 1024 ||
            folder.Any(char.IsControl) || !query.TryGetValue("uid", out string? uidText) ||
            !long.TryParse(uidText, NumberStyles.None, CultureInfo.InvariantCulture, out long uid) || uid <= 0 ||
            !query.TryGetValue("part", out string? part) || part.Length is < 1 or > 256 ||
            !Regex.IsMatch(part, @"^(?:(?:0\.)?[1-9][0-9]*(?:\.[1-9][0-9]*)*|offline:blob:[a-fA-F0-9-]{36}:[0-9]+)$",
                RegexOptions.CultureInvariant)) return null;
        return query;
    }

    internal static string SafeName(string name)
    {
        char[] invalid = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];
        // Control, format and reserved path characters become underscores. Trailing dots and
        // spaces are removed because Windows drops them from file names.
        name = new string(name.Select(c => char.IsControl(c) ||
            CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format || invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        if (name.Length == 0) name = "bijlage";
        // Reserved device names get a leading underscore, for example 'con.txt' becomes
        // '_con.txt'.
        if (Regex.IsMatch(name,
                @"^(?:CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            name = "_" + name;
        if (name.Length > 180)
        {
            string extension = Path.GetExtension(name);
            if (extension.Length > 32) extension = "";
            // Truncation keeps a short extension. A 200-character name ending in '.pdf' becomes
            // 176 characters plus '.pdf'.
            name = name[..(180 - extension.Length)] + extension;
        }
        return name.TrimEnd('.', ' ');
    }
}
