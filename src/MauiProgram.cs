using Maui.Android.InAppUpdates;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.LifecycleEvents;
using SQLitePCL;

namespace RALNEVEX
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("FontAwesome.ttf", "FontAwesome");
                });
#if ANDROID
            builder.ConfigureLifecycleEvents(events =>
            {
                events.AddAndroid(android => android.OnResume(activity =>
                {
                    MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        try
                        {
                            await BlePermissionHelper.EnsureAsync();
                        }
                        catch (Exception ex)
                        {
                            if (Application.Current?.MainPage is Page p)
                                await p.DisplayAlert("Permissions", ex.Message, "OK");
                        }
                    });
                }));
            });
			DependencyService.Register<AndroidDevice>();
// WebView bridge: register a JavaScript interface so the page can call C#
		Microsoft.Maui.Handlers.WebViewHandler.Mapper.AppendToMapping("HybridBridge",
            (handler, view) =>
        {
            if (view is RALNEVEX.Controls.HybridWebView hv && handler.PlatformView is Android.Webkit.WebView wv)
            {
                wv.Settings.JavaScriptEnabled = true;
                try { wv.RemoveJavascriptInterface("jsBridge"); } catch { }
                wv.AddJavascriptInterface(new JSBridge(hv), "jsBridge");
            }
        });
#endif

#if DEBUG
            builder.Logging.AddDebug();
#endif
            builder.UseAndroidInAppUpdates();
            Batteries_V2.Init();

            return builder.Build();
        }
    }

    public static class MauiProgramExtensions
    {
        public static MauiAppBuilder UseSharedMauiApp(this MauiAppBuilder builder)
        {
            builder.UseMauiApp<App>();
            return builder;
        }
    }
}
