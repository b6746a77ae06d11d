namespace RemoteDesk.App.Sessions.Files;

public enum FileTransferStatus
{
    PendingAccept,
    InProgress,
    Completed,
    Failed,
    Cancelled,
    Canceled = Cancelled,
}

/// <summary>文件传输进度快照。</summary>
public sealed record FileTransferProgressSnapshot(string TransferId, RemoteDesk.Protocol.Enums.FileTransferDirection Direction, FileTransferStatus Status, string CurrentFileName, int CurrentFileIndex, int TotalFiles, long BytesTransferred, long TotalBytes, double SpeedBytesPerSecond, string? SavedDirectoryPath = null, string? ErrorMessage = null);
