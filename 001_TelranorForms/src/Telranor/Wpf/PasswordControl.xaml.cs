/*
 * Password entry that switches between a masked PasswordBox and a plain TextBox. The toggle
 * button's handlers call ShowPassword, which makes one box visible, hides the other and copies the
 * text across, so the visible box holds the current value. Password, Focus and SelectAll act on
 * whichever box is visible.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telranor.Wpf
{
    public partial class PasswordControl : UserControl
    {
        /// <summary>
        /// The getter reads the visible box. The setter writes only the PasswordBox, and the
        /// TextBox receives that value the next time ShowPassword(true) copies it.
        /// </summary>
        public string Password
        {
            get { return GetPassword(); }
            set { SetPassword(value); }
        }

        public PasswordControl()
        {
            InitializeComponent();
        }

        private void SetPassword(string password)
        {
            _passwordPasswordBox.Password = password;
        }

        private string GetPassword()
        {
            if (_passwordPasswordBox.Visibility == Visibility.Visible)
            {
                return _passwordPasswordBox.Password;
            }
            return _passwordTextBox.Text;
        }

        /// <summary>
        /// Declared with new, so it replaces UIElement.Focus only when called through a
        /// PasswordControl reference.
        /// </summary>
        public new void Focus()
        {
            if (_passwordPasswordBox.Visibility == Visibility.Visible)
            {
                _passwordPasswordBox.Focus();
                return;
            }
            _passwordTextBox.Focus();
        }

        public void SelectAll()
        {
            if (_passwordPasswordBox.Visibility == Visibility.Visible)
            {
                _passwordPasswordBox.SelectAll();
                return;
            }
            _passwordTextBox.SelectAll();
        }

        private void _showPasswordToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            ShowPassword(true);
        }

        private void _showPasswordToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            ShowPassword(false);
        }

        private void ShowPassword(bool show)
        {
            // Uses Hidden rather than Collapsed, so the inactive box keeps its layout space.
            _passwordPasswordBox.Visibility = show ? Visibility.Hidden : Visibility.Visible;
            _passwordTextBox.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            if (show)
            {
                _passwordTextBox.Text = _passwordPasswordBox.Password;
                // Puts the caret at the end so typing continues after the existing text.
                _passwordTextBox.CaretIndex = _passwordTextBox.Text.Length;
                _passwordTextBox.Focus();
                return;
            }
            _passwordPasswordBox.Password = _passwordTextBox.Text;
            _passwordPasswordBox.Focus();
        }
    }
}
