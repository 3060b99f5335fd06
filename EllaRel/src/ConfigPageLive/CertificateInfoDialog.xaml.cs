/*
 * Window that shows the certificate text it is given in InfoText.
 */
using System.Windows;

namespace EllaRel.ConfigPageLive
{
    public partial class CertificateInfoDialog : Window
    {
        public CertificateInfoDialog(string certInfo)
        {
            InitializeComponent();
            InfoText.Text = certInfo;
        }
    }
}
