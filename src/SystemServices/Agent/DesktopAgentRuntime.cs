using System.Buffers;
using System.IO.Pipes;
using RemoteDesk.App.Native.Capture;
using RemoteDesk.App.Native.Input;
using RemoteDesk.App.Native.Interop;
using RemoteDesk.App.Sessions;
using RemoteDesk.App.UI;
using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.SystemServices.Agent;

/// <summary>
/// The desktop agent, started by the service in the user's Windows session with
/// <c>--desktop-agent --pipe &lt;name&gt; --mode User|System</c>. It connects to the agent pipe and
/// does the desktop work the SYSTEM service cannot: the session's capture, input and clipboard (one
/// <see cref="HostDesktopSession"/>, as the portable host), the prompts and session bar, the chat
/// window, Ctrl+Alt+Del, the privacy screen and the local input block.
/// </summary>
internal sealed class DesktopAgentRuntime : IDisposable
{
    private const string AdminRequiredMessage = "Cần nâng quyền Admin để dùng tính năng này.";
    private const string PrivacyScreenUnavailableMessage = "Không thể che màn hình trên máy này.";
    private const string InputBlockUnavailableMessage = "Không thể khóa chuột và bàn phím trên máy này.";

    /// <summary>The service creates the pipe before it starts the agent, so it is there at once.</summary>
    private const int PipeConnectTimeoutMs = 10_000;

    /// <summary>The user's desktop in winsta0; the others (Winlogon, Screen-saver) are secure.</summary>
    private const string UserDesktopName = "Default";

    /// <summary>The input desktop the calling thread was moved to by <see cref="FollowInputDesktop"/>, and its handle.</summary>
    [ThreadStatic]
    private static string? _threadDesktopName;
    [ThreadStatic]
    private static IntPtr _threadDesktop;

    private readonly string _agentPipeName;
    private readonly DesktopAgentExecutionMode _mode;
    private readonly Func<IScreenCapturer> _capturerFactory;
    private readonly IInputInjector _inputInjector;
    private readonly IHostOverlayPresenter _overlayPresenter;
    /// <summary>Null without a desktop (tests): no clipboard, chat window, privacy screen or input block.</summary>
    private readonly DesktopAgentUiThread? _uiThread;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>Cancelled by ShutdownAgent or when the pipe closes; also withdraws open prompts.</summary>
    private readonly CancellationTokenSource _shutdownCts = new();

    private NamedPipeClientStream? _pipe;
    /// <summary>The StartSession envelope of the session this agent serves; null before it.</summary>
    private volatile AgentControlEnvelope? _session;
    /// <summary>The fields below are used on the pipe's read loop only.</summary>
    private HostDesktopSession? _desktop;
    private bool _privacyScreenActive;
    private bool _localInputBlocked;

    public DesktopAgentRuntime(string agentPipeName, DesktopAgentExecutionMode mode, Func<IHostOverlayPresenter> overlayPresenterFactory)
    {
        _agentPipeName = agentPipeName;
        _mode = mode;
        _capturerFactory = () => new GdiBitBltScreenCapturer();
        _inputInjector = new SendInputInjector();
        _uiThread = new DesktopAgentUiThread(overlayPresenterFactory, OnLocalChatSubmitted);
        _overlayPresenter = _uiThread.OverlayPresenter;
    }

    /// <summary>An agent without the desktop's UI thread, on the given capture, input and overlay.</summary>
    internal DesktopAgentRuntime(
        string agentPipeName,
        DesktopAgentExecutionMode mode,
        Func<IScreenCapturer> capturerFactory,
        IInputInjector inputInjector,
        IHostOverlayPresenter overlayPresenter)
    {
        _agentPipeName = agentPipeName;
        _mode = mode;
        _capturerFactory = capturerFactory;
        _inputInjector = inputInjector;
        _overlayPresenter = overlayPresenter;
    }

