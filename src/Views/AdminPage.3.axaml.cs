using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Views;

public partial class AdminPage : UserControl
{
    public AdminPage()
    {
        // Loads AdminPage.axaml; its bindings expect an AdminViewModel DataContext, which is not
        // set here.
        InitializeComponent();
    }
}
