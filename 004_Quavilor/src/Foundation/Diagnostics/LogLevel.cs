namespace Quavilor.Foundation.Diagnostics
{
    /// <summary>
    /// A fixed log line: In marks entry into a method.
    /// </summary>
    public enum LogLevel
    {
        In
    }
}