    /// <summary>
    /// Serves the service until it sends ShutdownAgent or closes the pipe, then returns 0; 1 when
    /// the pipe cannot be reached.
    /// </summary>
    public async Task<int> ExecuteAsync()
    {
        var pipe = new NamedPipeClientStream(".", _agentPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(PipeConnectTimeoutMs, _shutdownCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            return 1;
        }

        _pipe = pipe;
        try
        {
            while (!_shutdownCts.IsCancellationRequested)
            {
                using var frame = await AgentPipeFraming.ReadFrameAsync(pipe, _shutdownCts.Token).ConfigureAwait(false);
                if (frame is null)
                {
                    break;
                }

                // Binary packets are the controllers' frame acks, mouse and keyboard.
                if (frame.Value.Channel == AgentPipeChannel.BinaryPacket)
                {
                    _desktop?.HandleBinaryPacket(frame.Value.Span);
                    continue;
                }

                var control = AgentPipeFraming.DeserializeControl(frame.Value.Span);
                if (control is not null)
                {
                    await HandleControlAsync(control).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException)
        {
            // The service has gone, or the pipe carried something unreadable.
        }
        finally
        {
            await _shutdownCts.CancelAsync().ConfigureAwait(false);
            if (_desktop is not null)
            {
                await _desktop.DisposeAsync().ConfigureAwait(false);
            }

            _overlayPresenter.HideSessionBar();
            await pipe.DisposeAsync().ConfigureAwait(false);
        }

        return 0;
    }

    private async Task HandleControlAsync(AgentControlEnvelope control)
    {
        switch (control.Kind)
        {
            case AgentControlKind.StartSession:
                await StartSessionAsync(control).ConfigureAwait(false);
                break;

            case AgentControlKind.ShutdownAgent:
                await _shutdownCts.CancelAsync().ConfigureAwait(false);
                break;

            case AgentControlKind.SelectMonitor:
                _desktop?.SelectMonitor(control.MonitorIndex);
                break;

            case AgentControlKind.SetMonitorStreams:
                _desktop?.SetMonitorStreams(control.MonitorIndices);
                break;

            case AgentControlKind.SetQualityPreset:
                _desktop?.SetQualityPreset(control.QualityPreset);
                break;

            case AgentControlKind.SetClipboardText:
                if (_desktop is not null && control.ClipboardText is not null)
                {
                    await _desktop.ApplyRemoteClipboardTextAsync(control.ClipboardText).ConfigureAwait(false);
                }

                break;

            case AgentControlKind.DeliverIncomingChat:
                if (!string.IsNullOrWhiteSpace(control.ChatText))
                {
                    _uiThread?.ShowIncomingChat(
                        control.ChatSenderName ?? "Đối tác",
                        control.ChatText,
                        DateTimeOffset.FromUnixTimeMilliseconds(control.ChatSentUnixMs));
                }

                break;

            case AgentControlKind.SpecialAction:
                await HandleSpecialActionAsync(control.SpecialAction).ConfigureAwait(false);
                break;

            case AgentControlKind.UpdateSessionParticipants:
                UpdateSessionParticipants(control);
                break;

            // The prompts wait on the local user, so they run off the read loop.
            case AgentControlKind.PromptConsent:
                _ = Task.Run(() => AnswerConsentPromptAsync(control));
                break;

            case AgentControlKind.PromptMidSessionElevation:
                _ = Task.Run(() => AnswerMidSessionElevationPromptAsync(control));
                break;

            case AgentControlKind.QueryClipboardFiles:
                await SendControlAsync(new AgentControlEnvelope(
                        AgentControlKind.ClipboardFilesResult,
                        RequestId: control.RequestId,
                        ClipboardFilePaths: _desktop?.LocalClipboardFiles ?? []))
                    .ConfigureAwait(false);
                break;

            case AgentControlKind.SetClipboardFiles:
                await StageClipboardFilesAsync(control).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Starts capture and input on the session's preset and monitors, shows the session bar, and
    /// brings back a privacy screen the previous agent of the session had on.
    /// </summary>
    private async Task StartSessionAsync(AgentControlEnvelope start)
    {
        if (_desktop is not null)
        {
            await _desktop.DisposeAsync().ConfigureAwait(false);
        }

        _session = start;
        var desktop = new HostDesktopSession(_capturerFactory, _inputInjector, SendVideoPacket, _uiThread?.Clipboard,
            _mode == DesktopAgentExecutionMode.System ? FollowInputDesktop : null);
        // Subscribed before Start, which reports the monitors for the first time.
        desktop.MonitorsChanged += (_, _) => _ = SendControlAsync(new AgentControlEnvelope(
            AgentControlKind.MonitorsUpdated,
            Monitors: desktop.GetMonitors(),
            MonitorIndex: desktop.ActiveMonitorIndex));
        desktop.LocalClipboardTextChanged += (_, text) => _ = SendControlAsync(new AgentControlEnvelope(
            AgentControlKind.LocalClipboardChanged,
            ClipboardText: text));
        // The controllers learn what a pull would bring.
        desktop.LocalClipboardFilesChanged += (_, paths) => _ = SendControlAsync(new AgentControlEnvelope(
            AgentControlKind.ClipboardFilesAvailable,
            ClipboardFilePaths: paths));
        _desktop = desktop;
        desktop.Start(start.QualityPreset, start.MonitorIndex, start.MonitorIndices);

        _overlayPresenter.ShowOrUpdateSessionBar(
            start.ControllerDeviceId ?? string.Empty,
            start.ControllerDisplayName ?? string.Empty,
            start.Privilege,
            OnSessionBarDisconnectClicked);
        if (start.ControllerCount > 1)
        {
            _overlayPresenter.UpdateSessionBarParticipants(start.ControllerCount, start.ControllerDisplayNames ?? []);
        }

        if (start.PrivacyScreenActive && _uiThread is not null && await _uiThread.SetPrivacyScreenAsync(true).ConfigureAwait(false))
        {
            _privacyScreenActive = true;
        }
    }

    /// <summary>
    /// A controller joined or left: the bar names the newest one (or the service's summary), and a
    /// joining viewer gets a keyframe and the monitor list.
    /// </summary>
    private void UpdateSessionParticipants(AgentControlEnvelope update)
    {
        var session = _session;
        if (session is null)
        {
            return;
        }

        // The privilege is the session's: an envelope for a joining controller carries none.
        _overlayPresenter.ShowOrUpdateSessionBar(
            update.ControllerDeviceId ?? session.ControllerDeviceId ?? string.Empty,
            update.ControllerDisplayName ?? session.ControllerDisplayName ?? string.Empty,
            session.Privilege,
            OnSessionBarDisconnectClicked);
        _overlayPresenter.UpdateSessionBarParticipants(Math.Max(1, update.ControllerCount), update.ControllerDisplayNames ?? []);
        if (update.ForceKeyframe && _desktop is { } desktop)
        {
            desktop.ForceKeyframe();
            _ = SendControlAsync(new AgentControlEnvelope(
                AgentControlKind.MonitorsUpdated,
                Monitors: desktop.GetMonitors(),
                MonitorIndex: desktop.ActiveMonitorIndex));
        }
    }

    /// <summary>
    /// Ctrl+Alt+Del, the privacy screen and the local input block are the agent's own; the other
    /// actions are input. The controller learns the state after each of the agent's own.
    /// </summary>
    private async Task HandleSpecialActionAsync(SpecialActionKind action)
    {
        switch (action)
        {
            case SpecialActionKind.CtrlAltDel:
                // Windows takes SendSAS from SYSTEM, so an agent running as the user cannot.
                if (_mode == DesktopAgentExecutionMode.System)
                {
                    Advapi32Kernel32WtsInterop.SendSAS(false);
                }
                else
                {
                    await SendSystemStateAsync(AdminRequiredMessage).ConfigureAwait(false);
                }

                break;

            case SpecialActionKind.TogglePrivacyScreen:
            {
                bool done = _uiThread is not null && await _uiThread.SetPrivacyScreenAsync(!_privacyScreenActive).ConfigureAwait(false);
                _privacyScreenActive ^= done;
                await SendSystemStateAsync(done ? null : PrivacyScreenUnavailableMessage).ConfigureAwait(false);
                break;
            }

            case SpecialActionKind.ToggleBlockInput:
            {
                bool done = _uiThread is not null && await _uiThread.SetLocalInputBlockedAsync(!_localInputBlocked).ConfigureAwait(false);
                _localInputBlocked ^= done;
                await SendSystemStateAsync(done ? null : InputBlockUnavailableMessage).ConfigureAwait(false);
                break;
            }

            default:
                _desktop?.TryPlaySpecialAction(action);
                break;
        }
    }

    private Task SendSystemStateAsync(string? infoMessage) =>
        SendControlAsync(new AgentControlEnvelope(
            AgentControlKind.HostSystemStateUpdated,
            PrivacyScreenActive: _privacyScreenActive,
            LocalInputBlocked: _localInputBlocked,
            InfoMessage: infoMessage));

    private async Task AnswerConsentPromptAsync(AgentControlEnvelope prompt)
    {
        var choice = await _overlayPresenter.ShowIncomingConsentAsync(
                prompt.ControllerDeviceId ?? string.Empty,
                prompt.ControllerDisplayName ?? string.Empty,
                TimeSpan.FromSeconds(prompt.TimeoutSeconds),
                prompt.CanOfferAdmin,
                _shutdownCts.Token)
            .ConfigureAwait(false);
        await SendControlAsync(new AgentControlEnvelope(
                AgentControlKind.ConsentPromptResult,
                RequestId: prompt.RequestId,
                ConsentChoice: choice))
            .ConfigureAwait(false);
    }

    private async Task AnswerMidSessionElevationPromptAsync(AgentControlEnvelope prompt)
    {
        bool approved = await _overlayPresenter.ShowMidSessionElevationPromptAsync(
                prompt.ControllerDeviceId ?? string.Empty,
                prompt.ControllerDisplayName ?? string.Empty,
                TimeSpan.FromSeconds(prompt.TimeoutSeconds),
                _shutdownCts.Token)
            .ConfigureAwait(false);
        await SendControlAsync(new AgentControlEnvelope(
                AgentControlKind.MidSessionElevationResult,
                RequestId: prompt.RequestId,
                Approved: approved))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Puts the files the controller uploaded on the clipboard, pastes them when asked, and tells
    /// the service whether that was done.
    /// </summary>
    private async Task StageClipboardFilesAsync(AgentControlEnvelope stage)
    {
        bool staged = false;
        if (_desktop is not null)
        {
            try
            {
                await _desktop.StageClipboardFilesAsync(stage.ClipboardFilePaths ?? [], stage.AutoPasteAfterStage, _shutdownCts.Token)
                    .ConfigureAwait(false);
                staged = true;
            }
            catch
            {
                /* the clipboard stayed unavailable */
            }
        }

        await SendControlAsync(new AgentControlEnvelope(
                AgentControlKind.SetClipboardFilesAck,
                RequestId: stage.RequestId,
                Approved: staged))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// SYSTEM mode, right before a capture and before input is played: the calling thread (a pool
    /// thread, which owns no windows or hooks, unlike the UI thread) moves to the input desktop when
    /// that has changed, so the lock screen, the Ctrl+Alt+Del screen and UAC prompts are captured and
    /// get the input. True while the input desktop is not the user's Default desktop.
    /// </summary>
    private static bool FollowInputDesktop()
    {
        var desktop = User32Interop.OpenInputDesktop(0, false, Advapi32Kernel32WtsInterop.MAXIMUM_ALLOWED);
        if (desktop != IntPtr.Zero)
        {
            var name = new char[64];
            if (User32Interop.GetUserObjectInformationW(desktop, User32Interop.UOI_NAME, name, name.Length * sizeof(char), out _) &&
                new string(name, 0, Array.IndexOf(name, '\0')) is var desktopName && desktopName != _threadDesktopName &&
                User32Interop.SetThreadDesktop(desktop))
            {
                // The handle the thread leaves is the one closed below.
                (desktop, _threadDesktop, _threadDesktopName) = (_threadDesktop, desktop, desktopName);
            }

            if (desktop != IntPtr.Zero)
            {
                User32Interop.CloseDesktop(desktop);
            }
        }

        return !string.Equals(_threadDesktopName ?? UserDesktopName, UserDesktopName, StringComparison.OrdinalIgnoreCase);
    }

    private void OnSessionBarDisconnectClicked()
    {
        _ = SendControlAsync(new AgentControlEnvelope(AgentControlKind.LocalUserClickedDisconnect));
    }

    private void OnLocalChatSubmitted(string text)
    {
        _ = SendControlAsync(new AgentControlEnvelope(
            AgentControlKind.LocalOutgoingChatSubmitted,
            SessionId: _session?.SessionId,
            ChatText: text,
            ChatSentUnixMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    }

    /// <summary>Takes a pooled packet from the capture loop, writes it to the pipe and returns it to the pool.</summary>
    private void SendVideoPacket(byte[] packet, int length)
    {
        _ = SendVideoPacketAsync(packet, length);
    }

    private async Task SendVideoPacketAsync(byte[] packet, int length)
    {
        try
        {
            if (_pipe is { } pipe)
            {
                await AgentPipeFraming.WriteBinaryPacketAsync(pipe, packet.AsMemory(0, length), _writeLock, _shutdownCts.Token)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
            /* the pipe is closing */
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(packet);
        }
    }

    private async Task SendControlAsync(AgentControlEnvelope control)
    {
        try
        {
            if (_pipe is { } pipe)
            {
                await AgentPipeFraming.WriteControlAsync(pipe, control, _writeLock, _shutdownCts.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            /* the pipe is closing */
        }
    }

    /// <summary>Gives the local user the screen and input back and ends the UI thread.</summary>
    public void Dispose()
    {
        _uiThread?.Dispose();
        _shutdownCts.Dispose();
        _writeLock.Dispose();
    }
}
