/*
 * Tests for the static address and URL checks in MailServerAddress and WebmailSecurityPolicy, run
 * without opening a window.
 */
namespace CalviVia.Windows.Tests;

public sealed class PolicyTests
{
    [Test]
    public void HostIsMailDotTheAddressDomain()
    {
        // The input is trimmed and lowercased, and the host is "mail." followed by the domain
        // part.
        Assert.AreEqual("mail.domein.nl", MailServerAddress.HostFor(" Naam@Domein.NL "));
        // Rejected in order: no @, an empty local part, a domain without a dot, two @ signs, and a
        // space in the domain.
        foreach (var invalid in new[] { "naam", "@domein.nl", "naam@domein", "a@b@domein.nl", "naam@dom ein.nl" })
            Assert.Throws<ArgumentException>(() => MailServerAddress.HostFor(invalid), invalid);
    }

    [Test]
    public void SavedAddressIsRemembered()
    {
        // Saved in mixed case, the address is loaded back lowercased.
        MailServerAddress.Save("Jan@Voorbeeld.nl");
        Assert.AreEqual("jan@voorbeeld.nl", MailServerAddress.Load());
    }

    [Test]
    public void WebmailUrlsAreOnlyHttpsOnTheHost()
    {
        // Only HTTPS on the exact host counts as webmail; plain HTTP, an explicit port, user info
        // before the host or another host each fail.
        Assert.IsTrue(WebmailSecurityPolicy.IsWebmail("https://mail.a.nl/api.php", "mail.a.nl"));
        Assert.IsFalse(WebmailSecurityPolicy.IsWebmail("http://mail.a.nl/", "mail.a.nl"));
        Assert.IsFalse(WebmailSecurityPolicy.IsWebmail("https://mail.a.nl:8443/", "mail.a.nl"));
        Assert.IsFalse(WebmailSecurityPolicy.IsWebmail("https://x@mail.a.nl/", "mail.a.nl"));
        Assert.IsFalse(WebmailSecurityPolicy.IsWebmail("https://mail.b.nl/", "mail.a.nl"));
    }

    [Test]
    public void LocalExportsComeFromTheWebmailPage()
    {
        // A blob URL counts only when its inner origin is the webmail host; a data URL from a
        // foreign page is refused.
        Assert.IsTrue(WebmailSecurityPolicy.IsLocalExport("blob:https://mail.a.nl/1f2e", "https://mail.a.nl/", "mail.a.nl"));
        Assert.IsFalse(WebmailSecurityPolicy.IsLocalExport("blob:https://evil.nl/1f2e", "https://mail.a.nl/", "mail.a.nl"));
        Assert.IsFalse(WebmailSecurityPolicy.IsLocalExport("data:text/plain,x", "https://evil.nl/", "mail.a.nl"));
    }

    [Test]
    public void AttachmentsOpenOnlyWhenAskedAndOfAllowedType()
    {
        // An attachment URL opens only without download=1, and the file's extension must be on an
        // allowed list, matched regardless of case; a name without an extension is refused.
        Assert.IsTrue(WebmailSecurityPolicy.IsAttachmentOpenUrl("https://mail.a.nl/api.php?action=attachment&uid=5", "mail.a.nl"));
        Assert.IsFalse(WebmailSecurityPolicy.IsAttachmentOpenUrl("https://mail.a.nl/api.php?action=attachment&download=1", "mail.a.nl"));
        Assert.IsTrue(WebmailSecurityPolicy.CanOpenAttachment("Offerte.PDF"));
        Assert.IsFalse(WebmailSecurityPolicy.CanOpenAttachment("setup.exe"));
        Assert.IsFalse(WebmailSecurityPolicy.CanOpenAttachment("noextension"));
    }

    [Test]
    public void ExternalLinksAreWebOrMailOnly()
    {
        // Only https and mailto links go out, and https links with user info before the host are
        // refused.
        Assert.IsTrue(WebmailSecurityPolicy.IsExternalLink("https://example.nl/pagina"));
        Assert.IsTrue(WebmailSecurityPolicy.IsExternalLink("mailto:jan@example.nl"));
        Assert.IsFalse(WebmailSecurityPolicy.IsExternalLink("file:///etc/passwd"));
        Assert.IsFalse(WebmailSecurityPolicy.IsExternalLink("javascript:alert(1)"));
        Assert.IsFalse(WebmailSecurityPolicy.IsExternalLink("https://user@example.nl/"));
    }
}
