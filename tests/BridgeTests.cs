/*
 * Tests that open a WebmailForm through Setup.OpenWindow, feed it page lines with Setup.Play and
 * check the text the program writes back. JSON lines carry a "type" field, and other lines start
 * with a verb such as request, download or navigate followed by a URL. Offline-store replies are
 * matched by id through Setup.WaitFor instead of Play's return value. Each test disposes its form
 * through a using block, so the next test starts from a new window.
 */
using System.Text.RegularExpressions;

namespace CalviVia.Windows.Tests;

public sealed class BridgeTests
{
    [Test]
    public void ClientInfoReplyCarriesTheVersion()
    {
        var (form, core) = Setup.OpenWindow();
        using (form)
            StringAssert.Contains("\"type\":\"client-info\",\"version\":\"" + ClientUpdater.CurrentVersion.ToString(3),
                Setup.Play(core, "{\"type\":\"request-client-info\"}"));
    }

    [Test]
    public void DeviceTokensAreSavedListedAndCleared()
    {
        // The address sets the host that WindowsCredentialStore is bound to while the tokens are
        // saved and listed.
        var (form, core) = Setup.OpenWindow("piet@tokens.nl");
        using (form)
        {
            var token = new string('a', 40);
            // The username is sent in mixed case, and the listing at the next check expects it
            // lowercased.
            StringAssert.Contains("device-token-saved", Setup.Play(core,
                "{\"type\":\"save-device-token\",\"username\":\"Piet@Tokens.nl\",\"token\":\"" + token + "\",\"primary\":true}"));
            // A second token, not primary, for another address under the same host.
            Setup.Play(core, "{\"type\":\"save-device-token\",\"username\":\"kees@tokens.nl\",\"token\":\"" + new string('b', 40) + "\",\"primary\":false}");
            // The reply to request-login is expected to list the primary entry, with its token,
            // followed directly by the second entry.
            StringAssert.Contains("{\"username\":\"piet@tokens.nl\",\"token\":\"" + token + "\",\"primary\":true},{\"username\":\"kees@tokens.nl\"",
                Setup.Play(core, "{\"type\":\"request-login\"}"));
            // clear-login with a username removes only that entry, which the next line checks
            // against the store itself rather than through a reply.
            Setup.Play(core, "{\"type\":\"clear-login\",\"username\":\"piet@tokens.nl\"}");
            Assert.AreEqual(new[] { "kees@tokens.nl" }, WindowsCredentialStore.LoadDeviceTokens().Select(t => t.Username));
            // clear-login without a username removes what is left, so a later request-login
            // reports found as false.
            Setup.Play(core, "{\"type\":\"clear-login\"}");
            StringAssert.Contains("\"type\":\"stored-login\",\"found\":false", Setup.Play(core, "{\"type\":\"request-login\"}"));
        }
    }

    [Test]
    public void OfflineStoreCommitThenReadReturnsWhatWasWritten()
    {
        var (form, core) = Setup.OpenWindow("els@offline.nl");
        using (form)
        {
            // A commit whose change expects version 0 for a key that does not exist yet, answered
            // with value true.
            Setup.Play(core, "{\"type\":\"offline-store\",\"id\":\"6f1c1a52-2a55-4c1e-9d7e-2b8e0f8f0c11\",\"operation\":\"commit\",\"data\":{\"changes\":[{\"key\":\"note\",\"expected\":0,\"value\":\"hallo\"}]}}");
            // The reply comes back under the request's id and may be written after Play returns,
            // so WaitFor polls the whole output for up to about five seconds.
            Setup.WaitFor("\"id\":\"6f1c1a52-2a55-4c1e-9d7e-2b8e0f8f0c11\",\"ok\":true,\"value\":true");
            Setup.Play(core, "{\"type\":\"offline-store\",\"id\":\"6f1c1a52-2a55-4c1e-9d7e-2b8e0f8f0c12\",\"operation\":\"read\",\"data\":{\"key\":\"note\"}}");
            // The committed value is read back at Version 1, one above the expected 0 that the
            // commit gave.
            Setup.WaitFor("\"id\":\"6f1c1a52-2a55-4c1e-9d7e-2b8e0f8f0c12\",\"ok\":true,\"value\":{\"Key\":\"note\",\"Version\":1,\"Value\":\"hallo\"}");
        }
    }

