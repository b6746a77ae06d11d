/*
 * Immutable value-equal record holding three strings: server, number and secret.
 */
namespace RemoteDesk.App;

public sealed record DeviceIdentity(string Server, string Number, string Secret);
