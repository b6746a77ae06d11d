/*
 * Defines the viewer-side contract for a remote desktop session: connecting to a target device,
 * tracking connection state and host details, sending input, frame acks and control requests, plus
 * optional file transfer, clipboard, chat and multi-monitor features. Many members have default
 * bodies that delegate to a required member, do nothing, return empty data or return a failed
 * task. An implementation therefore must supply only the core state properties, three events,
 * connect, input, elevation, monitor, quality, clipboard-text and disconnect members.
 * ElevationFeedbackEventArgs is the payload of ElevationFeedbackReceived.
 */
using RemoteDesk.App.Sessions.Files;
using RemoteDesk.App.Sessions.Input;
using RemoteDesk.App.Sessions.Rendering;
using RemoteDesk.Protocol.Binary;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Security;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace RemoteDesk.App.Sessions;

/// <summary>
/// The viewer's connection state. Failed is the view models' name for Faulted.
/// </summary>
public enum ClientSessionState
{
    Idle,
    Connecting,
    WaitingApproval,
    WaitingChallenge,
    Authenticating,
    Connected,
    Rejected,
    Faulted,
    /// <summary>
    /// Failed shares Faulted's value (7), so the two compare equal and a switch cannot list them as
    /// separate cases; Disconnected continues from that value as 8 and Kicked as 9.
    /// </summary>
    Failed = Faulted,
    Disconnected,
    Kicked,
}

/// <summary>
/// Because it extends IAsyncDisposable, the owner releases a session through DisposeAsync.
/// </summary>
public interface IClientSessionOrchestrator : IAsyncDisposable
{
    ClientSessionState State { get; }
    string? SessionId { get; }
    string? TargetDeviceId { get; }
    string? RemoteHostDisplayName { get; }
    PrivilegeLevel RemotePrivilege { get; }
    HostExecutionMode RemoteHostMode { get; }
    ElevationState ElevationState { get; }
    VideoQualityPreset CurrentQualityPreset { get; }
    IReadOnlyList<MonitorDescriptor> RemoteMonitors { get; }
    int ActiveMonitorIndex { get; }
    int StreamEpoch { get; }
    bool IsViewOnly { get; set; }
    bool IsLoopbackSession { get; }
    long RoundTripLatencyMs { get; }
    ConnectErrorCode LastErrorCode { get; }
    string? LastErrorMessage { get; }
    SessionEndReason? EndReason { get; }

