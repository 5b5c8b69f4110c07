using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;
using System.Windows.Input;

namespace Cynovik.RemoteManager.Views
{
    /// <summary>
    /// Dialog for renaming a group. Opens with the group's current name pre-filled in an
    /// editable text box.
    ///
    /// OK and Enter go through the shared group-name validation
    /// (<see cref="ApiInputPolicy.ValidateGroupName"/>) —
    /// Close(null) on Cancel, Close(text) on a valid Enter/OK. An empty/invalid name shows
    /// an inline message and stays open for correction instead.
    /// </summary>
    public partial class RenameGroupDialog : Window
    {
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        public RenameGroupDialog() : this("", "") { }

        public RenameGroupDialog(string currentName, string title)
        {
            InitializeComponent();

            Title = string.IsNullOrWhiteSpace(title) ? "Rename Group" : title;
            NameBox.Text = currentName ?? "";

            OkCommand = new RelayCommand(CloseWithResult);
            CancelCommand = new RelayCommand(() => Close(null));

            // The Enter and Escape key bindings in the XAML resolve OkCommand and CancelCommand
            // against this window, so both commands must be set first.
            DataContext = this;
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            NameBox.Focus();
            // Puts the caret after the prefilled name; a null Text gives index 0.
            NameBox.CaretIndex = NameBox.Text?.Length ?? 0;
        }

        private void OnOk(object sender, RoutedEventArgs e) => CloseWithResult();
        private void OnCancel(object sender, RoutedEventArgs e) => Close(null);

        private void CloseWithResult()
        {
            var trimmed = NameBox.Text?.Trim();
            var validationError = ApiInputPolicy.ValidateGroupName(trimmed);
            if (validationError != null)
            {
                ValidationMessage.Text = validationError;
                ValidationMessage.IsVisible = true;
                // Keeps the dialog open and returns focus so the name can be corrected.
                NameBox.Focus();
                return;
            }
            // The caller receives the trimmed name, not the raw box text.
            Close(trimmed);
        }
    }
}
