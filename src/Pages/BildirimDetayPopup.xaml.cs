/*
 * Shows one history entry as a modal page and tells a caller when it closes. The constructor takes
 * the entry and a TaskCompletionSource, binds the page to itself and fills the layout in order:
 * header labels, then one detail row for each field with a value, then an error box if the entry
 * has one. Both close paths, the button and a background tap, go through ClosePopup. ClosePopup
 * pops the modal and completes the source, so the caller's await ends.
 */
using SydeVex.Mobil.Behaviors;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;

namespace SydeVex.Mobil.Pages;

public partial class BildirimDetayPopup : ContentPage
{
    /// <summary>
    /// The caller owns this and awaits its Task. Only ClosePopup completes it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs;
    private readonly BildirimGecmisiItemVm _item;

    public Color StatusColor { get; }

    public BildirimDetayPopup(BildirimGecmisiItemVm item, TaskCompletionSource<bool> tcs)
    {
        _item = item;
        _tcs = tcs;
        // Assigned before BindingContext is set. The property is get-only and raises no change
        // notification, so any binding reads this value once.
        StatusColor = item.StatusColor;

        BindingContext = this;

        InitializeComponent();
        // Runs after InitializeComponent because it writes to named elements such as UrunLabel and
        // DetailsStack, which exist only after that call.
        PopulateDetails();
    }

    private void PopulateDetails()
    {
        // Header labels
        UrunLabel.Text = _item.UrunAdiText;
        StatusLabel.Text = _item.StatusText;
        KunyeLabel.Text = "#" + _item.KunyeNoText;
        KunyeLabel.TextColor = StatusColor;

        // Detail rows
        var rows = new List<(string Label, string Value, string Icon)>
        {
            ("Tarih", _item.TarihText, "calendar.png"),
            ("Miktar", _item.MalinMiktariText, "products.png"),
            ("Kalan Miktar", _item.KalanMiktarText, "products.png"),
            ("Birim Fiyat", _item.BirimFiyatText, "amount.png"),
            ("Ürün Cinsi", _item.UrunCinsiText, ""),
            ("Ürün Türü", _item.MalinTuruText, ""),
            ("Bildirim Yöntemi", _item.BildirimYontemiText, ""),
            ("Üretici", _item.UreticiText, ""),
            ("Araç Plaka", _item.AracPlakaNoText, ""),
        };

        foreach (var (label, value, icon) in rows)
        {
            // Skips values that are null, blank or the "-" placeholder, so an entry with no plate
            // number gets no empty Araç Plaka row. The list order is the display order.
            if (string.IsNullOrWhiteSpace(value) || value == "-") continue;
            DetailsStack.Children.Add(CreateDetailRow(label, value, icon));
        }

        // Error section
        if (_item.HasError && !string.IsNullOrWhiteSpace(_item.HataMesaji))
        {
            // Added after all detail rows, and only when HasError is set and HataMesaji has text.
            // If the flag is set but the message is empty, nothing is shown.
            var errorBorder = new Border
            {
                BackgroundColor = Color.FromArgb("#FEF2F2"),
                Stroke = Color.FromArgb("#FECACA"),
                StrokeThickness = 1,
                Padding = new Thickness(12, 10),
                Margin = new Thickness(0, 4, 0, 0),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Content = new VerticalStackLayout
                {
                    Spacing = 4,
                    Children =
                    {
                        new Label
                        {
                            Text = "Hata Mesajı",
                            FontSize = 11,
                            FontAttributes = FontAttributes.Bold,
                            TextColor = Color.FromArgb("#DC2626")
                        },
                        new Label
                        {
                            Text = _item.HataMesaji,
                            FontSize = 12,
                            TextColor = Color.FromArgb("#B91C1C"),
                            LineBreakMode = LineBreakMode.WordWrap
                        }
                    }
                }
            };
            DetailsStack.Children.Add(errorBorder);
        }
    }

    /// <summary>
    /// Builds a two-column Grid. The Auto column holds a 110-wide stack with an optional 16x16 icon
    /// and the caption. The Star column holds the bold value, aligned to the right.
    /// </summary>
    private View CreateDetailRow(string label, string value, string iconSource)
    {
        // Two-column layout: label+icon (left), value (right)
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 10,
            Padding = new Thickness(0, 4)
        };

        // The theme is read once, when the row is built, so rows keep their colors if the theme
        // changes while the page is open. With no current Application, the light colors are used.
        var labelColor = (Application.Current?.RequestedTheme == AppTheme.Dark)
            ? Color.FromArgb("#9CA3AF") : Color.FromArgb("#6B7280");
        var valueColor = (Application.Current?.RequestedTheme == AppTheme.Dark)
            ? Colors.White : Color.FromArgb("#111827");

        // Left column: icon + label
        var labelStack = new HorizontalStackLayout
        {
            Spacing = 6,
            WidthRequest = 110
        };
        // When the icon string is empty, the row gets only the caption.
        if (!string.IsNullOrEmpty(iconSource))
        {
            labelStack.Add(new Image
            {
                Source = iconSource,
                HeightRequest = 16,
                WidthRequest = 16,
                VerticalOptions = LayoutOptions.Center
            });
        }
        labelStack.Add(new Label
        {
            Text = label,
            FontSize = 12,
            TextColor = labelColor,
            VerticalOptions = LayoutOptions.Center
        });
        grid.Add(labelStack, 0, 0);

        // Right column: value
        var valueLabel = new Label
        {
            Text = value,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = valueColor,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End,
            HorizontalTextAlignment = TextAlignment.End
        };
        grid.Add(valueLabel, 1, 0);

        return grid;
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        // Only the close button animates; a background tap closes with no visual feedback.
        if (sender is View v) v.AnimateTap();
        await ClosePopup();
    }

    private async void OnBackgroundTapped(object? sender, TappedEventArgs e)
    {
        await ClosePopup();
    }

    private async Task ClosePopup()
    {
        // Errors from popping are swallowed. The finally block still completes the source, so the
        // caller is never left waiting. TrySetResult means a second close, such as the button and
        // the background both being tapped, does not throw.
        try
        {
            // Uses Shell navigation if there is a Shell, otherwise the first window's page. If
            // neither exists, nothing is popped, but the source is still completed.
            var nav = Shell.Current?.Navigation ?? Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
            if (nav != null)
            {
                // Passing false pops the page without an animation.
                await nav.PopModalAsync(false);
            }
        }
        catch { }
        finally
        {
            // Unblock the awaiter
            _tcs.TrySetResult(true);
        }
    }
}
