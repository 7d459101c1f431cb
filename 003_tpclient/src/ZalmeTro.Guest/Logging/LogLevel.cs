/*
 * Four log severities with values 0 to 3, from Debug up to Error.
 */
namespace ZalmeTro.Guest.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
