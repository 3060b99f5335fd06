/*
 * Code-behind for the RTSP server page view; builds its XAML-defined controls.
 */
using System.Windows.Controls;

namespace EllaRel.ConfigPageRtsp
{
    public partial class RtspServerConfigPageView : UserControl
    {
        public RtspServerConfigPageView()
        {
            InitializeComponent();
        }
    }
}
