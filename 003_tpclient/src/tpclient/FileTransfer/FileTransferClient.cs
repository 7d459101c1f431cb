namespace ZalmeTro.Guest.FileTransfer;
public sealed class FileTransferClient { }
