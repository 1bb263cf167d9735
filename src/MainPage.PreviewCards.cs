/*
 * Builds a tappable preview card for one local record of type BildirimGecmisLocal: a rounded
 * border holding a thin status-coloured accent bar, the product name, a status badge, quantity, an
 * optional price, a local timestamp and an optional künye number. The raw SyncStatus is first
 * turned into a display word by NormalizeSyncStatus, and that word picks a colour triple from
 * GetStatusColors, so the accent bar, badge text, badge fill and badge border all agree. Light and
 * dark colours are read from Application.Current once, while the card is built, and stored as
 * fixed values, so an existing card keeps the colours of the theme it was built under.
 */
using SydeVex.Mobil.Behaviors;
using SydeVex.Mobil.Data;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace SydeVex.Mobil;

public partial class MainPage : ContentPage
{
    private Border CreateBildirimPreviewCard(BildirimGecmisLocal bildirim, string urunAdi)
    {
        // Normalizing must come first because GetStatusColors matches only display words. For
        // example, a raw "2" becomes "Tamamlandi" and gets the green triple, whereas the bare code
        // would fall through to the blue default.
        string displayStatus = NormalizeSyncStatus(bildirim.SyncStatus);
        var (statusColor, statusBg, statusBorder) = GetStatusColors(displayStatus);

        var card = new Border
        {
            Padding = 0,
            StrokeThickness = 1,
            Stroke = Application.Current?.RequestedTheme == AppTheme.Dark 
                ? Color.FromArgb("#374151") 
                : Color.FromArgb("#E5E7EB"),
            BackgroundColor = Application.Current?.RequestedTheme == AppTheme.Dark 
                ? Color.FromArgb("#1F2937") 
                : Colors.White,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Shadow = new Shadow
            {
                Brush = Brush.Black,
                Offset = new Point(0, 2),
                Radius = 4,
                Opacity = 0.05f
            }
        };

        var tapGesture = new TapGestureRecognizer();
        // The handler only plays the tap animation on the sender. Nothing is selected or opened
        // from here.
        tapGesture.Tapped += async (s, e) =>
        {
            if (s is View view)
            {
                await view.AnimateTapAsync();
            }
        };
        card.GestureRecognizers.Add(tapGesture);

        // Column 0 is a fixed 5-unit strip for the accent bar, and the star column gives the rest
        // of the width to the content.
        var mainGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection 
            { 
                new ColumnDefinition { Width = 5 }, 
                new ColumnDefinition { Width = GridLength.Star } 
            }
        };

        var accentBar = new BoxView { Color = statusColor };
        mainGrid.Add(accentBar, 0, 0);

        var contentStack = new VerticalStackLayout { Padding = 12, Spacing = 6 };

