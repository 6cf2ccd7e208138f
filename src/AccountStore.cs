/*
 * Keeps device tokens per mail host, plus a legacy login table, in a local SQLite file, with each
 * token encrypted through Windows DPAPI for the current user. Every public operation goes through
 * Run, which takes a process-wide lock, opens a fresh connection, creates both tables if absent,
 * binds $host from the static host field and runs the work in one transaction. UseHost must come
 * before saving or clearing tokens, while reads without it span all hosts.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace CalviVia.Windows
{
    internal sealed record StoredLogin(
        string Username,
        string Password);

    internal sealed record StoredDeviceToken(
        string Username,
        string Token,
        bool IsPrimary);

    /// <summary>
    /// Device tokens per mail host, and the legacy saved login, in a SQLite file under
    /// LocalApplicationData. Tokens and passwords are stored protected for the current Windows
    /// user.
    /// </summary>
    internal static class WindowsCredentialStore
    {
        private static readonly string DatabasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalviVia", "credentials.db");
        /// <summary>
        /// Unprotect must use the same entropy as Protect, so changing this makes every saved token
        /// fail to decrypt.
        /// </summary>
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("CalviVia/device-token/v1");
        /// <summary>
        /// Serializes all database work from threads in this process.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Null until UseHost; until then every host's tokens count.
        /// </summary>
        private static string? host;

        /// <summary>
        /// Lowercasing makes host matching case-insensitive, so "Mail.Host" and "mail.host" share
        /// the same rows.
        /// </summary>
        internal static void UseHost(string mailHost) => host = mailHost.ToLowerInvariant();

        /// <summary>
        /// Returns null when no row is primary; with no host set, the oldest primary across all
        /// hosts wins.
        /// </summary>
        internal static StoredDeviceToken? LoadDeviceToken() =>
            LoadDeviceTokens().FirstOrDefault(item => item.IsPrimary);

        /// <summary>
        /// The primary token comes first, then the others in the order they were saved.
        /// </summary>
        internal static IReadOnlyList<StoredDeviceToken> LoadDeviceTokens()
        {
            List<StoredDeviceToken> tokens = [];
            Run(command =>
            {
                // When host is unset, Run binds $host to DBNull, so the IS NULL branch matches
                // every row.
                command.CommandText = "SELECT username, token, is_primary FROM device_tokens WHERE ($host IS NULL OR host = $host) ORDER BY is_primary DESC, saved";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    tokens.Add(new StoredDeviceToken(reader.GetString(0), Unprotect((byte[])reader[1]), reader.GetInt64(2) == 1));
            });
            return tokens;
        }

        /// <summary>
        /// A new primary token takes the primary mark from the one before it.
        /// </summary>
        internal static void SaveDeviceToken(string username, string token, bool primary) => Run(command =>
        {
            // Clearing the host's primary mark first, in the same transaction, keeps at most one
            // primary per host. INSERT OR REPLACE on (host, username) overwrites a user's earlier
            // token, so saving a user again as non-primary also drops their primary mark.
            command.CommandText = (primary ? "UPDATE device_tokens SET is_primary = 0 WHERE host = $host; " : "")
                + "INSERT OR REPLACE INTO device_tokens(host, username, token, is_primary, saved) VALUES($host, $username, $token, $primary, $saved)";
            command.Parameters.AddWithValue("$username", username);
            command.Parameters.AddWithValue("$token", ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
            command.Parameters.AddWithValue("$primary", primary ? 1 : 0);
            // Ticks give the save order that LoadDeviceTokens sorts the non-primary tokens by.
            command.Parameters.AddWithValue("$saved", DateTime.UtcNow.Ticks);
            command.ExecuteNonQuery();
        }, requireHost: true);

        internal static void ClearDeviceToken(string username) => Run(command =>
        {
            // Removing the primary user's row leaves the host with no primary until another
            // primary save.
            command.CommandText = "DELETE FROM device_tokens WHERE host = $host AND username = $username";
            command.Parameters.AddWithValue("$username", username);
            command.ExecuteNonQuery();
        }, requireHost: true);

        /// <summary>
        /// Forgets every token of the current host and any legacy login.
        /// </summary>
        internal static void Clear() => Run(command =>
        {
            command.CommandText = "DELETE FROM device_tokens WHERE host = $host; DELETE FROM legacy_logins";
            command.ExecuteNonQuery();
        }, requireHost: true);

        /// <summary>
        /// Needs no host, so it also works before UseHost.
        /// </summary>
        internal static void ClearLegacyLogin() => Run(command =>
        {
            command.CommandText = "DELETE FROM legacy_logins";
            command.ExecuteNonQuery();
        });

        /// <summary>
        /// 32 to 512 URL-safe characters, as the webmail server issues them.
        /// </summary>
        internal static bool IsValidDeviceToken(string? token) =>
            token is { Length: >= 32 and <= 512 }
            && token.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-' or '_' or '.' or '~');

        /// <summary>
        /// Throws a CryptographicException if the blob was protected under another Windows user or
        /// other entropy.
        /// </summary>
        private static string Unprotect(byte[] data) =>
            System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));

        private static void Run(Action<SqliteCommand> work, bool requireHost = false)
        {
            // Checked before the lock, so nothing is opened without a host.
            if (requireHost && host is null) throw new InvalidOperationException("Kies eerst een account.");
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
                // With pooling off, disposing the connection closes the file after each call.
                using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString());
                connection.Open();
                using var command = connection.CreateCommand();
                // Creating the schema on every call means a new machine needs no setup step.
                command.CommandText = "CREATE TABLE IF NOT EXISTS device_tokens (host TEXT NOT NULL, username TEXT NOT NULL, token BLOB NOT NULL, is_primary INTEGER NOT NULL, saved INTEGER NOT NULL, PRIMARY KEY(host, username)); "
                    + "CREATE TABLE IF NOT EXISTS legacy_logins (username TEXT PRIMARY KEY, password BLOB NOT NULL)";
                command.ExecuteNonQuery();
                // Parameters stay bound while the work sets its own SQL.
                command.CommandText = "";
                command.Parameters.AddWithValue("$host", (object?)host ?? DBNull.Value);
                using var transaction = connection.BeginTransaction();
                command.Transaction = transaction;
                work(command);
                // If the work throws, Commit is skipped and disposing the transaction rolls back,
                // so multi-statement commands apply all or nothing.
                transaction.Commit();
            }
        }
    }
}
