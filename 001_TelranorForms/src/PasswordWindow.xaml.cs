using System.Windows;

namespace Telranor.Forms
{
    // Asks for a password; DialogResult is true only when the typed password matches Password.
    public partial class PasswordWindow : Window
    {
        public string Prompt
        {
            get { return _promptTextBlock.Text; }
            set { _promptTextBlock.Text = value; }
        }

        public string Password { get; set; }

        public PasswordWindow()
        {
            InitializeComponent();
            Loaded += (sender, e) => _passwordControl.Focus();
        }

        private void _okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = _passwordControl.Password == Password;
        }
    }
}
