using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace CalviVia.Windows
{
    /// <summary>
    /// One saved user name with its password.
    /// </summary>
    internal sealed record StoredLogin(
        string Username,
        string Password);

    /// <summary>
    /// Records compare by value; IsPrimary marks the user's primary token.
    /// </summary>
    internal sealed record StoredDeviceToken(
        string Username,
        string Token,
        bool IsPrimary);
}