    /// <summary>
    /// The default members in this group describe one stream and one controller with no extra
    /// telemetry; an implementation overrides them when it tracks more.
    /// </summary>
    IReadOnlyList<int> ActiveMonitorStreams => Array.Empty<int>();
    int ConnectedControllerCount => 1;
    IReadOnlyList<string> ConnectedControllerNames => Array.Empty<string>();
    /// <summary>
    /// Falls back to RoundTripLatencyMs, and IsLatestRttEndToEnd defaults to false alongside this
    /// fallback.
    /// </summary>
    long LatestRttMs => RoundTripLatencyMs;
    bool IsLatestRttEndToEnd => false;
    long LatestBitrateKbps => 0L;
    bool RemotePrivacyScreenActive => false;
    bool RemoteLocalInputBlocked => false;
    IReadOnlyList<string> RemoteClipboardFileNames => Array.Empty<string>();
    long RemoteClipboardFilesTotalBytes => 0L;
    string? ConnectedSessionPassword => null;
    string LocalDisplayName => Environment.MachineName;
    string DefaultDownloadDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Downloads",
        "RemoteDesk");

    event EventHandler? StateChanged;
    event EventHandler<string>? RemoteClipboardReceived;
    /// <summary>
    /// These default accessors discard any handler, so subscribers receive nothing unless an
    /// implementation declares its own event of the same name.
    /// </summary>
    event EventHandler<FileTransferProgressSnapshot>? FileTransferProgressChanged { add { } remove { } }
    event EventHandler<FileBrowserListResponseMessage>? RemoteDirectoryListingReceived { add { } remove { } }
    event EventHandler<SessionChatMessage>? ChatMessageReceived { add { } remove { } }
    event EventHandler<HostSystemStateChangedMessage>? HostSystemStateChanged { add { } remove { } }
    event EventHandler<HostClipboardFilesAvailableMessage>? RemoteClipboardFilesAvailable { add { } remove { } }
    event EventHandler<ElevationFeedbackEventArgs>? ElevationFeedbackReceived;

    Task ConnectAsync(
        Uri serverUri,
        string localDeviceId,
        string localDisplayName,
        string targetDeviceId,
        string? password,
        bool allowLoopback,
        bool startViewOnly,
        Func<DecodedStagingFrame, CancellationToken, ValueTask> renderFrameCallback,
        CancellationToken ct = default);

    /// <summary>
    /// Reports the sequence number of the last frame the viewer rendered.
    /// </summary>
    ValueTask SendFrameAckAsync(uint lastRenderedFrameSeq);
    ValueTask SendMouseInputAsync(MouseInputPacket packet);
    /// <summary>
    /// The default ignores monitorIndex and sends the packet as untargeted mouse input.
    /// </summary>
    ValueTask SendTargetedMouseInputAsync(byte monitorIndex, MouseInputPacket packet) => SendMouseInputAsync(packet);
    ValueTask SendKeyboardInputAsync(KeyboardInputPacket packet);

    /// <summary>
    /// The default drops the password and issues a plain elevation request.
    /// </summary>
    Task ElevateWithPasswordAsync(string adminPassword, CancellationToken ct = default) => RequestElevationAsync(ct);
    Task RequestElevationAsync(CancellationToken ct = default);
    Task SelectMonitorAsync(int monitorIndex, CancellationToken ct = default);
    /// <summary>
    /// Only a list of exactly one index is acted on: [2] becomes SelectMonitorAsync(2), while an
    /// empty list or [0, 1] completes without changing anything.
    /// </summary>
    Task SelectMonitorStreamsAsync(IReadOnlyList<int> monitorIndices, CancellationToken ct = default)
        => monitorIndices is { Count: 1 } ? SelectMonitorAsync(monitorIndices[0], ct) : Task.CompletedTask;
    /// <summary>
    /// Without an override, registered sinks are never stored or called.
    /// </summary>
    void RegisterMonitorFrameSink(int monitorIndex, Func<DecodedStagingFrame, CancellationToken, ValueTask> sink) { }
    void UnregisterMonitorFrameSink(int monitorIndex) { }
    Task SetQualityPresetAsync(VideoQualityPreset preset, CancellationToken ct = default);
    Task SendCtrlShiftEscAsync(CancellationToken ct = default);
    /// <summary>
    /// Only the two kinds with dedicated methods are routed; any other action completes at once
    /// without sending anything.
    /// </summary>
    Task SendSpecialActionAsync(SpecialActionKind action, CancellationToken ct = default) => action switch
    {
        SpecialActionKind.CtrlShiftEsc => SendCtrlShiftEscAsync(ct),
        SpecialActionKind.ReleaseAllInputs => SendReleaseAllInputsAsync(ct),
        _ => Task.CompletedTask,
    };
    Task SendReleaseAllInputsAsync(CancellationToken ct = default);
    Task SendClipboardTextAsync(string text, CancellationToken ct = default);
    Task SendChatMessageAsync(string text, CancellationToken ct = default) => Task.CompletedTask;
    Task DisconnectAsync(string reason = "UserDisconnect");

    IReadOnlyList<FileTransferProgressSnapshot> GetFileTransfersSnapshot() => Array.Empty<FileTransferProgressSnapshot>();

    /// <summary>
    /// The default builds a response locally without contacting the host: it echoes the session id
    /// and path (empty when null), adds a fresh 32-digit hex id from Guid "N" format, no entries
    /// and a fixed message string.
    /// </summary>
    Task<FileBrowserListResponseMessage> RequestRemoteDirectoryListAsync(
        string? directoryPath = null,
        CancellationToken ct = default)
        => Task.FromResult(new FileBrowserListResponseMessage(SessionId ?? string.Empty, Guid.NewGuid().ToString("N"), directoryPath ?? string.Empty, null, Array.Empty<RemoteFileEntry>(), "Phiên truyền tệp chưa sẵn sàng."));

    /// <summary>
    /// These file transfer defaults return an already faulted task, so the
    /// InvalidOperationException surfaces when the caller awaits, not at the call itself.
    /// </summary>
    Task<string> UploadFilesToRemoteAsync(
        IReadOnlyList<string> localPaths,
        string? remoteTargetDirectoryPath = null,
        CancellationToken ct = default)
        => Task.FromException<string>(new InvalidOperationException("Phiên truyền tệp chưa kết nối."));

    Task<string> DownloadFilesFromRemoteAsync(
        IReadOnlyList<string> remoteFilePaths,
        string? localSaveDirectoryPath = null,
        CancellationToken ct = default)
        => Task.FromException<string>(new InvalidOperationException("Phiên truyền tệp chưa kết nối."));

    Task<string> PullRemoteClipboardFilesAsync(
        string? localSaveDirectoryPath = null,
        CancellationToken ct = default)
        => Task.FromException<string>(new InvalidOperationException("Phiên truyền tệp chưa kết nối."));

    /// <summary>
    /// Unlike the transfer defaults above, this one succeeds with an empty list.
    /// </summary>
    Task<IReadOnlyList<string>> PullRemoteClipboardFilesToLocalClipboardAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>
    /// Both overloads ignore autoPasteAfterStage and forward to UploadFilesToRemoteAsync, this one
    /// with no target directory, so by default they fail exactly as the upload does.
    /// </summary>
    Task<string> StageClipboardFilesToRemoteAsync(
        IReadOnlyList<string> localFileOrFolderPaths,
        bool autoPasteAfterStage,
        CancellationToken ct = default)
        => UploadFilesToRemoteAsync(localFileOrFolderPaths, null, ct);

    Task<string> StageClipboardFilesToRemoteAsync(
        IReadOnlyList<string> localFileOrFolderPaths,
        bool autoPasteAfterStage,
        string remoteTargetDirectoryPath,
        CancellationToken ct = default)
        => UploadFilesToRemoteAsync(localFileOrFolderPaths, remoteTargetDirectoryPath, ct);

    /// <summary>
    /// Both complete at once, so by default a wait never blocks, even for an unknown transfer id.
    /// </summary>
    Task WaitForFileTransferCompletionAsync(string transferId, CancellationToken ct = default) => Task.CompletedTask;
    Task CancelFileTransferAsync(string transferId, string? reason = null, CancellationToken ct = default) => Task.CompletedTask;
}

/// <summary>
/// Reports whether an elevation attempt succeeded, with the resulting elevation state, current
/// privilege and an optional message.
/// </summary>
public sealed record ElevationFeedbackEventArgs(
    bool Success,
    ElevationState State,
    PrivilegeLevel CurrentPrivilege,
    string? Message);
