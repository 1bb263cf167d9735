/*
 * Shows one button for each item and completes the caller's TaskCompletionSource with the tapped
 * item's zero-based index, or with null on cancel or back.
 */
namespace SydeVex.Mobil.Pages;

// DialogService.PickIndexAsync'in liste penceresi: seçilen satırın sırasını, vazgeçilirse null döner.
public partial class ThemedPickerPage : ContentPage
{
    private readonly TaskCompletionSource<int?> _tcs;

    public ThemedPickerPage(string title, IReadOnlyList<string> items, string cancelText, TaskCompletionSource<int?> tcs)
    {
        InitializeComponent();
        _tcs = tcs;
        TitleLabel.Text = title;
        CancelButton.Text = cancelText;

        for (var i = 0; i < items.Count; i++)
        {
            // Copies i for the lambda: the for variable is shared by all iterations, so capturing
            // i directly would give every button the value items.Count.
            var index = i;
            var button = new Button
            {
                Text = items[i],
                HeightRequest = 44,
                CornerRadius = 10,
                BackgroundColor = (Color)Application.Current!.Resources["PrimaryLight"],
                TextColor = (Color)Application.Current!.Resources["Gray900"]
            };
            button.Clicked += async (_, _) => await CloseAsync(index);
            ItemsStack.Children.Add(button);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync(null);
        // Returning true stops the default back navigation; CloseAsync pops the page itself and
        // reports null.
        return true;
    }

    private async void OnCancelClicked(object? sender, EventArgs e) => await CloseAsync(null);

    private async Task CloseAsync(int? index)
    {
        // Pops only when this page is on top of the modal stack, so a second close, such as a back
        // press after a tap, pops no other page; TrySetResult keeps only the first result.
        if (Navigation.ModalStack.Count > 0 && Navigation.ModalStack.Last() == this)
            await Navigation.PopModalAsync(false);
        _tcs.TrySetResult(index);
    }
}
