/*
 * Builds the header strings for responses LocalShell sends to the WebView: a content type for
 * packaged files by extension, and a restricted header set for cached attachment bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalviVia.Windows.Offline;

internal static class ShellResourceHeaders
{
    /// <summary>
    /// Matching ignores case, so "/App.JS" gets text/javascript; unknown or missing extensions fall
    /// back to application/octet-stream.
    /// </summary>
    internal static string ContentType(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html"=>"text/html; charset=utf-8",
            ".js" or ".mjs"=>"text/javascript; charset=utf-8",
            ".css"=>"text/css; charset=utf-8",
            ".svg"=>"image/svg+xml",
            ".png"=>"image/png",
            ".woff"=>"font/woff",
            ".woff2"=>"font/woff2",
            ".ttf"=>"font/ttf",
            ".wasm"=>"application/wasm",
            ".json"=>"application/json",
            _=>"application/octet-stream"
        };

    internal static string BinaryHeaders(IEnumerable<(string Name, string Value)> savedHeaders)
    {
        // Every attachment response starts with no-store, nosniff and a policy that blocks all
        // loads and sandboxes the content.
        string headers="Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; sandbox\r\n";
        foreach((string name,string value) in savedHeaders)
        {
            // Names are lowercased, so a saved "Content-Type" with "image/png" is emitted as
            // "content-type: image/png"; any other header, such as Set-Cookie, is dropped.
            string normalized=name.ToLowerInvariant();
            // Only the stored type and disposition are passed on, never with line breaks; the sandbox policy always applies.
            if((normalized=="content-type"||normalized=="content-disposition")&&!value.Contains('\r')&&!value.Contains('\n'))headers+=normalized+": "+value+"\r\n";
        }
        return headers;
    }
}