        // The name takes the star column so a long product name is cut by TailTruncation instead
        // of pushing the badge out. The badge's Auto column is sized to its own text.
        var topRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 8
        };

        var urunLabel = new Label
        {
            Text = urunAdi,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = Application.Current?.RequestedTheme == AppTheme.Dark 
                ? Colors.White 
                : Color.FromArgb("#111827"),
            LineBreakMode = LineBreakMode.TailTruncation
        };
        topRow.Add(urunLabel, 0, 0);

        var statusBadge = new Border
        {
            BackgroundColor = statusBg,
            Stroke = statusBorder,
            StrokeThickness = 1,
            Padding = new Thickness(6, 2),
            VerticalOptions = LayoutOptions.Start,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Content = new Label
            {
                Text = displayStatus,
                FontSize = 10,
                FontAttributes = FontAttributes.Bold,
                TextColor = statusColor
            }
        };
        topRow.Add(statusBadge, 1, 0);
        contentStack.Add(topRow);

        var infoRow = new HorizontalStackLayout { Spacing = 12 };

        var miktarStack = new HorizontalStackLayout { Spacing = 4 };
        miktarStack.Add(new Image { Source = "products.png", HeightRequest = 14, WidthRequest = 14, VerticalOptions = LayoutOptions.Center });
        // The N2 format always shows two decimals using the current culture's separators, so
        // 1234.5 appears as "1,234.50" in en-US.
        miktarStack.Add(new Label 
        { 
            Text = $"{bildirim.MalinMiktari:N2}", 
            FontSize = 11,
            TextColor = Application.Current?.RequestedTheme == AppTheme.Dark 
                ? Color.FromArgb("#9CA3AF") 
                : Color.FromArgb("#6B7280"),
            VerticalOptions = LayoutOptions.Center 
        });
        infoRow.Add(miktarStack);

        // The price row appears only for a positive price. Zero or a negative price hides it,
        // while quantity and date are always shown.
        if (bildirim.MalinSatisFiyat > 0)
        {
            var fiyatStack = new HorizontalStackLayout { Spacing = 4 };
            fiyatStack.Add(new Image { Source = "amount.png", HeightRequest = 14, WidthRequest = 14, VerticalOptions = LayoutOptions.Center });
            fiyatStack.Add(new Label 
            { 
                Text = $"{bildirim.MalinSatisFiyat:N2} ₺", 
                FontSize = 11,
                TextColor = Application.Current?.RequestedTheme == AppTheme.Dark 
                    ? Color.FromArgb("#9CA3AF") 
                    : Color.FromArgb("#6B7280"),
                VerticalOptions = LayoutOptions.Center 
            });
            infoRow.Add(fiyatStack);
        }

        var tarihStack = new HorizontalStackLayout { Spacing = 4 };
        tarihStack.Add(new Image { Source = "calendar.png", HeightRequest = 14, WidthRequest = 14, VerticalOptions = LayoutOptions.Center });
        // The date is converted to local time and shown as day.month and 24-hour time with no
        // year, for example 05.03 14:30.
        tarihStack.Add(new Label 
        { 
            Text = $"{bildirim.OlusturmaTarihi.ToLocalTime():dd.MM HH:mm}", 
            FontSize = 11,
            TextColor = Application.Current?.RequestedTheme == AppTheme.Dark 
                ? Color.FromArgb("#9CA3AF") 
                : Color.FromArgb("#6B7280"),
            VerticalOptions = LayoutOptions.Center
        });
        infoRow.Add(tarihStack);

        contentStack.Add(infoRow);

        // The künye line is added only when the number is present and greater than zero, so null,
        // 0 and negative values leave it out.
        if (bildirim.KunyeNo.HasValue && bildirim.KunyeNo.Value > 0)
        {
            contentStack.Add(new Label
            {
                Text = $"🏷️ Künye: {bildirim.KunyeNo}",
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#059669")
            });
        }

        mainGrid.Add(contentStack, 1, 0);
        card.Content = mainGrid;

        return card;
    }

    /// <summary>
    /// Null, empty and whitespace statuses all count as "Bekliyor". The codes "0" to "3" map to
    /// display words, and any other string passes through unchanged, so an already readable status
    /// is kept as it is.
    /// </summary>
    private static string NormalizeSyncStatus(string status)
    {
        if (string.IsNullOrWhiteSpace(status))
            return "Bekliyor";

        return status switch
        {
            "0" => "Bekliyor",
            "1" => "Sunucuda",
            "2" => "Tamamlandi",
            "3" => "Hata",
            _ => status
        };
    }

    /// <summary>
    /// The tuple order is text, background, border. Every status not listed, including "Bekliyor"
    /// and unknown pass-through strings, gets the blue default.
    /// </summary>
    private static (Color text, Color bg, Color border) GetStatusColors(string status)
    {
        return status switch
        {
            "Sunucuda" => (Color.FromArgb("#d97706"), Color.FromArgb("#fffbeb"), Color.FromArgb("#fcd34d")),
            "Tamamlandi" => (Color.FromArgb("#059669"), Color.FromArgb("#d1fae5"), Color.FromArgb("#6ee7b7")),
            "Hata" => (Color.FromArgb("#dc2626"), Color.FromArgb("#fee2e2"), Color.FromArgb("#fca5a5")),
            _ => (Color.FromArgb("#2563eb"), Color.FromArgb("#dbeafe"), Color.FromArgb("#93c5fd"))
        };
    }
}
