/*
 * Builds the shell from XAML and registers two page routes so navigation can target them by name.
 */
using Microsoft.Maui.Controls;

namespace SydeVex.Mobil
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();

            Routing.RegisterRoute("BildirimPage", typeof(Pages.BildirimPage));
            Routing.RegisterRoute("BildirimGecmisiPage", typeof(Pages.BildirimGecmisiPage));
        }
    }
}
