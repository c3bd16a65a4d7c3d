namespace SYRETIX;

/// <summary>
/// Log is a no-op until some dialog assigns Append, so output written before then is dropped.
/// </summary>
public static class UiLogger
{
    /// <summary>
    /// Action invoked by Log, assigned by dialog / view model.
    /// When the dialog sets this delegate, characters are inserted
    /// exactly where the dialog requested.
    /// </summary>
    public static Action<string, bool> Append;

    /// <summary>
    /// Public helper that all business‑logic code must call.
    /// No caller may invoke WriteLine directly.
    /// </summary>
    public static void Log(string text, bool nl = true) => Append?.Invoke(text, nl);
}
