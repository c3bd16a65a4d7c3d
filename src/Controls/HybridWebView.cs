namespace RALNEVEX.Controls
{
    /// <summary>
    /// The portal's web view. The page sends its messages through the platform's JavaScript
    /// bridge, which calls InvokeAction; they reach the action the app registered.
    /// </summary>
    public class HybridWebView : WebView
    {
        Action<string> action;

        public void RegisterAction(Action<string> callback)
        {
            action = callback;
        }

        public void InvokeAction(string data)
        {
            action?.Invoke(data);
        }
    }
}
