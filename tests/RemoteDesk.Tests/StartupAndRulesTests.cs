using RemoteDesk.App;
using RemoteDesk.App.Sessions;
using RemoteDesk.App.Sessions.Configuration;
using RemoteDesk.App.Sessions.Input;

namespace RemoteDesk.Tests;

public class StartupAndRulesTests
{
    [Theory]
    [InlineData(new string[0], AppCliMode.InteractiveUi)]
    [InlineData(new[] { "--service" }, AppCliMode.Service)]
    [InlineData(new[] { "--configure-service", "--seed-config", "c:\\x.json", "--auto-install" }, AppCliMode.ConfigureService)]
    [InlineData(new[] { "--elevated-resume", "token", "--server", "ws://127.0.0.1:5080/ws" }, AppCliMode.ElevatedResume)]
    [InlineData(new[] { "--desktop-agent", "--pipe", "RemoteDesk.Agent.x", "--mode", "System" }, AppCliMode.DesktopAgent)]
    public void ParseMode_MapsEachFormToItsMode(string[] args, AppCliMode expected)
    {
        Assert.Equal(expected, Program.ParseMode(args));
    }

    [Fact]
    public void UnknownFlag_EndsWithNonZeroExitCode()
    {
        // An unknown flag parses to no mode, and Main then returns a non-zero exit code.
        Assert.Null(Program.ParseMode(new[] { "--bogus" }));
        Assert.NotEqual(0, Program.Main(new[] { "--bogus" }));
    }

    [Theory]
    [InlineData("relay.local:8080", "ws://relay.local:8080/ws", "http://relay.local:8080/")]
    [InlineData("https://x.com", "wss://x.com/ws", "https://x.com/")]
    [InlineData("http://x.com/relay", "ws://x.com/relay", "http://x.com/relay/")]
    [InlineData(" ws://127.0.0.1:5000/ ", "ws://127.0.0.1:5000/ws", "http://127.0.0.1:5000/")]
    public void ServerUri_NormalisesRelayUrlAndDerivesHttpBase(string raw, string ws, string http)
    {
        Assert.True(ServerUriHelper.TryNormalizeServerWebSocketUri(raw, out var wsUri));
        Assert.Equal(ws, wsUri!.AbsoluteUri);
        Assert.True(ServerUriHelper.TryDeriveHttpBaseUri(raw, out var httpUri));
        Assert.Equal(http, httpUri!.AbsoluteUri);
    }

    [Theory]
    [InlineData("ftp://x")]
    [InlineData("   ")]
    public void ServerUri_RejectsOtherSchemesAndBlank(string raw)
    {
        Assert.False(ServerUriHelper.TryNormalizeServerWebSocketUri(raw, out _));
        Assert.False(ServerUriHelper.TryDeriveHttpBaseUri(raw, out _));
    }

    [Fact]
    public void ErrorFormatter_NeverShowsRawEnglish()
    {
        Assert.Equal("fallback", UserFacingErrorFormatter.TranslateRawMessage("  ", "fallback"));
        // Cancellation wrapped in an AggregateException reads the same as a plain one, with no raw
        // English word.
        var canceled = UserFacingErrorFormatter.FormatException(new AggregateException(new TaskCanceledException()));
        Assert.Equal(UserFacingErrorFormatter.FormatException(new OperationCanceledException()), canceled);
        Assert.DoesNotContain("canceled", canceled, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void ViewportMapper_LetterboxesAndRejectsBarsUnlessClamped()
    {
        // A 1920x1080 frame fitted into 1000x600 scales by 1000/1920 ≈ 0.521 and is 562.5 high,
        // leaving 18.75-pixel bars above and below it. The point (500, 300) is its centre.
        Assert.True(ViewportCoordinateMapper.TryMapToNormalized(500, 300, 1000, 600, 1920, 1080, false, out var x, out var y));
        Assert.Equal(0.5f, x, 3);
        Assert.Equal(0.5f, y, 3);
        // y = 5 lies in the top bar. It is refused unless clamping is asked for, which pins it to
        // 0.
        Assert.False(ViewportCoordinateMapper.TryMapToNormalized(500, 5, 1000, 600, 1920, 1080, false, out _, out _));
        Assert.True(ViewportCoordinateMapper.TryMapToNormalized(500, 5, 1000, 600, 1920, 1080, true, out _, out y));
        Assert.Equal(0f, y);
    }
}
