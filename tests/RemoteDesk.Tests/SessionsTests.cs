using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Channels;
using RemoteDesk.App.Sessions.Clipboard;
using RemoteDesk.App.Sessions.Files;
using RemoteDesk.App.Sessions.Transport;
using RemoteDesk.Protocol.Enums;
using RemoteDesk.Protocol.Messages;
using RemoteDesk.Protocol.Serialization;
using RemoteDesk.Protocol.Transport;

namespace RemoteDesk.Tests;

public class SessionsTests
{
    /// <summary>
    /// Every wait in these tests is bounded by this, so a stalled transfer fails the test instead
    /// of hanging it. Inside this class the name hides System.Threading.Timeout, which is why the
    /// WebSocket setup below spells that type out in full.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The viewer's and the host's file managers back to back, as the relay joins them: each side's
    /// control messages (as JSON) and binary packets reach the other in order, through its own
    /// TryHandle methods.
    /// </summary>
    private sealed class FileWire : IAsyncDisposable
    {
        /// <summary>
        /// Unbounded, so TryWrite succeeds until the writer is completed and the send delegates
        /// never wait on the other side.
        /// </summary>
        private readonly Channel<(bool Text, byte[] Data)> _toHost = Channel.CreateUnbounded<(bool, byte[])>();
        private readonly Channel<(bool Text, byte[] Data)> _toClient = Channel.CreateUnbounded<(bool, byte[])>();
        private readonly Task _pumps;
        private readonly string _root = Directory.CreateTempSubdirectory("rd-files-").FullName;

        public FileWire()
        {
            ClientDir = Directory.CreateDirectory(Path.Combine(_root, "viewer")).FullName;
            HostDir = Directory.CreateDirectory(Path.Combine(_root, "host")).FullName;
            // The viewer's control sends take a moment, as a socket's do.
            Client = new ClientFileTransferManager("s1", async m => { await Task.Delay(1); await SendText(_toHost, m); },
                p => SendBinary(_toHost, p), ClientDir);
            // The flag is read on every packet, so setting it mid-transfer stops every later
            // binary packet from the host reaching the viewer.
            Host = new HostFileTransferManager("s1", m => SendText(_toClient, m),
                p => DropHostBinary ? ValueTask.CompletedTask : SendBinary(_toClient, p), defaultUploadDirectoryOverride: HostDir);
            // A pull request goes to HandleClipboardFilesPullAsync with the staged paths instead
            // of the generic handler. ContinueWith turns its Task into the Task<bool> the pump
            // expects, and it also keeps a failed pull from faulting the pump.
            _pumps = Task.WhenAll(
                Pump(_toHost, (m, ct) => m is PullHostClipboardFilesRequestMessage pull
                    ? Host.HandleClipboardFilesPullAsync(pull.TransferId, HostClipboardFiles, ct).ContinueWith(_ => true)
                    : Host.TryHandleControlMessageAsync(m, ct), Host.TryHandleBinaryPacketAsync),
                Pump(_toClient, Client.TryHandleControlMessageAsync, Client.TryHandleBinaryPacketAsync));
        }

        public ClientFileTransferManager Client { get; }
        public HostFileTransferManager Host { get; }
        public string ClientDir { get; }
        public string HostDir { get; }
        /// <summary>
        /// Created on every read; CreateDirectory returns an existing folder as it is, so repeated
        /// reads are harmless.
        /// </summary>
        public string Source => Directory.CreateDirectory(Path.Combine(_root, "source")).FullName;
        /// <summary>
        /// Set by the test thread and read on the host's send path.
        /// </summary>
        public volatile bool DropHostBinary;
        public IReadOnlyList<string>? HostClipboardFiles;

        private static ValueTask SendText(Channel<(bool, byte[])> c, ControlMessage m)
        {
            // Serialised at send time, so the receiver gets its own parsed copy and the JSON round
            // trip is exercised.
            c.Writer.TryWrite((true, ControlPacketSerializer.SerializeToUtf8Bytes(m)));
            return ValueTask.CompletedTask;
        }

        private static ValueTask SendBinary(Channel<(bool, byte[])> c, ReadOnlyMemory<byte> p)
        {
            // Copied, so the queued bytes stay as sent even if the sender reuses its buffer once
            // the call returns.
            c.Writer.TryWrite((false, p.ToArray()));
            return ValueTask.CompletedTask;
        }

