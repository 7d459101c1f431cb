/*
 * Declares file transfer direction (Upload, Download) and seven transfer state values, each pinned
 * to an explicit integer.
 */
namespace ZalmeTro.FileTransfer
{
    public enum FileTransferDirection
    {
        Upload = 0,
        Download = 1
    }

    public enum FileTransferState
    {
        Idle = 0,
        Starting = 1,
        Transferring = 2,
        Completing = 3,
        Completed = 4,
        Cancelled = 5,
        Error = 6
    }
}
