using Android.Webkit;
using Java.Interop;
using RALNEVEX.Controls;

namespace RALNEVEX
{
    /// <summary>
    /// The page's way to the app: MauiProgram adds it to the web view as "jsBridge", and the
    /// portal's script calls jsBridge.invokeAction(message). Android calls it off the main thread;
    /// WebViewTest marshals the message itself.
    /// </summary>
    public class JSBridge : Java.Lang.Object
    {
        readonly WeakReference<HybridWebView> hybridWebView;

        public JSBridge(HybridWebView hybridWebView)
        {
            this.hybridWebView = new WeakReference<HybridWebView>(hybridWebView);
        }

        [JavascriptInterface]
        [Export("invokeAction")]
        public void InvokeAction(string data)
        {
            if (hybridWebView.TryGetTarget(out var webView))
            {
                webView.InvokeAction(data);
            }
        }
    }
}