        private static async Task Pump(Channel<(bool Text, byte[] Data)> c,
            Func<ControlMessage, CancellationToken, Task<bool>> control, Func<ReadOnlyMemory<byte>, CancellationToken, Task<bool>> binary)
        {
            // Each handler is awaited before the next item is read, so each direction is handled
            // strictly in order. The loop ends when the writer is completed.
            await foreach (var (text, data) in c.Reader.ReadAllAsync())
            {
                if (!text)
                {
                    await binary(data, default);
                }
                else if (ControlPacketSerializer.TryDeserialize(data, out var message))
                {
                    await control(message, default);
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Completing both writers first lets the pumps drain and end. The managers are
            // disposed only after that, so no handler runs on a disposed manager, and the folder
            // goes last.
            _toHost.Writer.TryComplete();
            _toClient.Writer.TryComplete();
            await _pumps.WaitAsync(Timeout);
            await Client.DisposeAsync();
            await Host.DisposeAsync();
            Directory.Delete(_root, recursive: true);
        }
    }

    private static byte[] WriteRandomFile(string path, int length)
    {
        var bytes = new byte[length];
        // Seeded by length, so the content is repeatable and files of different sizes differ.
        new Random(length).NextBytes(bytes);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return bytes;
    }

    [Fact]
    public async Task Upload_FileAndFolder_ArriveWholeOnTheHost()
    {
        await using var wire = new FileWire();
        var file = WriteRandomFile(Path.Combine(wire.Source, "a.bin"), 200_000);
        var nested = WriteRandomFile(Path.Combine(wire.Source, "Docs", "sub", "b.txt"), 70_000);

        var id = await wire.Client.StartUploadFilesAsync([Path.Combine(wire.Source, "a.bin"), Path.Combine(wire.Source, "Docs")]);
        await wire.Client.WaitForTransferCompletionAsync(id).WaitAsync(Timeout);

        var snapshot = Assert.Single(wire.Client.GetTransfersSnapshot());
        Assert.Equal(FileTransferStatus.Completed, snapshot.Status);
        Assert.Equal(wire.HostDir, snapshot.SavedDirectoryPath);
        Assert.Equal(file, File.ReadAllBytes(Path.Combine(wire.HostDir, "a.bin")));
        Assert.Equal(nested, File.ReadAllBytes(Path.Combine(wire.HostDir, "Docs", "sub", "b.txt")));
        // Ordinal order puts "Docs" before "a.bin" ('D' is 0x44, 'a' is 0x61). The exact list also
        // proves that no temporary or leftover entry remains.
        Assert.Equal(["Docs", "a.bin"], Directory.GetFileSystemEntries(wire.HostDir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task Download_KeepsExistingFileAndSendsEmptyFile()
    {
        await using var wire = new FileWire();
        var remote = WriteRandomFile(Path.Combine(wire.HostDir, "report.bin"), 150_000);
        File.WriteAllBytes(Path.Combine(wire.HostDir, "empty.txt"), []);
        // A local file already holds the name, so the download must land as report_2.bin and leave
        // "mine" alone.
        File.WriteAllText(Path.Combine(wire.ClientDir, "report.bin"), "mine");

        var id = await wire.Client.RequestDownloadFilesAsync([Path.Combine(wire.HostDir, "report.bin"), Path.Combine(wire.HostDir, "empty.txt")]);
        await wire.Client.WaitForTransferCompletionAsync(id).WaitAsync(Timeout);

        Assert.Equal(FileTransferStatus.Completed, Assert.Single(wire.Client.GetTransfersSnapshot()).Status);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(wire.ClientDir, "report.bin")));
        Assert.Equal(remote, File.ReadAllBytes(Path.Combine(wire.ClientDir, "report_2.bin")));
        Assert.Empty(File.ReadAllBytes(Path.Combine(wire.ClientDir, "empty.txt")));
        // report.bin, report_2.bin and empty.txt, and nothing else.
        Assert.Equal(3, Directory.GetFiles(wire.ClientDir).Length);
    }

    [Fact]
    public async Task ClipboardFilesPull_ReturnsEveryStagedPathWithItsBytes_EveryTime()
    {
        await using var wire = new FileWire();
        var file = WriteRandomFile(Path.Combine(wire.HostDir, "a.bin"), 90_000);
        var nested = WriteRandomFile(Path.Combine(wire.HostDir, "Docs", "b.txt"), 40_000);
        wire.HostClipboardFiles = [Path.Combine(wire.HostDir, "a.bin"), Path.Combine(wire.HostDir, "Docs")];

        // Pulls in a row: each finds its paths, however its wait and the receive path interleave.
        for (var i = 0; i < 6; i++)
        {
            var paths = await wire.Client.PullRemoteClipboardFilesToLocalClipboardAsync().WaitAsync(Timeout);

            Assert.Equal(["Docs", "a.bin"], paths.Select(Path.GetFileName).Order(StringComparer.Ordinal));
            Assert.Equal(file, File.ReadAllBytes(paths.Single(p => Path.GetFileName(p) == "a.bin")));
            Assert.Equal(nested, File.ReadAllBytes(Path.Combine(paths.Single(p => Path.GetFileName(p) == "Docs"), "b.txt")));
            // Removes the folder the pull wrote into, so the next pull cannot pass by finding the
            // previous one's files.
            Directory.Delete(Path.GetDirectoryName(paths[0])!, recursive: true);
        }
    }

    [Fact]
    public async Task CancelledUpload_LeavesNothingOnTheHost()
    {
        await using var wire = new FileWire();
        // 1 << 20 = 1,048,576 bytes, which is 16 chunks of 65,536; the window of 8 chunks is
        // 524,288 bytes.
        WriteRandomFile(Path.Combine(wire.Source, "big.bin"), 1 << 20);
        wire.DropHostBinary = true; // no acks: the viewer stops after its window of 8 chunks
        // Asynchronous continuations keep the test's code from running inline on the thread that
        // raises the host's progress event.
        var windowFull = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var hostCancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        wire.Host.TransferProgressChanged += (_, s) =>
        {
            if (s.BytesTransferred == 8 * 65536) windowFull.TrySetResult();
            if (s.Status == FileTransferStatus.Cancelled) hostCancelled.TrySetResult();
        };

        var id = await wire.Client.StartUploadFilesAsync([Path.Combine(wire.Source, "big.bin")]);
        await windowFull.Task.WaitAsync(Timeout);
        // Mid-transfer the host holds a .part file. After the cancel the folder must be empty, so
        // that file has to be removed.
        Assert.NotEmpty(Directory.GetFiles(wire.HostDir, "*.part"));
        await wire.Client.CancelTransferAsync(id, "Đã hủy");
        await hostCancelled.Task.WaitAsync(Timeout);

        Assert.Equal(FileTransferStatus.Cancelled, Assert.Single(wire.Client.GetTransfersSnapshot()).Status);
        Assert.Empty(Directory.GetFileSystemEntries(wire.HostDir));
    }

    [Fact]
    public async Task UploadWhoseOfferCannotBeSent_StopsItsTransfer()
    {
        var dir = Directory.CreateTempSubdirectory("rd-offer-").FullName;
        WriteRandomFile(Path.Combine(dir, "a.bin"), 1000);
        // Only the offer send fails; every other message and all binary sends succeed.
        await using (var client = new ClientFileTransferManager("s1",
            m => m is FileTransferOfferMessage ? ValueTask.FromException(new IOException("closed")) : ValueTask.CompletedTask,
            _ => ValueTask.CompletedTask, dir))
        {
            // The send failure reaches the caller rather than being swallowed.
            await Assert.ThrowsAsync<IOException>(() => client.StartUploadFilesAsync([Path.Combine(dir, "a.bin")]));

            // Its pump stops at once instead of waiting 30 s for an accept that cannot come.
            Assert.Equal(FileTransferStatus.Cancelled, Assert.Single(client.GetTransfersSnapshot()).Status);
        }
        // Deleted after the using block, so the manager is disposed before its folder goes.
        Directory.Delete(dir, recursive: true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DownloadCancelledBeforeItsOffer_EndsItsWait(bool byHost)
    {
        var dir = Directory.CreateTempSubdirectory("rd-cancel-").FullName;
        // The host has not answered yet: nothing comes back on this wire.
        await using (var client = new ClientFileTransferManager("s1", _ => ValueTask.CompletedTask, _ => ValueTask.CompletedTask, dir))
        {
            var id = await client.RequestDownloadFilesAsync(["/remote/a.bin"]);
            // The cancel comes either from the host as a message or from the viewer itself; both
            // must release the waiter.
            if (byHost)
                await client.TryHandleControlMessageAsync(new FileTransferCancelMessage("s1", id, "Đã hủy"));
            else
                await client.CancelTransferAsync(id, "Đã hủy");

            await client.WaitForTransferCompletionAsync(id).WaitAsync(Timeout);
            Assert.Equal(FileTransferStatus.Cancelled, Assert.Single(client.GetTransfersSnapshot()).Status);
        }
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// Covers parent references with either separator, a drive-relative path, reserved device names
    /// with and without an extension, a trailing dot, a control character and a blank name.
    /// </summary>
    [Theory]
    [InlineData("..")]
    [InlineData("..\\evil.txt")]
    [InlineData("../evil.txt")]
    [InlineData("C:evil.txt")]
    [InlineData("CON")]
    [InlineData("aux.txt")]
    [InlineData("evil.txt.")]
    [InlineData("a\u0001b")]
    [InlineData(" ")]
    public async Task Host_RefusesUploadWithUnsafeName(string name)
    {
        var dir = Directory.CreateTempSubdirectory("rd-names-").FullName;
        var sent = new List<ControlMessage>();
        await using (var host = new HostFileTransferManager("s1", m => { sent.Add(m); return ValueTask.CompletedTask; },
            _ => ValueTask.CompletedTask, defaultUploadDirectoryOverride: dir))
        {
            // One item of 3 bytes, total 3.
            await host.TryHandleControlMessageAsync(new FileTransferOfferMessage("s1", Guid.NewGuid().ToString(),
                FileTransferDirection.ClientToServer, [new FileTransferItemDescriptor(0, name, 3, false)], 3));
        }

        // Exactly one reply is expected: a refusal with a non-blank reason, with nothing written
        // to the folder.
        var reply = Assert.IsType<FileTransferAcceptMessage>(Assert.Single(sent));
        Assert.False(reply.Accepted);
        Assert.False(string.IsNullOrWhiteSpace(reply.Message));
        Assert.Empty(Directory.GetFileSystemEntries(dir));
        // Not recursive, so this also fails if anything was left behind.
        Directory.Delete(dir);
    }

    [Fact]
    public void FolderArchive_WithEntryOutsideTarget_IsRefused()
    {
        var root = Directory.CreateTempSubdirectory("rd-zip-").FullName;
        var target = Directory.CreateDirectory(Path.Combine(root, "target")).FullName;
        var zip = Path.Combine(target, "Docs.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // Seen from target, "Docs/../../evil.txt" resolves to root/evil.txt, one level above
            // the target.
            archive.CreateEntry("Docs/../../evil.txt");
        }

        Assert.Throws<IOException>(() => FilePathSafetyValidator.ExtractDirectoryArchiveSafely(zip, target));
        // The refusal must come before anything is written outside the target.
        Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        Directory.Delete(root, recursive: true);
    }

    /// <summary>Lets the test hold the first write on the wire until it opens the gate.</summary>
    private sealed class GatedStream(Stream inner) : Stream
    {
        public readonly TaskCompletionSource Entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Only the first write is held; once Gate is completed, later writes pass straight
        /// through.
        /// </summary>
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            Entered.TrySetResult();
            await Gate.Task;
            await inner.WriteAsync(buffer, ct);
        }

        /// <summary>
        /// Routed through the gated overload, so every write path waits on the same gate.
        /// </summary>
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => inner.ReadAsync(buffer, ct);
        public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, default).GetAwaiter().GetResult();
    }

    [Fact]
    public async Task PriorityChannel_SendsControlThenNewestMouseMoveThenNewestVideoFrame()
    {
        // Port 0 lets the system pick a free port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var accepted = await listener.AcceptTcpClientAsync();
        var gated = new GatedStream(tcp.GetStream());
        // An infinite keep-alive interval stops the sockets sending frames of their own, so only
        // queued messages arrive. The sender is the client end of the socket and the receiver the
        // server end.
        await using var channel = new PriorityWebSocketChannel(new FramedWebSocket(WebSocket.CreateFromStream(gated, false, null, System.Threading.Timeout.InfiniteTimeSpan)));
        await using var receiver = new FramedWebSocket(WebSocket.CreateFromStream(accepted.GetStream(), true, null, System.Threading.Timeout.InfiniteTimeSpan));

        // The writer is held inside its first send while everything else is queued.
        channel.EnqueueControl(new PingMessage(1));
        // Waiting here makes sure ping 1 is already inside the write, so everything after it
        // queues behind it.
        await gated.Entered.Task.WaitAsync(Timeout);
        // Pooled buffers can be longer than requested, so the content length of 2 is passed
        // alongside.
        channel.EnqueueVideoFrame(Rent([1, 1]), 2);
        channel.EnqueueCoalescedMouseMove([4, 1]);
        channel.EnqueueVideoFrame(Rent([1, 2]), 2);
        channel.EnqueueCoalescedMouseMove([4, 2]);
        channel.EnqueueControl(new PingMessage(2));
        gated.Gate.SetResult();

        var received = new List<string>();
        // Four messages are expected: two pings, the newest mouse move and the newest frame.
        while (received.Count < 4)
        {
            using var message = (await receiver.ReceiveMessageAsync().AsTask().WaitAsync(Timeout))!.Value;
            // Text frames show as "ping N" and binary ones as hex, so [4, 2] reads "0402".
            received.Add(message.MessageType == WebSocketMessageType.Text
                && ControlPacketSerializer.TryDeserialize(message.Span, out var control)
                ? $"ping {((PingMessage)control).SentUnixMs}"
                : Convert.ToHexString(message.Span));
        }

        // Control messages come first and in order, then only the newest mouse move and the newest
        // frame. The older frame counts as dropped and the older move as overwritten.
        Assert.Equal(["ping 1", "ping 2", "0402", "0102"], received);
        Assert.Equal(1, channel.DroppedStaleVideoFrameCount);
        Assert.Equal(1, channel.CoalescedMouseMoveOverwriteCount);

        static byte[] Rent(byte[] content)
        {
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(content.Length);
            content.CopyTo(buffer, 0);
            return buffer;
        }
    }

    [Fact]
    public void PingProbe_ClassifiesRelayEndToEndAndStalePongs()
    {
        var probe = new EndToEndPingProbe();
        var first = probe.CreatePing(0, sessionActive: true);
        Assert.True(first.EndToEnd);
        // A pong without the end-to-end flag counts as relay.
        Assert.Equal(PongClassification.Relay, probe.Classify(new PongMessage(0, 1)));
        Assert.Equal(PongClassification.EndToEnd, probe.Classify(new PongMessage(0, 1, true, first.ProbeId)));
        // A second answer to the same probe is stale.
        Assert.Equal(PongClassification.StaleIgnored, probe.Classify(new PongMessage(0, 1, true, first.ProbeId)));

        // Two unanswered probes pause end-to-end probing for a minute; a late answer is stale.
        var missed = probe.CreatePing(3_000, sessionActive: true);
        // The probe sent at 3,000 is still unanswered; this one at 6,000 is the second.
        Assert.True(probe.CreatePing(6_000, sessionActive: true).EndToEnd);
        Assert.False(probe.CreatePing(9_000, sessionActive: true).EndToEnd);
        Assert.Equal(PongClassification.StaleIgnored, probe.Classify(new PongMessage(3_000, 9_001, true, missed.ProbeId)));
        // 9,000 + 60,000 = 69,000, so the pause is over and end-to-end probing resumes.
        Assert.True(probe.CreatePing(69_000, sessionActive: true).EndToEnd);
    }

    /// <summary>
    /// U+1F600 takes 4 bytes in UTF-8, so "a" plus it needs 5. "é" takes 2, so a 1-byte limit
    /// leaves nothing.
    /// </summary>
    [Theory]
    [InlineData("a\U0001F600b", 4, "a")]
    [InlineData("a\U0001F600b", 5, "a\U0001F600")]
    [InlineData("éa", 1, "")]
    [InlineData("abc", 3, "abc")]
    public void ClipboardText_IsCutOnAUtf8CharacterBoundary(string text, int maxBytes, string expected)
    {
        Assert.Equal(expected, ClipboardEchoGuard.TruncateToMaxUtf8Boundary(text, maxBytes));
    }
}
