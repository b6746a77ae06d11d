using RemoteDesk.App.Sessions.Clipboard;
using RemoteDesk.App.Sessions.Configuration;
using RemoteDesk.App.SystemServices.Installation;
using RemoteDesk.App.SystemServices.Ipc;
using RemoteDesk.App.ViewModels;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Identity;
using RemoteDesk.Protocol.Security;

namespace RemoteDesk.Tests;

public sealed class ViewModelsTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test: xUnit makes a new instance for each test, and Dispose removes the
    /// folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("rd-vm-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The "sub" folder does not exist yet, so the store must create it.
    /// </summary>
    private string ConfigPath => Path.Combine(_dir, "sub", "client-config.json");

    [Fact]
    public void ConfigStore_RoundTripsThroughTheFile_AndKeepsSecretsOutOfIt()
    {
        var store = new ClientConfigStore(ConfigPath);
        // A freshly made device id is already in normalised form.
        Assert.True(DeviceIdentityHelper.TryNormalizeDeviceId(store.DeviceId, out var id) && id == store.DeviceId);
        store.SetServerUrl("relay.local:8080");
        store.SetUnattendedPassword("unattended-pw");
        store.SetUnattendedAutoElevateAdmin(false);
        store.SetPreferences(VideoQualityPreset.HighSpeed, autoClipboardSync: false);
        store.RecordRecentSession("123456789", "PC-A");
        store.SetSavedTargetPassword("123456789", "target-pw");

        // A second instance sees only what the first wrote to the file.
        var reloaded = new ClientConfigStore(ConfigPath);
        Assert.Equal(store.DeviceId, reloaded.DeviceId);
        Assert.Equal(store.GetDeviceSecret(), reloaded.GetDeviceSecret());
        Assert.Equal(store.ComputeRegistrationToken(), reloaded.ComputeRegistrationToken());
        // The URL is stored in its normalised WebSocket form.
        Assert.Equal("ws://relay.local:8080/ws", reloaded.ServerUrl);
        // A verifier derived from the device id and the password is kept in place of the password.
        Assert.Equal(AuthCrypto.ComputePasswordVerifier(store.DeviceId, "unattended-pw"), reloaded.GetUnattendedPasswordVerifierBytes());
        Assert.False(reloaded.UnattendedAutoElevateAdmin);
        Assert.Equal(VideoQualityPreset.HighSpeed, reloaded.PreferredQuality);
        Assert.False(reloaded.AutoClipboardSync);
        Assert.True(reloaded.TryGetSavedTargetPassword("123456789", out var saved));
        Assert.Equal("target-pw", saved);

        // Neither the device secret, the verifier nor a saved password is in the file as typed.
        var text = File.ReadAllText(ConfigPath);
        Assert.DoesNotContain(store.GetDeviceSecret(), text);
        Assert.DoesNotContain(store.GetUnattendedPasswordVerifierHex(), text);
        Assert.DoesNotContain("target-pw", text);

        // A change made by another instance (the elevated dialog) shows after Reload.
        reloaded.SetUnattendedPassword(null);
        // The first instance still holds the old verifier until Reload.
        store.Reload();
        Assert.False(store.HasUnattendedPassword);
        Assert.Null(store.GetUnattendedPasswordVerifierBytes());
    }

    [Fact]
    public void ConfigStore_UnreadableFile_GivesNewIdentity_AndBadUrlIsRefused()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, "{ not json");
        var store = new ClientConfigStore(ConfigPath);
        // A new 9-digit id is made and written back, so a second instance reads the same id.
        Assert.Matches("^[0-9]{9}$", store.DeviceId);
        Assert.Equal(store.DeviceId, new ClientConfigStore(ConfigPath).DeviceId);
        Assert.ThrowsAny<ArgumentException>(() => store.SetServerUrl("ftp://x"));
    }

    /// <summary>
    /// Non-digits are dropped and digits are grouped in threes as typed. Input stops at 9 digits,
    /// so the tenth digit of "1234567890" is lost.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("12", "12")]
    [InlineData("1234", "123 4")]
    [InlineData("123 456 7", "123 456 7")]
    [InlineData("12a3-45", "123 45")]
    [InlineData("1234567890", "123 456 789")]
    public void FormatPartialDeviceIdInput_GroupsDigitsAsTyped(string raw, string expected)
    {
        Assert.Equal(expected, MainWindowViewModel.FormatPartialDeviceIdInput(raw));
    }

    [Fact]
    public void RecentSessions_PinAliasRemoveAndOrder_ThroughTheRowCommands()
    {
        var store = new ClientConfigStore(ConfigPath);
        store.RecordRecentSession("111111111", "A");
        store.RecordRecentSession("222222222", "B");
        store.RecordRecentSession("333333333", "C");
        // Recording an id again moves it to the front, and a null title keeps the earlier "A".
        store.RecordRecentSession("111111111", null);

        List<RecentSessionItemViewModel> Rows() => store.RecentSessions
            .Select(e => new RecentSessionItemViewModel(e, DateTimeOffset.UtcNow, false, _ => { }, _ => { },
                store.TogglePinRecentSession, store.SetRecentSessionAlias, store.RemoveRecentSession))
            .ToList();

        Assert.Equal(["111111111", "333333333", "222222222"], Rows().Select(r => r.NormalizedId));
        Assert.Equal("A", Rows()[0].EffectiveTitle);

        // Pinning puts 222222222 first whatever its recency.
        Rows().Single(r => r.NormalizedId == "222222222").TogglePinCommand.Execute(null);
        var row = Rows().Single(r => r.NormalizedId == "333333333");
        // Leading and trailing spaces are trimmed from the alias.
        row.AliasDraft = "  Office ";
        row.SaveAliasCommand.Execute(null);
        Rows().Single(r => r.NormalizedId == "111111111").RemoveCommand.Execute(null);

        var rows = Rows();
        Assert.Equal(["222222222", "333333333"], rows.Select(r => r.NormalizedId));
        Assert.True(rows[0].IsPinned);
        Assert.Equal("Office", rows[1].EffectiveTitle);

        // An empty alias clears it, as the fresh store below shows on disk. Toggling the pin again
        // unpins it.
        rows[1].AliasDraft = "";
        rows[1].SaveAliasCommand.Execute(null);
        rows[0].TogglePinCommand.Execute(null);
        Assert.Null(new ClientConfigStore(ConfigPath).RecentSessions.Single(e => e.TargetDeviceId == "333333333").CustomAlias);
        Assert.All(store.RecentSessions, e => Assert.False(e.IsPinned));
    }

    [Fact]
    public void NormalizeExistingPaths_KeepsExistingOnesOnce_InOrder()
    {
        var file = Path.Combine(_dir, "a.txt");
        File.WriteAllText(file, "x");
        // Entries are trimmed, and blank and missing paths are dropped. A trailing separator is
        // removed, and a repeated path is kept once at its first position.
        var result = SafeClipboardSynchronizer.NormalizeExistingFileOrDirectoryPaths(
            [" " + file + " ", "", Path.Combine(_dir, "missing.txt"), _dir + Path.DirectorySeparatorChar, file]);
        Assert.Equal([file, _dir], result);
    }

    [Fact]
    public async Task ServiceConfig_Uninstall_GoesOn_WhenTheServiceConnectAttemptThrows()
    {
        var uninstalled = false;
        var installer = PortableHostTests.Stub<IServiceInstaller>.Create((name, _) =>
        {
            // Records whether the uninstall step ran.
            uninstalled |= name == nameof(IServiceInstaller.StopAndUninstallAsync);
            return null;
        });
        // An unresponsive service: the pipe connects, the subscribe fails and throws.
        var client = PortableHostTests.Stub<IServiceControlClient>.Create((name, _) =>
            name == nameof(IServiceControlClient.TryConnectAndSubscribeAsync) ? Task.FromException<bool>(new IOException("no answer")) : null);
        var vm = new ServiceConfigViewModel(new ClientConfigStore(ConfigPath), installer, client, () => { });

        // The failed connect must neither stop the uninstall nor leave the view model in an error
        // state.
        await vm.UninstallServiceCommand.ExecuteAsync(null);

        Assert.True(uninstalled);
        Assert.False(vm.IsError);
    }
}
