namespace ZalmeTro.Guest.Protocol
{
    /// <summary>
    /// Result produced by one protocol parsing operation.
    /// </summary>
    public readonly record struct ClientProtocolParseResult(
    ClientProtocolCommandKind Kind,
    long? UniqueId,
    bool IsValid);
}
