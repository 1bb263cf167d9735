/*
 * Shows themed modal dialogs and pickers one at a time and returns the user's answer as a task.
 * ShowAsync and ConfirmAsync both run through ShowInternalAsync, which builds a ThemedDialogPage
 * around a TaskCompletionSource, pushes it modally on the main thread and awaits that source;
 * PickIndexAsync does the same with ThemedPickerPage. The static semaphore is held until the
 * answer arrives, so a second call from any instance waits for the first dialog's result.
 */
using SydeVex.Mobil.Pages;

namespace SydeVex.Mobil.Services;

public sealed class DialogService
{
    // Ayni anda yalnizca tek modal dialog acilir.
    private static readonly SemaphoreSlim _dialogLock = new(1, 1);

    private readonly ApiService _apiService;

    public DialogService(ApiService apiService)
    {
        _apiService = apiService;
    }

    public Task ShowAsync(string title, string message, string okText = "Tamam", DialogKind kind = DialogKind.Info)
    {
        return ShowInternalAsync(title, message, okText, null, kind);
    }

    public async Task<bool> ConfirmAsync(string title, string message, string okText = "Evet", string cancelText = "Hayır", DialogKind kind = DialogKind.Confirm)
    {
        return await ShowInternalAsync(title, message, okText, cancelText, kind);
    }

    public async Task<int?> PickIndexAsync(string title, IReadOnlyList<string> items, string cancelText = "Vazgeç")
    {
        // Onay penceresiyle ayni seri gosterim kilidini kullaniyoruz: ayni anda
        // iki modal acilmasin.
        await _dialogLock.WaitAsync();
        try
        {
            // A null or empty list returns null before any page is built, and the finally block
            // still releases the lock.
            if (items == null || items.Count == 0) return null;

            var tcs = new TaskCompletionSource<int?>();
            var page = new ThemedPickerPage(title, items, cancelText, tcs);

            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var navigation = Shell.Current?.Navigation ?? Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
                    if (navigation == null)
                    {
                        tcs.TrySetResult(null);
                        return;
                    }
                    await navigation.PushModalAsync(page, false);
                });
            }
            catch
            {
                // A failed push returns null with no fallback UI, unlike ShowInternalAsync.
                return null;
            }

            // This await sits inside the try, so the lock stays held until the picker sets a
            // result.
            return await tcs.Task;
        }
        finally
        {
            _dialogLock.Release();
        }
    }

    private async Task<bool> ShowInternalAsync(string title, string message, string okText, string? cancelText, DialogKind kind)
    {
        await _dialogLock.WaitAsync();
        try
        {
            string? logoSourcePath = null;
            // Failures in the logo lookup are swallowed, so the dialog still opens, just without a
            // logo.
            try
            {
                var response = await _apiService.GetCachedFirmaWelcomeAsync();
                if (response.Success && !string.IsNullOrWhiteSpace(response.LogoFilePath) && File.Exists(response.LogoFilePath))
                {
                    logoSourcePath = response.LogoFilePath;
                }
            }
            catch
            {
            }

            var tcs = new TaskCompletionSource<bool>();
            var page = new ThemedDialogPage(title, message, okText, cancelText, kind, logoSourcePath, tcs);

            var pushFailed = false;
            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var navigation = Shell.Current?.Navigation ?? Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
                    if (navigation == null)
                    {
                        // With no navigation available, nothing is shown and the result is false.
                        tcs.TrySetResult(false);
                        return;
                    }

                    await navigation.PushModalAsync(page, false);
                });
            }
            catch
            {
                pushFailed = true;
            }

            // If the modal push threw, this falls back to DisplayAlert on the first window's page.
            // With no cancelText, it shows one button and returns true after it is pressed;
            // otherwise it returns the user's choice. If the fallback also fails, the result is
            // false.
            if (pushFailed)
            {
                try
                {
                    var app = Application.Current;
                    Page? rootPage = null;
                    if (app is not null)
                    {
                        rootPage = app.Windows.FirstOrDefault()?.Page;
                    }

                    if (rootPage is not null)
                    {
                        if (cancelText is null)
                        {
                            await rootPage.DisplayAlert(title, message, okText);
                            return true;
                        }

                        return await rootPage.DisplayAlert(title, message, okText, cancelText);
                    }
                }
                catch
                {
                }

                return false;
            }

            return await tcs.Task;
        }
        finally
        {
            _dialogLock.Release();
        }
    }
}
