using SYRETIX;

namespace RALNEVEX
{
    /// <summary>
    /// Error reporting. The crash-reporting service can't be had, so errors go to the log pane.
    /// </summary>
    public static class VSAppCenter
    {
        public static void TrackError(Exception exception, Dictionary<string, string> properties)
        {
            var details = properties == null || properties.Count == 0 ? "" : " (" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + ")";
            UiLogger.Log("Error: " + exception.GetType().Name + ": " + exception.Message + details);
        }
    }
}
