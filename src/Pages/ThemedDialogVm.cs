/*
 * Holds the display text and colors for a themed dialog, all fixed once in the constructor from
 * the caller's strings and a DialogKind.
 */
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Pages;

public sealed class ThemedDialogVm
{
    public string TitleText { get; }
    public string MessageText { get; }
    public string OkText { get; }
    public string CancelText { get; }
    public bool HasCancel { get; }
    public Color HeaderBackground { get; }
    public Color OkBackground { get; }

    public ThemedDialogVm(string title, string message, string okText, string? cancelText, DialogKind kind)
    {
        TitleText = title;
        MessageText = message;
        OkText = okText;
        // A null cancel label becomes empty, so CancelText is never null.
        CancelText = cancelText ?? string.Empty;
        // Whitespace counts as absent, e.g. "  " gives HasCancel false while CancelText keeps the
        // spaces.
        HasCancel = !string.IsNullOrWhiteSpace(cancelText);

        // Confirm and any unlisted kind get the same header color.
        HeaderBackground = kind switch
        {
            DialogKind.Success => Color.FromArgb("#059669"),
            DialogKind.Warning => Color.FromArgb("#F59E0B"),
            DialogKind.Error => Color.FromArgb("#DC2626"),
            DialogKind.Confirm => Color.FromArgb("#2563EB"),
            _ => Color.FromArgb("#2563EB")
        };

        // Same per-kind mapping as the header, so the OK button matches it.
        OkBackground = kind switch
        {
            DialogKind.Success => Color.FromArgb("#059669"),
            DialogKind.Warning => Color.FromArgb("#F59E0B"),
            DialogKind.Error => Color.FromArgb("#DC2626"),
            DialogKind.Confirm => Color.FromArgb("#2563EB"),
            _ => Color.FromArgb("#2563EB")
        };
    }
}
