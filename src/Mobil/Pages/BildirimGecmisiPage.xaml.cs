/*
 * MAUI page whose XAML bindings draw their data from the view model passed into its constructor.
 */
using SydeVex.Mobil.Services;
using Microsoft.Maui.Graphics;

namespace SydeVex.Mobil.Pages;

public partial class BildirimGecmisiPage : ContentPage
{
    public BildirimGecmisiPage(BildirimGecmisiViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
