/*
 * Binds the given list to the list view; after the dialog closes with true, the caller reads the
 * choice from SelectedForm.
 */
using System.Collections.Generic;
using System.Windows;
using Telranor.Forms.Telbevo;

namespace Telranor.Forms
{
    // Lists the recent TelbeVo forms; OK returns the selected one in SelectedForm.
    public partial class RecentFormsWindow : Window
    {
        public FormInfo SelectedForm
        {
            // This is null when no row is selected, because OK closes the dialog without checking
            // for a selection.
            get { return _formsListView.SelectedItem as FormInfo; }
        }

        public RecentFormsWindow(List<FormInfo> formInfos)
        {
            InitializeComponent();
            _formsListView.ItemsSource = formInfos;
        }

        private void _okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
