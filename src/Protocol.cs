/*
 * Defines immutable records for password answers, access settings, device hello fields and access
 * decisions; each record compares by value.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteDesk.App;

public sealed record PasswordAnswer(string Password, bool RequestApproval = false);

public sealed record AccessPolicy(bool PasswordEnabled, PasswordRecord? Password, bool AllowControl);
/// <summary>
/// Defaulted parameters let construction omit optional features; omitted flags read false and
/// quality reads Clear.
/// </summary>
public sealed record DeviceHello(int Version, string Token, string? Password, bool Control,
    bool QualityProfiles = false, PictureQuality Quality = PictureQuality.Clear,
    bool PasswordPrompt = false, bool Collaboration = false, bool Privacy = false,
    bool DesktopTools = false);
public sealed record AccessDecision(bool Allowed, bool Control, bool QualityProfiles = false,
    bool PasswordRequired = false, bool Collaboration = false, bool Privacy = false,
    bool DesktopTools = false, bool UnicodeInput = false);
