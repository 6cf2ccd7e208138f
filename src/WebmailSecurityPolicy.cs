namespace CalviVia.Windows;

/// <summary>
/// The URL and file rules shared by downloads, attachment export, popups and external links.
/// </summary>
internal static class WebmailSecurityPolicy
{
    /// <summary>
    /// Types that the webmail serves for opening in their own program.
    /// </summary>
    private static readonly HashSet<string> OpenableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".txt", ".csv", ".rtf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
        ".odt", ".ods", ".odp", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".ics", ".eml"
    };

    /// <summary>
    /// An absolute https URL on the webmail host, port 443, without user info.
    /// </summary>
    internal static bool IsWebmail(string? value, string host)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
               && uri.Scheme == Uri.UriSchemeHttps
               && host.Length > 0
               && uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
               && uri.Port == 443
               && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// A file that the webmail page built itself: a blob: URL of the webmail origin, or a data:
    /// URL, and only while a webmail page is shown.
    /// </summary>
    internal static bool IsLocalExport(string? uri, string? source, string host)
    {
        if (uri is null || !IsWebmail(source, host)) return false;
        if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return true;
        return uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
               && IsWebmail(uri.Substring(5), host);
    }

    /// <summary>
    /// An attachment link of the webmail's api.php that asks to open the attachment; an explicit
    /// download (download=1) is saved instead.
    /// </summary>
    internal static bool IsAttachmentOpenUrl(string? value, string host)
    {
        if (!IsWebmail(value, host)) return false;
        var uri = new Uri(value!);
        var query = uri.Query.TrimStart('?').Split('&');
        return uri.AbsolutePath == "/api.php" && query.Contains("action=attachment")
               && !query.Contains("download=1");
    }

    internal static bool CanOpenAttachment(string? fileName)
    {
        return !string.IsNullOrWhiteSpace(fileName) && !fileName!.Any(char.IsControl)
               && OpenableExtensions.Contains(Path.GetExtension(fileName));
    }

    /// <summary>
    /// Links that may go to the default browser or mail program: http, https and mailto, without
    /// user info.
    /// </summary>
    internal static bool IsExternalLink(string? target)
    {
        return Uri.TryCreate(target, UriKind.Absolute, out var uri)
               && !target!.Any(char.IsControl)
               && (uri.Scheme == Uri.UriSchemeMailto
                   || (uri.Scheme is "http" or "https" && uri.Host.Length > 0 && string.IsNullOrEmpty(uri.UserInfo)));
    }
}
