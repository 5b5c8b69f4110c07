namespace Cynovik.RemoteManager.Views {
    using Avalonia.Controls;

    public partial class MainWindow : Window {
    }
}
