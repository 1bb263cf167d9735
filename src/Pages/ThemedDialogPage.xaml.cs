/*
 * Shows a modal dialog built from the constructor's texts, kind and optional logo, and reports the
 * user's choice through the caller's TaskCompletionSource. OK gives true and cancel gives false;
 * the back button gives one of the two. Each of these paths goes through CloseAsync, which pops
 * this page and then lets Complete set the result once.
 */
using System.Threading.Tasks;
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Pages;

public partial class ThemedDialogPage
{
    private readonly TaskCompletionSource<bool> _tcs;
    /// <summary>
    /// Makes sure the result is set only once, even if OK, cancel and back are triggered in quick
    /// succession.
    /// </summary>
    private bool _completed;
    private readonly bool _hasCancel;

    public ThemedDialogPage(string title, string message, string okText, string cancelText,
                            DialogKind kind, string? logoPath, TaskCompletionSource<bool> tcs)
    {
        InitializeComponent();

        _tcs = tcs;
        // Cancel text that is empty or only whitespace means there is no cancel option, which also
        // changes what the back button does and how the OK button is laid out.
        _hasCancel = !string.IsNullOrWhiteSpace(cancelText);

        BindingContext = new ThemedDialogVm(title, message, okText, cancelText, kind);

        // Logo varsa onu göster, yoksa icon göster
        if (!string.IsNullOrWhiteSpace(logoPath))
        {
            try
            {
                LogoImage.Source = ImageSource.FromFile(logoPath);
                LogoImage.IsVisible = true;
                LogoBadge.IsVisible = true;
                IconLabel.IsVisible = false;
            }
            catch
            {
                // If loading the logo throws, the dialog falls back to the icon for its kind.
                ApplyIcon(kind);
            }
        }
        else
        {
            ApplyIcon(kind);
        }

        // Cancel yoksa OK tüm genişliği kaplasın
        if (!_hasCancel)
        {
            Grid.SetColumn(OkButton, 0);
            Grid.SetColumnSpan(OkButton, 2);
        }
    }

    private void ApplyIcon(DialogKind kind)
    {
        LogoBadge.IsVisible = false;
        LogoImage.IsVisible = false;
        IconLabel.IsVisible = true;
        IconLabel.Text = kind switch
        {
            DialogKind.Success => "✓",
            DialogKind.Warning => "!",
            DialogKind.Error => "✕",
            DialogKind.Confirm => "?",
            _ => "i",
        };
    }

    /// <summary>
    /// Returning true consumes the back press. With a cancel option, back means cancel (false);
    /// otherwise it acknowledges the dialog (true).
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // Donanım geri tuşu = Tamam / iptal davran.
        if (_hasCancel)
        {
            _ = CloseAsync(false);
        }
        else
        {
            _ = CloseAsync(true);
        }
        return true;
    }

    private async void OnOkClicked(object? sender, EventArgs e)
    {
        await CloseAsync(true);
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await CloseAsync(false);
    }

    private async Task CloseAsync(bool result)
    {
        try
        {
            var nav = Navigation;
            // Pops only when this page is the top modal, so a dialog that is already gone or
            // covered by another modal never pops a different page.
            if (nav.ModalStack.Count > 0 && nav.ModalStack.Last() == this)
            {
                await nav.PopModalAsync(animated: false);
            }
        }
        catch
        {
        }
        // Still runs after a failed pop, so the awaiting caller's task gets completed.
        Complete(result);
    }

    private void Complete(bool result)
    {
        if (_completed)
        {
            return;
        }
        _completed = true;
        // TrySetResult does not throw if the task was already completed elsewhere.
        _tcs.TrySetResult(result);
    }
}
