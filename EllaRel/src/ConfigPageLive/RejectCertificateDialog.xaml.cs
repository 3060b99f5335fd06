/*
 * Confirmation window: Reject sets DialogResult to true, which closes it and makes ShowDialog
 * return true.
 */
using System.Windows;

namespace EllaRel.ConfigPageLive
{
    public partial class RejectCertificateDialog : Window
    {
        public RejectCertificateDialog()
        {
            InitializeComponent();
        }

        private void Reject_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
