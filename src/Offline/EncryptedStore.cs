/*
 * Keeps string key/value records in a SQLite file, each encrypted with AES-GCM under a 32-byte
 * key, with rows found by an HMAC-SHA256 hex id of the key so plaintext keys are not stored. The
 * constructor opens the database, creates the tables and checks or writes a single key_check row,
 * so a wrong key fails before any use. Read and Commit share one lock, and Commit applies a batch
 * with optimistic version checks inside one transaction. Disposal closes the connection and zeroes
 * the stored key copy.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using System.Data.Common; using System.Security.Cryptography; using System.Text;
using System.Text.Json; using Microsoft.Data.Sqlite;
namespace CalviVia.Windows.Offline;
internal sealed class EncryptedStore : IDisposable {
 internal sealed record Item(string Key, long Version, string Value);
 internal sealed record Change(string Key, long Expected, string? Value);
 readonly SqliteConnection db; readonly byte[] secret; readonly object gate=new();
 internal EncryptedStore(string path,byte[] key){ if(key.Length!=32) throw new ArgumentException("Invalid key");
  // ToArray copies the key, so zeroing it on failure or disposal leaves the caller's array
  // untouched.
  secret=key.ToArray(); Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); db=new(new SqliteConnectionStringBuilder{DataSource=path,Pooling=false}.ToString()); try{ db.Open();
  using var c=db.CreateCommand(); c.CommandText="PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA secure_delete=ON; PRAGMA busy_timeout=10000; CREATE TABLE IF NOT EXISTS records (id TEXT PRIMARY KEY, version INTEGER NOT NULL, payload BLOB NOT NULL);"; c.ExecuteNonQuery();
    using var t=db.BeginTransaction(); using var keyCheck=db.CreateCommand(); keyCheck.Transaction=t; keyCheck.CommandText="CREATE TABLE IF NOT EXISTS key_check (slot INTEGER PRIMARY KEY CHECK(slot=1), id TEXT NOT NULL, payload BLOB NOT NULL)"; keyCheck.ExecuteNonQuery();
    // An existing row must decrypt under this key; otherwise Open throws, and the catch below
    // disposes the connection, zeroes the key and rethrows.
    keyCheck.CommandText="SELECT id,payload FROM key_check WHERE slot=1"; using(var r=keyCheck.ExecuteReader()) if(r.Read()) Open(r.GetString(0),(byte[])r[1]);
    // INSERT OR IGNORE leaves an existing check row as is and writes one only on first use.
    keyCheck.CommandText="INSERT OR IGNORE INTO key_check(slot,id,payload) VALUES(1,$id,$payload)"; var id=Id("key-check-v1"); keyCheck.Parameters.AddWithValue("$id",id); keyCheck.Parameters.AddWithValue("$payload",Seal(id,"key-check-v1","PrileNix encrypted store v1")); keyCheck.ExecuteNonQuery();
    t.Commit();
  } catch { db.Dispose(); CryptographicOperations.ZeroMemory(secret); throw; } }
 string Id(string key)=>Convert.ToHexString(new HMACSHA256(secret).ComputeHash(Encoding.UTF8.GetBytes(key)));
 /// <summary>
 /// Layout is a 12-byte nonce, a 16-byte tag, then the ciphertext; a 10-byte plaintext gives 38
 /// bytes. The id is associated data, so a payload moved to another row fails to decrypt.
 /// </summary>
 byte[] Seal(string id,string key,string value){ var ad=Encoding.UTF8.GetBytes(id); var plain=JsonSerializer.SerializeToUtf8Bytes(new[]{key,value}); var data=new byte[28+plain.Length]; RandomNumberGenerator.Fill(data.AsSpan(0,12)); using var aes=new AesGcm(secret,16); aes.Encrypt(data.AsSpan(0,12),plain,data.AsSpan(28),data.AsSpan(12,16),ad); CryptographicOperations.ZeroMemory(plain); return data; }
 (string Key,string Value) Open(string id,byte[] data){ if(data.Length<28) throw new CryptographicException("Beschadigde lokale opslag."); var plain=new byte[data.Length-28]; try{ var ad=Encoding.UTF8.GetBytes(id); using var aes=new AesGcm(secret,16); aes.Decrypt(data.AsSpan(0,12),data.AsSpan(28),data.AsSpan(12,16),plain,ad); var v=JsonSerializer.Deserialize<string[]>(plain); if(v is not{Length:2}||Id(v[0])!=id) throw new CryptographicException("Ongeldige lokale identiteit."); return (v[0],v[1]); } finally{ CryptographicOperations.ZeroMemory(plain); } }
 internal Item? Read(string key){lock(gate){using var c=db.CreateCommand();var id=Id(key);c.CommandText="SELECT version,payload FROM records WHERE id=$id";c.Parameters.AddWithValue("$id",id);using var r=c.ExecuteReader();if(!r.Read())return null;var p=Open(id,(byte[])r[1]);return new Item(p.Key,r.GetInt64(0),p.Value);}}
 internal bool Commit(IReadOnlyList<Change> changes){
  // A batch holds at most 256 changes with distinct keys.
  if(changes.Count>256||changes.Select(c=>c.Key).Distinct().Count()!=changes.Count)throw new ArgumentException("Ongeldige lokale transactie.");
  // Keys are 1 to 4096 characters long, and values may be null or up to 8,388,608 characters long.
  foreach(var c in changes){var k=c.Key.Length;if(k<1||k>4096||c.Expected<0||(c.Value?.Length??0)>8_388_608)throw new ArgumentException("Lokale opslaglimiet overschreden.");}
  lock(gate){using var t=db.BeginTransaction();
   // A missing row reads as version 0, so Expected 0 requires the key to be absent. Any mismatch
   // rolls back the whole batch and returns false.
   foreach(var c in changes){using var check=db.CreateCommand();check.Transaction=t;check.CommandText="SELECT version FROM records WHERE id=$id";check.Parameters.AddWithValue("$id",Id(c.Key));if(Convert.ToInt64(check.ExecuteScalar()??0L)!=c.Expected){t.Rollback();return false;}}
   // Each write sets version to Expected+1, so Expected 3 stores 4. A null value is sealed as the
   // string "null" and the row is kept.
   foreach(var c in changes){using var up=db.CreateCommand();up.Transaction=t;var id=Id(c.Key);up.Parameters.AddWithValue("$id",id);up.CommandText="INSERT INTO records(id,version,payload) VALUES($id,$v,$p) ON CONFLICT(id) DO UPDATE SET version=$v,payload=$p";up.Parameters.AddWithValue("$v",c.Expected+1);up.Parameters.AddWithValue("$p",Seal(id,c.Key,c.Value??"null"));up.ExecuteNonQuery();}
   t.Commit();return true;}}
 /// <summary>
 /// Takes no lock itself; Dispose wraps it in the lock.
 /// </summary>
 internal void DisposeCore(){db.Dispose();CryptographicOperations.ZeroMemory(secret);}
 public void Dispose(){lock(gate)DisposeCore();}
}
