/*
 * Looks up cached attachment bytes in the encrypted store for an offline api.php request. While
 * the cached network state is connected, Read returns null and lets the request go to the network,
 * unless the part is a queued offline upload or the uid is local. Otherwise Authorize picks the
 * account, and the bytes come either from a queued send's attachment or from a stored binary
 * record whose folder epoch must still match. ReadChunks joins the chunks, and a missing record
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CalviVia.Windows.Offline;
internal static class OfflineBinaryReader
{
    internal static (byte[] Body,string Headers)? Read(EncryptedStore store,Dictionary<string,string> query,bool preferCache=false)
    {
        // Without a cached network record nothing is served offline.
        EncryptedStore.Item networkItem=store.Read("network");if(networkItem==null)return null;
        using var network=JsonDocument.Parse(networkItem.Value);
        // Parts prefixed "offline:" belong to mail still waiting in the queue.
        bool pendingSend=query.GetValueOrDefault("part","").StartsWith("offline:",System.StringComparison.Ordinal);
        // Uids at or above 8000000000000 count as local and are read from the cache even while
        // connected.
        bool localUid=long.TryParse(query.GetValueOrDefault("uid",""),out long binaryUid)&&binaryUid>=8000000000000L;
        if(!preferCache&&network.RootElement.GetProperty("connected").GetBoolean()&&!pendingSend&&!localUid)return null;
        string account=Authorize(store,query);
        if(pendingSend){using var queue=JsonDocument.Parse((store.Read("queue")??throw new IOException()).Value);
            // Only queue operations for the authorized account are searched; the first attachment
            // with a matching part and an offline_ref is returned as a download, named "bijlage"
            // when it has no name.
            foreach(JsonElement op in queue.RootElement.EnumerateArray().Where(x=>x.GetProperty("account").GetString()==account))
                if(op.GetProperty("body").TryGetProperty("_attachments",out JsonElement attachments))
                    foreach(JsonElement item in attachments.EnumerateArray())
                        if(item.GetProperty("part").GetString()==query["part"]&&item.TryGetProperty("offline_ref",out JsonElement reference))return(ReadChunks(store,reference),"Content-Type: application/octet-stream\r\nContent-Disposition: attachment; filename*=UTF-8''"+Uri.EscapeDataString(item.GetProperty("name").GetString()??"bijlage")+"\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n");
            // A queued part that is not found throws IOException.
            throw new IOException();}
        string wanted="binary:"+string.Join(":",new[]{account,query.GetValueOrDefault("action",""),query.GetValueOrDefault("folder",""),query.GetValueOrDefault("uid",""),query.GetValueOrDefault("part","")}.Select(Uri.EscapeDataString))+(query.GetValueOrDefault("action","")=="attachment"&&query.ContainsKey("download")?":download":"");
        using var content=JsonDocument.Parse((store.Read(wanted)??throw new IOException()).Value);
        var root=content.RootElement;using var epochs=JsonDocument.Parse((store.Read("folder-epochs:"+account)??throw new IOException()).Value);
        // A record stored under an epoch other than the folder's current one is refused, as is a
        // folder with no epoch.
        if(!epochs.RootElement.TryGetProperty(query.GetValueOrDefault("folder",""),out JsonElement epoch)||epoch.GetString()!=root.GetProperty("epoch").GetString())throw new UnauthorizedAccessException();
        byte[] bytes=ReadChunks(store,root.GetProperty("ref"));
        // Stored headers are name and value pairs; only those BinaryHeaders lets through are
        // returned.
        string headers=ShellResourceHeaders.BinaryHeaders(root.GetProperty("headers").EnumerateArray().Select(header=>(header[0].GetString(),header[1].GetString())));
        return(bytes,headers);
    }
    internal static string Authorize(EncryptedStore store,Dictionary<string,string> query)
    {
        // Without an access record, or when it is marked denied, every request is refused.
        EncryptedStore.Item access=store.Read("access");if(access==null)throw new UnauthorizedAccessException();
        using var document=JsonDocument.Parse(access.Value);var root=document.RootElement;
        if(root.GetProperty("denied").GetBoolean())throw new UnauthorizedAccessException();
        // The query's account, lowercased, defaults to the primary one; it must equal the primary
        // or appear in the accounts list.
        string account=query.GetValueOrDefault("account",root.GetProperty("primary").GetString()).ToLowerInvariant();
        if(account!=root.GetProperty("primary").GetString()&&!root.GetProperty("accounts").EnumerateArray().Any(x=>x.GetString()==account))throw new UnauthorizedAccessException();
        return account;
    }
    private static byte[] ReadChunks(EncryptedStore store,JsonElement reference)
    {
        // The size must lie between 0 and MaximumBytes (64 MiB).
        long expected=reference.GetProperty("size").GetInt64();if(expected<0||expected>AttachmentExportPolicy.MaximumBytes)throw new IOException();
        // Each chunk key points to a store item holding a JSON string of base64 data; a missing
        // chunk throws.
        using var output=new MemoryStream();foreach(JsonElement key in reference.GetProperty("chunks").EnumerateArray()){
            byte[] part=Convert.FromBase64String(JsonSerializer.Deserialize<string>((store.Read(key.GetString())??throw new IOException()).Value));
            // The running total is checked before each write, so chunks never go past the declared
            // size, and the final length must match it exactly.
            if(output.Length+part.Length>expected)throw new IOException();output.Write(part);} if(output.Length!=expected)throw new IOException();return output.ToArray();
    }
}
