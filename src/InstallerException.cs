/// User-correctable failure whose message may be displayed on the local display.
internal sealed class InstallerException : Exception
{
    /// <summary>
    /// Carries only the message text, with no inner exception attached.
    /// </summary>
    public InstallerException(string message) : base(message) { }
}
