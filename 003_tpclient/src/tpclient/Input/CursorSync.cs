namespace ZalmeTro.Guest.Input;
public sealed class CursorSync { }
