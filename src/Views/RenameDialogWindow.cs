using System.Windows;
using System.Windows.Controls;

namespace WinBins.Views
{
    /// <summary>
    /// A ContentDialogWindow with one text box under the prompt: Enter or OK returns true, Esc or
    /// Cancel false. Used for profile names and for a snippet's label and content.
    /// </summary>
    public class RenameDialogWindow : ContentDialogWindow
    {
        protected readonly TextBox InputBox;

        public RenameDialogWindow(string title, string prompt, string initialText = "")
            : base(title, prompt, "OK", "Cancel")
        {
            // The callers set only the Owner, so the dialog centres itself on it here.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            InputBox = FluentTheme.CreateTextBox(initialText);
            InputBox.Margin = new Thickness(0, 14, 0, 0);
            BodyPanel.Children.Add(InputBox);

            // The caret starts in the box with any given text selected, so typing replaces it.
            Loaded += (_, __) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };
        }

        /// <summary>
        /// The text exactly as typed, not trimmed: a snippet's content may be only blanks, and the
        /// callers that need a trimmed name trim it themselves.
        /// </summary>
        public string ResultText => InputBox.Text;
    }
}
