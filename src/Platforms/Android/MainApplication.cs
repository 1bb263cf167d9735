/*
 * Android application class that passes the building of the MAUI app to MauiProgram.CreateMauiApp.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Content;

namespace SydeVex.Mobil;

[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
