namespace CalviVia.Windows;

/// <summary>
/// The remembered account address and the mail host derived from it.
/// </summary>
internal static class MailServerAddress
{
    private static readonly string AddressPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalviVia", "server-address.txt");

    /// <summary>
    /// Returns the saved address, or null when none is saved or it no longer yields a host.
    /// </summary>
    internal static string? Load()
    {
        try
        {
            var address = File.Exists(AddressPath) ? File.ReadAllText(AddressPath).Trim() : "";
            HostFor(address);
            return address;
        }
        catch
        {
            return null;
        }
    }

    internal static void Save(string address)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AddressPath)!);
        File.WriteAllText(AddressPath, address.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// "mail." plus the domain of the address, as the bridge computes it: "Naam@Domein.nl" gives
    /// "mail.domein.nl".
    /// </summary>
    internal static string HostFor(string address)
    {
        var parts = address.Trim().ToLowerInvariant().Split('@');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[0].Any(char.IsWhiteSpace)
            || !parts[1].Contains('.') || Uri.CheckHostName("mail." + parts[1]) != UriHostNameType.Dns)
            throw new ArgumentException("Voer een geldig e-mailadres in, bijvoorbeeld naam@domein.nl.");
        return new Uri("https://mail." + parts[1] + "/").Host;
    }
}
