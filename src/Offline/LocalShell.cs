/*
 * Serves a packaged offline interface inside a WebView2 control and lets its pages use an
 * encrypted local store. Every request passes through Resource. Requests to the configured https
 * host are answered from zipped embedded assets or, for attachment actions, from
 * OfflineBinaryReader; anything left unanswered continues to the network. Pages post offline-store
 * messages, which Message runs against the current host and account's store off the UI thread,
 * replying with a result tagged by the request id. Host and account are read through delegates on
 * each use, so an account switch takes effect at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace CalviVia.Windows.Offline;

internal sealed class LocalShell
{
    /// <summary>
    /// Assets are unzipped once, on first use, and kept in memory keyed by "/" plus the entry path;
    /// directory entries are skipped.
    /// </summary>
    private static readonly Lazy<Dictionary<string,byte[]>> assets=new(ReadAssets);
    private readonly CoreWebView2 core;private readonly Func<string> host,account;
    internal LocalShell(CoreWebView2 core,Func<string> host,Func<string> account)
    {
        this.core=core;this.host=host;this.account=account;
        // The "*" filter over all contexts and source kinds makes every request from the control
        // raise Resource, which then decides what to answer.
        core.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All,CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested+=Resource;core.WebMessageReceived+=Message;
    }
    /// <summary>
    /// A URL counts only if it is absolute, uses https on port 443, has no user info and its host
    /// equals the host delegate's current value.
    /// </summary>
    private bool Trusted(string value){System.Uri uri;return System.Uri.TryCreate(value,System.UriKind.Absolute,out uri)&&uri.Scheme=="https"&&uri.Host==host()&&uri.Port==443&&uri.UserInfo=="";}
    /// <summary>
    /// A missing embedded package throws IOException, and two entries with the same path would make
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string,byte[]> ReadAssets(){using(Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream("PrileNix.Offline.Shell.zip")??throw new IOException("Lokale interface ontbreekt."))using(ZipArchive package=new(source))return package.Entries.Where(entry=>!entry.FullName.EndsWith('/')).ToDictionary(entry=>"/"+entry.FullName,entry=>{using Stream item=entry.Open();using MemoryStream copy=new();item.CopyTo(copy);return copy.ToArray();});}
    private async void Resource(object sender,CoreWebView2WebResourceRequestedEventArgs args)
    {
        // Requests to other origins get no response here, so WebView2 sends them on to the
        // network.
        if(!Trusted(args.Request.Uri))return;
        System.Uri uri=new(args.Request.Uri);
        string path=uri.AbsolutePath;
        if(path=="/api.php"&&args.Request.Method=="GET")
        {
            // Repeated keys keep their first value, a pair without '=' gets an empty value, and
            // '+' becomes a space before unescaping; for example "?action=raw&action=inline&uid=5"
            // gives action "raw" and uid "5".
            var query=uri.Query.TrimStart('?').Split('&',System.StringSplitOptions.RemoveEmptyEntries).Select(p=>p.Split('=',2)).GroupBy(p=>System.Uri.UnescapeDataString(p[0])).ToDictionary(g=>g.Key,g=>System.Uri.UnescapeDataString(g.First().Length>1?g.First()[1].Replace("+"," "):""));
            // Only these three actions are read offline; other api.php requests fall through to
            // the asset lookup below. The deferral holds the request open across the await, and
            // WebView2 reads args.Response only once the deferral is disposed.
            if(query.GetValueOrDefault("action","")=="attachment"||query.GetValueOrDefault("action","")=="inline"||query.GetValueOrDefault("action","")=="raw")
                using(args.GetDeferral())
                {
                    try
                    {
                        // Opening the store throws when no host or account is chosen, which ends
                        // in the 503 below.
                        EncryptedStore store=OfflineProfile.Store(host(),account());
                        (byte[] Body,string Headers)? binary=await Task.Run(()=>OfflineBinaryReader.Read(store,query,false));
                        // A null result, such as while the cached network state is connected, sets
                        // no response, so the request goes online.
                        if(binary.HasValue)args.Response=core.Environment.CreateWebResourceResponse(new MemoryStream(binary.Value.Body,false),200,"OK",binary.Value.Headers);
                        return;
                    }
                    catch
                    {
                        // Any failure, including a missing cache entry, a mismatched folder epoch
                        // or a refused account, becomes an empty 503 that is not cached.
                        args.Response=core.Environment.CreateWebResourceResponse(new MemoryStream(),503,"Offline attachment unavailable","Cache-Control: no-store\r\n");
                        return;
                    }
                }
        }
        // Entry pages requested under their .php names are served from the packaged .html files.
        if(path=="/"||path=="/index.php")path="/index.html";
        if(path=="/message.php")path="/message.html";
        if(path=="/attachment.php")path="/attachment.html";
        // Paths not in the package are left unanswered and reach the network.
        if(!assets.Value.TryGetValue(path,out byte[] bytes))return;
        string type=ShellResourceHeaders.ContentType(path);
        // Packaged pages may load scripts, frames and connections only from their own origin and
        // cannot be framed by other pages.
        args.Response=core.Environment.CreateWebResourceResponse(new MemoryStream(bytes,false),200,"OK","Content-Type: "+type+"\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob: https:; font-src 'self'; connect-src 'self'; frame-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'self'\r\n");
    }
    private async void Message(object sender,CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Only the packaged local pages may perform storage.
        if(!Trusted(args.Source)||!Trusted(core.Source)||new System.Uri(args.Source).AbsolutePath is not ("/" or "/index.php" or "/message.php" or "/attachment.php"))return;
        // Messages longer than 12,582,912 characters (12 × 1,048,576) are dropped without a reply.
        if(args.WebMessageAsJson.Length>12_582_912)return;
        // The profile is captured before any await so the reply checks can detect an account
        // switch; id stays null until validated, and while it is null no error reply is sent.
        string id=null,profile=account();
        try
        {
            using JsonDocument doc=JsonDocument.Parse(args.WebMessageAsJson,new JsonDocumentOptions{MaxDepth=32});
            // Messages of another type, or with a missing property, end without a reply.
            var root=doc.RootElement;if(root.GetProperty("type").GetString()!="offline-store")return;
            // A message that names any top-level property twice is ignored.
            if(root.EnumerateObject().GroupBy(p=>p.Name).Any(g=>g.Count()>1))return;
            id=root.GetProperty("id").GetString();if(!System.Guid.TryParse(id,out _))return;
            // The payload is kept as raw text and parsed again inside the worker, so the worker
            // uses no element of doc.
            string operation=root.GetProperty("operation").GetString()??"";string data=root.GetProperty("data").GetRawText();
            EncryptedStore store=OfflineProfile.Store(host(),profile);
            object result=await Task.Run<object>(()=>{using JsonDocument opened=JsonDocument.Parse(data);JsonElement value=opened.RootElement;
                if(operation=="read")return store.Read(value.GetProperty("key").GetString());
                // read-many accepts at most 2048 keys of 1 to 4096 characters each; anything else
                // throws and becomes an error reply. Results come back in key order.
                if(operation=="read-many"){string[] keys=value.GetProperty("keys").EnumerateArray().Select(k=>k.GetString()).ToArray();if(keys.Length>2048||keys.Any(k=>k.Length<1||k.Length>4096))throw new System.ArgumentException();return keys.Select(store.Read).ToArray();}
                // Each change carries a key, the expected value as a 64-bit integer, and a string
                // value; a JSON null value is passed on as a null string.
                if(operation=="commit")return store.Commit(value.GetProperty("changes").EnumerateArray().Select(c=>new EncryptedStore.Change(c.GetProperty("key").GetString(),c.GetProperty("expected").GetInt64(),c.GetProperty("value").ValueKind==JsonValueKind.Null?null:c.GetProperty("value").GetString())).ToArray());
                throw new System.InvalidOperationException("Onbekende lokale bewerking.");});
            // A user switch or a later local navigation starts a different context; stale results are not posted into it.
            if(core.Source==args.Source&&profile==account())core.PostWebMessageAsJson(JsonSerializer.Serialize(new{type="offline-store-result",id,ok=true,value=result}));
        }
        catch(System.Exception ex)
        {
            // Decryption failures get their own message and every other exception the general
            // storage message; the reply is sent only if the id was validated, the page is still
            // on the trusted host and the account has not changed.
            if(id!=null&&Trusted(core.Source)&&profile==account())core.PostWebMessageAsJson(JsonSerializer.Serialize(new{type="offline-store-result",id,ok=false,error=ex is System.Security.Cryptography.CryptographicException?"Lokale gegevens kunnen niet worden ontsleuteld. Ze zijn niet verwijderd.":"Lokale opslag mislukt. Controleer de vrije schijfruimte; je wijziging is niet bevestigd."}));
        }
    }
}
