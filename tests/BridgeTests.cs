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
        var (form, core) = Setup.OpenWindow("piet@tokens.nl");
        using (form)
        {
            var token = new string('a', 40);
            StringAssert.Contains("device-token-saved", Setup.Play(core,
                "{\"type\":\"save-device-token\",\"username\":\"Piet@Tokens.nl\",\"token\":\"" + token + "\",\"primary\":true}"));
            Setup.Play(core, "{\"type\":\"save-device-token\",\"username\":\"kees@tokens.nl\",\"token\":\"" + new string('b', 40) + "\",\"primary\":false}");
            StringAssert.Contains("{\"username\":\"piet@tokens.nl\",\"token\":\"" + token + "\",\"primary\":true},{\"username\":\"kees@tokens.nl\"",
                Setup.Play(core, "{\"type\":\"request-login\"}"));
            Setup.Play(core, "{\"type\":\"clear-login\",\"username\":\"piet@tokens.nl\"}");
            Assert.AreEqual(new[] { "kees@tokens.nl" }, WindowsCredentialStore.LoadDeviceTokens().Select(t => t.Username));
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
            Setup.Play(core, "{\"type\":\"offline-store\",\"id\":\"6f1c1a52-2a55-4c1e-9d7e-2b8e0f8f0c11\",\"operation\":\"commit\",\"data\":{\"changes\":[{\"key\":\"note\",\"expected\":0,\"value\":\"hallo\"}]}}");
            Thread.Sleep(500);
            Setup.Play(core, "{\"type\":\"offline-store\",\"id\":\"6f1c1a52-2a55-4c1e-9d7e-2b8e0f8f0c12\",\"operation\":\"read\",\"data\":{\"key\":\"note\"}}");
            Thread.Sleep(500);
            StringAssert.Contains("\"id\":\"6f1c1a52-2a55-4c1e-9d7e-2b8e0f8f0c12\",\"ok\":true,\"value\":{\"Key\":\"note\",\"Version\":1,\"Value\":\"hallo\"}", Setup.Output.ToString());
        }
    }
}
