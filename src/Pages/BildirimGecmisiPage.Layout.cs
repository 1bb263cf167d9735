/*
 * Builds the notification history page entirely in code: a header with a back button, then a
 * rounded body. The body's top section holds a search card, status filter chips, a loading row, a
 * status line and a delete-errors button; a list of cards and a paginator follow. User input is
 * routed to the page's handlers: back and refresh taps, filter text changes, chip taps, the delete
 * button, previous/next clicks and card taps. Colors and styles are read by key from the
 * application resource dictionary. Chips report their status string through the tap's
 * CommandParameter, and the "all" chip sends an empty string. List cards bind to
 * BildirimGecmisiItemVm properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls.Shapes;
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Pages;

public partial class BildirimGecmisiPage : ContentPage
{
    /// <summary>
    /// Controls kept as fields so other members of the page can reach them; every one is assigned
    /// in InitializeComponent.
    /// </summary>
    private Border BackButton;
    private Entry FilterEntry;
    private Border RefreshButton;
    private HorizontalStackLayout StatusChipsContainer;
    private Border ChipTumu;
    private Border ChipBekliyor;
    private Border ChipSunucuda;
    private Border ChipTamamlandi;
    private Border ChipHata;
    /// <summary>
    /// Starts hidden and holds only the spinner; StatusLabel is a separate sibling in the top
    /// section, not part of this row.
    /// </summary>
    private HorizontalStackLayout Loading;
    private ActivityIndicator LoadingSpinner;
    private Label StatusLabel;
    private CollectionView ItemsCollection;
    private Button PrevButton;
    private Label PageLabel;
    private Button NextButton;

    /// <summary>
    /// Lets the compiler treat all listed non-nullable fields as assigned once this method returns,
    /// so a constructor calling it gets no uninitialized-field warnings.
    /// </summary>
    [MemberNotNull(nameof(BackButton), nameof(FilterEntry), nameof(RefreshButton), nameof(StatusChipsContainer),
        nameof(ChipTumu), nameof(ChipBekliyor), nameof(ChipSunucuda), nameof(ChipTamamlandi), nameof(ChipHata),
        nameof(Loading), nameof(LoadingSpinner), nameof(StatusLabel), nameof(ItemsCollection),
        nameof(PrevButton), nameof(PageLabel), nameof(NextButton))]
    private void InitializeComponent()
    {
        Shell.SetNavBarIsVisible(this, false);

        // Header
        BackButton = new Border
        {
            BackgroundColor = (Color)GetResource("PrimaryLight"),
            HeightRequest = 40,
            WidthRequest = 44,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = new Image
            {
                Source = ImageSource.FromFile("back_arrow.svg"),
                HeightRequest = 20,
                WidthRequest = 20,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
        var backTap = new TapGestureRecognizer();
        backTap.Tapped += OnBackClicked;
        BackButton.GestureRecognizers.Add(backTap);

        var header = new VerticalStackLayout
        {
            BackgroundColor = (Color)GetResource("Primary"),
            Padding = new Thickness(20, 25, 20, 24),
            Spacing = 12,
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 12,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        BackButton,
                        new VerticalStackLayout
                        {
                            VerticalOptions = LayoutOptions.Center,
                            Spacing = 2,
                            Children =
                            {
                                new Label
                                {
                                    Text = "Bildirim Geçmişi",
                                    TextColor = Colors.White,
                                    FontSize = 20,
                                    FontAttributes = FontAttributes.Bold
                                },
                                new Label
                                {
                                    Text = "Filtreleyin ve sayfa sayfa görüntüleyin",
                                    TextColor = (Color)GetResource("PrimaryLight"),
                                    FontSize = 12
                                }
                            }
                        }
                    }
                }
            }
        };
        Grid.SetRow(header, 0);

        // Search card
        FilterEntry = new Entry
        {
            Placeholder = "Künye, ürün, plaka, TC ara...",
            VerticalOptions = LayoutOptions.Center,
            FontSize = 14,
            BackgroundColor = Colors.Transparent
        };
        FilterEntry.TextChanged += OnFilterTextChanged;
        Grid.SetColumn(FilterEntry, 1);

        RefreshButton = new Border
        {
            BackgroundColor = (Color)GetResource("Primary"),
            StrokeThickness = 0,
            HeightRequest = 36,
            WidthRequest = 36,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = new Label
            {
                Text = "🔄",
                FontSize = 18,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
        var refreshTap = new TapGestureRecognizer();
        refreshTap.Tapped += OnRefreshClicked;
        RefreshButton.GestureRecognizers.Add(refreshTap);
        Grid.SetColumn(RefreshButton, 2);

        var searchCard = new Border
        {
            Style = (Style)GetResource("DashboardCard"),
            Padding = new Thickness(4, 4, 8, 4),
            Content = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label
                    {
                        Text = "🔍",
                        FontSize = 18,
                        VerticalOptions = LayoutOptions.Center,
                        Margin = new Thickness(8, 0, 0, 0)
                    },
                    FilterEntry,
                    RefreshButton
                }
            }
        };

        // Status chips
        ChipTumu = new Border
        {
            Style = (Style)GetResource("StatusChipActive"),
            Padding = new Thickness(12, 6),
            Content = new Label
            {
                Text = "Tümü",
                Style = (Style)GetResource("StatusChipLabelActive")
            }
        };
        AddChipTap(ChipTumu, "");
        ChipBekliyor = CreateStatusChip("Bekliyor", "Bekliyor", Color.FromArgb("#2563EB"));
        ChipSunucuda = CreateStatusChip("Sunucuda", "Sunucuda", Color.FromArgb("#D97706"));
        ChipTamamlandi = CreateStatusChip("Tamamlandi", "Tamamlandı", Color.FromArgb("#059669"));
        ChipHata = CreateStatusChip("Hata", "Hata", Color.FromArgb("#DC2626"));

        StatusChipsContainer = new HorizontalStackLayout
        {
            Spacing = 8,
            Padding = new Thickness(2, 0),
            Children = { ChipTumu, ChipBekliyor, ChipSunucuda, ChipTamamlandi, ChipHata }
        };

        var chipScroll = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = StatusChipsContainer
        };

        // Loading / status line
        LoadingSpinner = new ActivityIndicator
        {
            IsRunning = true,
            HeightRequest = 14,
            WidthRequest = 14,
            Color = (Color)GetResource("Primary")
        };

        StatusLabel = new Label
        {
            Text = "",
            FontSize = 11,
            VerticalOptions = LayoutOptions.Center
        };
        StatusLabel.SetAppThemeColor(Label.TextColorProperty, (Color)GetResource("Gray500"), (Color)GetResource("Gray400"));

        Loading = new HorizontalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(4, 0),
            IsVisible = false,
            Children = { LoadingSpinner }
        };

        var deleteErrorsButton = new Button
        {
            Text = "Hatalıları Sil",
            FontSize = 12,
            HeightRequest = 32,
            Padding = new Thickness(12, 4),
            CornerRadius = 6,
            BackgroundColor = (Color)GetResource("Danger"),
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.End
        };
        deleteErrorsButton.Clicked += OnDeleteErrorsClicked;

        var topSection = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { searchCard, chipScroll, Loading, StatusLabel, deleteErrorsButton }
        };
        Grid.SetRow(topSection, 0);

        // List
        ItemsCollection = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            ItemTemplate = new DataTemplate(new ItemTemplateLoader { root = this }.LoadDataTemplate)
        };
        Grid.SetRow(ItemsCollection, 1);

        // Paginator
        PrevButton = new Button
        {
            Text = "◀",
            Padding = new Thickness(16, 4),
            HeightRequest = 32,
            FontSize = 12,
            CornerRadius = 6
        };
        PrevButton.Clicked += OnPrevClicked;

        PageLabel = new Label
        {
            Text = "1/1",
            VerticalOptions = LayoutOptions.Center,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold
        };
        PageLabel.SetAppThemeColor(Label.TextColorProperty, (Color)GetResource("Gray700"), (Color)GetResource("Gray300"));

        NextButton = new Button
        {
            Text = "▶",
            Padding = new Thickness(16, 4),
            HeightRequest = 32,
            FontSize = 12,
            CornerRadius = 6
        };
        NextButton.Clicked += OnNextClicked;

        var paginator = new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 16,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 8, 0, 12),
            Children = { PrevButton, PageLabel, NextButton }
        };
        Grid.SetRow(paginator, 2);

        // Body
        var body = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(24, 24, 0, 0) },
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)
                },
                Padding = new Thickness(20, 24, 20, 20),
                RowSpacing = 12,
                Children = { topSection, ItemsCollection, paginator }
            }
        };
        body.SetAppThemeColor(VisualElement.BackgroundColorProperty, (Color)GetResource("BgLight"), (Color)GetResource("DarkBg"));
        Grid.SetRow(body, 1);

        Content = new Grid
        {
            BackgroundColor = (Color)GetResource("Primary"),
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            Children = { header, body }
        };
    }

    private static object GetResource(string key)
    {
        // Reads only the application-level dictionary, not page resources. A missing key makes the
        // indexer throw, and the callers' casts throw if the stored value is not a Color or Style.
        return Application.Current!.Resources[key];
    }

    /// <summary>
    /// status is the value the filter receives; text is only what is shown. For example, status
    /// "Tamamlandi" is displayed as "Tamamlandı". Chips made here start with the inactive
    /// StatusChip style, while ChipTumu is built separately with the active style.
    /// </summary>
    private Border CreateStatusChip(string status, string text, Color dotColor)
    {
        var chip = new Border
        {
            Style = (Style)GetResource("StatusChip"),
            Padding = new Thickness(12, 6),
            Content = new HorizontalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    new BoxView
                    {
                        // An 8×8 box with corner radius 4 renders as a round colored dot.
                        WidthRequest = 8,
                        HeightRequest = 8,
                        CornerRadius = new CornerRadius(4),
                        Color = dotColor,
                        VerticalOptions = LayoutOptions.Center
                    },
                    new Label
                    {
                        Text = text,
                        Style = (Style)GetResource("StatusChipLabel")
                    }
                }
            }
        };
        AddChipTap(chip, status);
        return chip;
    }

    private void AddChipTap(Border chip, string status)
    {
        // The status travels as CommandParameter, so one shared handler can tell the chips apart
        // through the tap event's parameter.
        var tap = new TapGestureRecognizer { CommandParameter = status };
        tap.Tapped += OnStatusChipTapped;
        chip.GestureRecognizers.Add(tap);
    }

    // MVVM XAML'deki DataTemplate'in kartı: BildirimGecmisiItemVm'e bağlı, dokununca OnCardTapped.
    private sealed class ItemTemplateLoader
    {
        /// <summary>
        /// Assigned in the object initializer before the DataTemplate ever calls LoadDataTemplate;
        /// the null! only silences the nullable warning.
        /// </summary>
        public BildirimGecmisiPage root = null!;

        /// <summary>
        /// Called by the DataTemplate each time the list needs a new item view, so each call builds
        /// a fresh tree. Bindings resolve against the item the CollectionView sets as
        /// BindingContext. Using nameof keeps binding paths in step with renamed view-model
        /// properties.
        /// </summary>
        public object LoadDataTemplate()
        {
            var urunLabel = new Label
            {
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center
            };
            urunLabel.SetBinding(Label.TextProperty, new Binding(nameof(BildirimGecmisiItemVm.UrunAdiText)));
            urunLabel.SetAppThemeColor(Label.TextColorProperty, (Color)GetResource("Gray900"), (Color)GetResource("White"));

            var statusLabel = new Label { FontSize = 10, FontAttributes = FontAttributes.Bold };
            statusLabel.SetBinding(Label.TextProperty, new Binding(nameof(BildirimGecmisiItemVm.StatusText)));
            // StatusColor drives both the badge text and the accent bar, so one view-model value
            // colors the whole status cue.
            statusLabel.SetBinding(Label.TextColorProperty, new Binding(nameof(BildirimGecmisiItemVm.StatusColor)));

            var statusBadge = new Border
            {
                Padding = new Thickness(6, 2),
                StrokeThickness = 1,
                VerticalOptions = LayoutOptions.Center,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(4) },
                Content = statusLabel
            };
            // The badge's background and outline come from the item, so each status can carry its
            // own palette.
            statusBadge.SetBinding(VisualElement.BackgroundColorProperty, new Binding(nameof(BildirimGecmisiItemVm.StatusBgColor)));
            statusBadge.SetBinding(Border.StrokeProperty, new Binding(nameof(BildirimGecmisiItemVm.StatusBorderColor)));

            var topRow = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 8
            };
            topRow.Add(urunLabel, 0, 0);
            topRow.Add(statusBadge, 1, 0);

            // Four equal star columns split the row width evenly, whatever the length of each
            // value.
            var infoRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 6
            };
            infoRow.Add(InfoCell("products.png", nameof(BildirimGecmisiItemVm.MalinMiktariText)), 0, 0);
            infoRow.Add(InfoCell("amount.png", nameof(BildirimGecmisiItemVm.BirimFiyatText)), 1, 0);
            // "#" is a marker InfoCell recognizes: it draws a bold text glyph instead of loading
            // an image file.
            infoRow.Add(InfoCell("#", nameof(BildirimGecmisiItemVm.KunyeNoText)), 2, 0);
            infoRow.Add(InfoCell("calendar.png", nameof(BildirimGecmisiItemVm.TarihText)), 3, 0);

            var errorLabel = new Label
            {
                FontSize = 11,
                TextColor = Color.FromArgb("#B91C1C"),
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            errorLabel.SetBinding(Label.TextProperty, new Binding(nameof(BildirimGecmisiItemVm.HataMesaji)));
            var errorBox = new Border
            {
                BackgroundColor = Color.FromArgb("#FEF2F2"),
                Stroke = Color.FromArgb("#FECACA"),
                StrokeThickness = 1,
                Padding = new Thickness(8, 6),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6) },
                Content = errorLabel
            };
            // The error box is collapsed unless HasError is true, so cards without an error keep a
            // compact height.
            errorBox.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(BildirimGecmisiItemVm.HasError)));

            var accentBar = new BoxView();
            accentBar.SetBinding(BoxView.ColorProperty, new Binding(nameof(BildirimGecmisiItemVm.StatusColor)));

            // A fixed 5-unit column holds the accent bar, which stretches to the card's full
            // height.
            var cardGrid = new Grid { ColumnDefinitions = { new ColumnDefinition(5), new ColumnDefinition(GridLength.Star) } };
            cardGrid.Add(accentBar, 0, 0);
            cardGrid.Add(new VerticalStackLayout
            {
                Padding = new Thickness(10, 8),
                Spacing = 6,
                Children = { topRow, infoRow, errorBox }
            }, 1, 0);

            var card = new Border
            {
                StrokeThickness = 1,
                Padding = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
                Content = cardGrid
            };
            card.SetAppThemeColor(Border.StrokeProperty, (Color)GetResource("Gray200"), (Color)GetResource("Gray700"));
            card.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, (Color)GetResource("DarkCard"));
            var tap = new TapGestureRecognizer();
            // Every card shares the page's OnCardTapped handler; the sender is the card Border,
            // which inherits the item's BindingContext.
            tap.Tapped += root.OnCardTapped;
            card.GestureRecognizers.Add(tap);

            // The outer grid's bottom padding of 8 is the only spacing between cards, since the
            // CollectionView sets no item spacing.
            return new Grid { Padding = new Thickness(0, 0, 0, 8), Children = { card } };
        }

        private static HorizontalStackLayout InfoCell(string icon, string path)
        {
            var value = new Label { FontSize = 11, VerticalOptions = LayoutOptions.Center };
            value.SetBinding(Label.TextProperty, new Binding(path));
            value.SetAppThemeColor(Label.TextColorProperty, (Color)GetResource("Gray700"), (Color)GetResource("Gray300"));
            // Any icon value other than "#" is used directly as an image source string, for
            // example "calendar.png".
            View iconView = icon == "#"
                ? new Label { Text = "#", FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = (Color)GetResource("Primary"), VerticalOptions = LayoutOptions.Center }
                : new Image { Source = icon, HeightRequest = 14, WidthRequest = 14, VerticalOptions = LayoutOptions.Center };
            return new HorizontalStackLayout { Spacing = 3, Children = { iconView, value } };
        }
    }
}
