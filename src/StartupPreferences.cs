/*
 * Holds startup settings: launching with Windows defaults on, password and control off.
 */
namespace RemoteDesk.App;
public sealed record StartupPreferences(
    bool StartWithWindows = true,
    bool PasswordEnabled = false,
    bool AllowControl = false);
