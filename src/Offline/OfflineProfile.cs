/*
 * Store hashes the lowercased host and account into a directory id, asks ProfileMigration for the
 * directory, loads or creates the key file there and opens mail.db with it. Opened stores are
 * cached by id, so later calls for the same pair share one instance. ProfileMigration either
 * returns the preview directory or moves a preview directory into the live location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalviVia.Windows.Offline;

// Each host and account pair gets its own encrypted store; its key is protected with DPAPI for the current user.
internal static class OfflineProfile
{
    internal static bool Enabled=>true;
    /// <summary>
    /// Cache of opened stores by hash id; every access happens under the lock.
    /// </summary>
    private static readonly Dictionary<string,EncryptedStore> stores=new();
    internal static EncryptedStore Store(string host,string account)
    {
        if(string.IsNullOrEmpty(host)||string.IsNullOrEmpty(account))throw new System.InvalidOperationException("Kies eerst een account.");
        // Lowercasing makes host and account case-insensitive, and the newline separator keeps
        // pairs such as ("ab","c") and ("a","bc") apart.
        string identity=host.ToLowerInvariant()+"\n"+account.ToLowerInvariant();string id=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        lock(stores){
            if(stores.TryGetValue(id,out EncryptedStore opened))return opened;
            // Live and preview caches use separate directories.
            string root=ProfileMigration.Prepare(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"PrileNix"),id,ClientMode.OfflinePreview);
            Directory.CreateDirectory(root);string keyPath=Path.Combine(root,"key.dpapi");
            // The entropy ties the protected key to this host and account, so a key file from
            // another profile directory does not unprotect here.
            byte[] entropy=SHA256.HashData(Encoding.UTF8.GetBytes(@"PrileNix/offline/v1/"+identity));byte[] key;
            // An existing key file is unprotected for the current Windows user. Without one, an
            // existing mail.db causes an exception instead of a fresh key; otherwise a new 32-byte
            // key is written with CreateNew and write-through, so an existing file is never
            // overwritten.
            if(File.Exists(keyPath))key=ProtectedData.Unprotect(File.ReadAllBytes(keyPath),entropy,DataProtectionScope.CurrentUser);
            else{if(File.Exists(Path.Combine(root,"mail.db")))throw new System.InvalidOperationException("De sleutel van de lokale opslag ontbreekt. De bestaande gegevens blijven bewaard.");key=RandomNumberGenerator.GetBytes(32);byte[] protectedKey=ProtectedData.Protect(key,entropy,DataProtectionScope.CurrentUser);
                using FileStream create=new(keyPath,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough);create.Write(protectedKey);create.Flush(true);}
            // The plain key buffer is zeroed after the store is constructed, also when
            // construction throws, and a failed store is not cached.
            try{var store=new EncryptedStore(Path.Combine(root,"mail.db"),key);stores.Add(id,store);return store;}
            finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);}
        }
    }
}
internal static class ProfileMigration
{
    internal static string Prepare(string root,string id,bool preview)
    {
        string previewDirectory=Path.Combine(root,"OfflinePreview",id);
        // The preview path is returned without being created; the caller creates it.
        if(preview)return previewDirectory;
        // A live store without data of its own takes over the data of an earlier preview.
        string directory=Path.Combine(root,"Offline",id);
        // Directory.Move needs the target's parent to exist.
        Directory.CreateDirectory(Path.GetDirectoryName(directory));
        // After one move the live directory exists, so later calls never move again.
        if(!Directory.Exists(directory)&&Directory.Exists(previewDirectory))Directory.Move(previewDirectory,directory);
        return directory;
    }
}