    [Test]
    public void StoredAttachmentIsServedFromApiPhpAndItsDownloadOpensFromAFreshFolder()
    {
        var (form, core) = Setup.OpenWindow("ria@offline.nl");
        using (form)
        {
            // Seeds the offline store directly: no network, an access record naming the primary
            // address, an INBOX epoch of e1, and two binary entries keyed by percent-encoded
            // account, kind, folder, uid and part, both at epoch e1 and sized 5 with the single
            // chunk c1.
            Assert.IsTrue(Offline.OfflineProfile.Store("mail.offline.nl", "ria@offline.nl").Commit([
                new("network", 0, "{\"connected\":false}"),
                new("access", 0, "{\"denied\":false,\"primary\":\"ria@offline.nl\",\"accounts\":[]}"),
                new("folder-epochs:ria@offline.nl", 0, "{\"INBOX\":\"e1\"}"),
                new("binary:ria%40offline.nl:inline:INBOX:5:2", 0, "{\"epoch\":\"e1\",\"ref\":{\"size\":5,\"chunks\":[\"c1\"]},\"headers\":[[\"Content-Type\",\"text/plain\"],[\"Set-Cookie\",\"x=1\"]]}"),
                new("binary:ria%40offline.nl:attachment:INBOX:5:2", 0, "{\"epoch\":\"e1\",\"ref\":{\"size\":5,\"chunks\":[\"c1\"]},\"headers\":[[\"Content-Disposition\",\"attachment; filename*=UTF-8''rapport%20Q1.pdf\"]]}"),
                new("c1", 0, "\"aGFsbG8=\"")]));
            // Requests the inline part of uid 5, part 2, which the test expects to be answered
            // from the seeded store.
            var reply = Setup.Play(core, "request https://mail.offline.nl/api.php?action=inline&account=ria%40offline.nl&folder=INBOX&uid=5&part=2");
            StringAssert.Contains(" 200 OK ", reply);
            StringAssert.Contains("content-type: text/plain", reply);
            // The stored Set-Cookie header must not appear in the served reply, while Content-Type
            // does, in lowercase.
            StringAssert.DoesNotContain("Set-Cookie", reply);
            StringAssert.EndsWith("length=5" + Environment.NewLine, reply);

            // Without an account in the URL, the primary account's attachment is served.
            reply = Setup.Play(core, "download https://mail.offline.nl/api.php?action=attachment&folder=INBOX&uid=5&part=2");
            // Takes everything after the arrow on the completion line as the saved file path.
            var saved = Regex.Match(reply, "download completed \\S+ -> (.+)").Groups[1].Value.Trim();
            // Two levels up from the file must be Temp/XelaMail/Attachments, so the file lies in
            // its own subfolder one level below it.
            Assert.AreEqual(Path.Combine(Path.GetTempPath(), "XelaMail", "Attachments"), Path.GetDirectoryName(Path.GetDirectoryName(saved)));
            // The name comes from the filename* parameter, with %20 turned into a space.
            Assert.AreEqual("rapport Q1.pdf", Path.GetFileName(saved));
            Assert.AreEqual("hallo", File.ReadAllText(saved));
        }
    }

    [Test]
    public void ForeignDownloadsAndLinksAreRefused()
    {
        var (form, core) = Setup.OpenWindow();
        using (form)
        {
            // A download from a host other than the webmail host is cancelled, and so is a
            // navigation to a file: URL.
            StringAssert.Contains("download-cancelled", Setup.Play(core, "download https://evil.nl/virus.exe"));
            StringAssert.Contains("navigation-cancelled", Setup.Play(core, "navigate file:///etc/passwd"));
        }
    }
}
