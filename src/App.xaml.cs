/*
 * Starts the app by loading its XAML, hooking two process-wide error events so failures surface as
 * an error dialog, and opening one window that hosts the shell. Both handlers marshal to the main
 * thread and swallow any failure while showing the dialog.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Services;
using Microsoft.Maui.ApplicationModel;

namespace SydeVex.Mobil;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        // The handlers resolve DialogService through ServiceHelper only when an error occurs, so
        // that service must be registered by then.
        SubscribeToGlobalExceptions();
    }

    private void SubscribeToGlobalExceptions()
    {
        // AppDomain unhandled
        AppDomain.CurrentDomain.UnhandledException += async (s, args) =>
        {
            // ExceptionObject need not be an Exception; then ex is null and the message shows
            // nothing.
            var ex = args.ExceptionObject as Exception;
            // Events may fire on any thread, but dialogs need the UI thread.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    var dialog = ServiceHelper.GetRequiredService<DialogService>();
                    await dialog.ShowAsync("Hata", $"Beklenmeyen hata: {ex?.Message}", "Tamam", DialogKind.Error);
                }
                catch
                {
                    // ignore secondary failures
                }
            });
        };

        // TaskScheduler unobserved
        TaskScheduler.UnobservedTaskException += async (s, args) =>
        {
            // Marking it observed keeps the runtime from treating this task exception as
            // unobserved.
            args.SetObserved();
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    var dialog = ServiceHelper.GetRequiredService<DialogService>();
                    await dialog.ShowAsync("Hata", $"Arka plan hatası: {args.Exception.Message}", "Tamam", DialogKind.Error);
                }
                catch
                {
                    // ignore
                }
            });
        };
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new AppShell());
    }
}
