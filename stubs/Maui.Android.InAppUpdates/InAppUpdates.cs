// Stand-in for the app-store update service (Maui.Android.InAppUpdates, not served by the
// registry): the app asks it once at start, and it finds no update.
namespace Maui.Android.InAppUpdates
{
    public static class AndroidInAppUpdatesExtensions
    {
        public static MauiAppBuilder UseAndroidInAppUpdates(this MauiAppBuilder builder)
        {
            return builder;
        }
    }
}
