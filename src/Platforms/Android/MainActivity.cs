/*
 * Android launcher activity hosting the MAUI app, which after base creation paints the status bar
 * a fixed color and switches the status-bar icons to their light variant for contrast.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.View;

namespace SydeVex.Mobil
{
    /// <summary>
    /// SingleTop reuses an instance already on top, and the listed configuration changes are
    /// handled in place instead of recreating the activity.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Status bar'ı mavi renge ayarla
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                // Runs after base.OnCreate so the window already exists.
                Window?.SetStatusBarColor(Android.Graphics.Color.ParseColor("#2563EB"));
            }

            // Status bar ikon rengini beyaz yap (Android 6.0+)
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                if (Window != null)
                {
                    var insetsController = WindowCompat.GetInsetsController(Window, Window.DecorView);
                    if (insetsController != null)
                    {
                        // False selects light icons, suited to a dark bar background.
                        insetsController.AppearanceLightStatusBars = false;
                    }
                }
            }
        }
    }
}
