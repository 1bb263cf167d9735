using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls.Shapes;
using SydeVex.Mobil.Helpers;
using SydeVex.Mobil.Models;
using SydeVex.Mobil.Services;

namespace SydeVex.Mobil.Pages;

public partial class BildirimGecmisiPage : ContentPage
{
    private const int PageSize = 5;
    private int _currentPage = 1;
    private int _totalCount = 0;
    private string _statusFilter = "";
    private readonly List<BildirimOzeti> _allItems = [];

    private Border BackButton;
    private Entry FilterEntry;
    private Border RefreshButton;
    private HorizontalStackLayout StatusChipsContainer;
    private Border ChipTumu;
    private Border ChipBekliyor;
    private Border ChipSunucuda;
    private Border ChipTamamlandi;
    private Border ChipHata;
    private HorizontalStackLayout Loading;
    private ActivityIndicator LoadingSpinner;
    private Label StatusLabel;
    private CollectionView ItemsCollection;
    private Button PrevButton;
    private Label PageLabel;
    private Button NextButton;

    public BildirimGecmisiPage()
    {
        InitializeComponent();
    }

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
            Children = { LoadingSpinner, StatusLabel }
        };

        var topSection = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { searchCard, chipScroll, Loading }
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
        return Application.Current!.Resources[key];
    }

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
        var tap = new TapGestureRecognizer { CommandParameter = status };
        tap.Tapped += OnStatusChipTapped;
        chip.GestureRecognizers.Add(tap);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _currentPage = 1;
        _statusFilter = "";
        UpdateChipActive(ChipTumu);
        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        ItemsCollection.ItemsSource = null;
        Loading.IsVisible = true;

        var deviceId = PreferencesHelper.DeviceId;
        if (string.IsNullOrEmpty(deviceId))
        {
            Loading.IsVisible = false;
            StatusLabel.Text = "⚠ Cihaz kaydı bulunamadı.";
            ItemsCollection.ItemsSource = new List<BildirimOzeti>();
            return;
        }

        var result = await ApiService.GetNotificationsAsync(deviceId, _currentPage, PageSize, _statusFilter);
        if (result != null)
        {
            _totalCount = result.TotalCount;
            _allItems.Clear();
            _allItems.AddRange(result.Items);
            StatusLabel.Text = $"{_totalCount} kayıt bulundu";
            ItemsCollection.ItemsSource = _allItems;
            UpdatePaginator();
        }
        else
        {
            StatusLabel.Text = "⚠ Bildirimler yüklenirken hata oluştu.";
            ItemsCollection.ItemsSource = new List<BildirimOzeti>();
            _totalCount = 0;
            UpdatePaginator();
        }

        Loading.IsVisible = false;
    }

    private async void OnBackClicked(object? sender, TappedEventArgs e)
    {
        await Shell.Current.Navigation.PopAsync();
    }

    private async void OnFilterTextChanged(object? sender, TextChangedEventArgs e)
    {
        _currentPage = 1;
        await LoadDataAsync();
    }

    private async void OnStatusChipTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Border chip && chip.GestureRecognizers.FirstOrDefault() is TapGestureRecognizer tgr)
        {
            _statusFilter = tgr.CommandParameter?.ToString() ?? "";
            UpdateChipActive(chip);
            _currentPage = 1;
            await LoadDataAsync();
        }
    }

    private void UpdateChipActive(Border active)
    {
        ChipTumu.Style = Application.Current?.Resources["StatusChip"] as Style;
        ChipBekliyor.Style = Application.Current?.Resources["StatusChip"] as Style;
        ChipSunucuda.Style = Application.Current?.Resources["StatusChip"] as Style;
        ChipTamamlandi.Style = Application.Current?.Resources["StatusChip"] as Style;
        ChipHata.Style = Application.Current?.Resources["StatusChip"] as Style;

        active.Style = Application.Current?.Resources["StatusChipActive"] as Style;

        // Update label colors
        UpdateChipLabel(ChipTumu, false);
        UpdateChipLabel(ChipBekliyor, false);
        UpdateChipLabel(ChipSunucuda, false);
        UpdateChipLabel(ChipTamamlandi, false);
        UpdateChipLabel(ChipHata, false);
        UpdateChipLabel(active, true);
    }

    private void UpdateChipLabel(Border chip, bool isActive)
    {
        if (chip.Content is Label label)
        {
            label.TextColor = isActive
                ? (Color)(Application.Current?.Resources["White"] ?? Colors.White)
                : (Color)(Application.Current?.Resources["Gray900"] ?? Colors.Black);
        }
    }

    private async void OnRefreshClicked(object? sender, TappedEventArgs e)
    {
        await LoadDataAsync();
    }

    private async void OnPrevClicked(object? sender, EventArgs e)
    {
        if (_currentPage > 1)
        {
            _currentPage--;
            await LoadDataAsync();
        }
    }

    private async void OnNextClicked(object? sender, EventArgs e)
    {
        int totalPages = (_totalCount + PageSize - 1) / PageSize;
        if (_currentPage < totalPages)
        {
            _currentPage++;
            await LoadDataAsync();
        }
    }

    private void UpdatePaginator()
    {
        int totalPages = (_totalCount + PageSize - 1) / PageSize;
        if (totalPages == 0) totalPages = 1;

        PageLabel.Text = $"{_currentPage}/{totalPages}";
        PrevButton.IsEnabled = _currentPage > 1;
        NextButton.IsEnabled = _currentPage < totalPages;
    }
}
