/*
 * Code-behind for a WPF configuration page that copies the PasswordBox contents into the
 * BwPluginConfigPage data context as a SecureString and sends the certificate trust, reject and
 * show buttons to that view model. When the data context changes, it moves its PropertyChanged
 * subscription from the old view model to the new one and empties the box. It also empties the box
 * when the view model's password becomes null or empty. Each time the code resets the box, it
 * detaches PasswordChanged first, so the reset is not written back into the view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace EllaRel.ConfigPageLive
{
    public partial class BwPluginConfigPageView : UserControl
    {
        public BwPluginConfigPageView()
        {
            InitializeComponent();
            // The handler uses PasswordField, which InitializeComponent assigns, so the
            // subscription is made after that call.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribe from old view model
            if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldViewModel)
            {
                // Detaching stops the old view model's event from holding a reference to this view
                // and from clearing the box for an entity that is no longer shown.
                oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            // Clear password field when entity changes to avoid stale values; the handler is detached
            // meanwhile, so the reset does not write an empty password into the new view model.
            PasswordField.PasswordChanged -= PasswordField_PasswordChanged;
            PasswordField.Password = string.Empty;
            PasswordField.PasswordChanged += PasswordField_PasswordChanged;

            // Subscribe to new view model
            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newViewModel)
            {
                newViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BwPluginConfigPage.SignalingServerPassword))
            {
                // Clear local password field if the property is cleared
                BwPluginConfigPage vm = sender as BwPluginConfigPage;
                // Only a cleared password is copied to the box; a non-empty value set by the view
                // model leaves the box as it is.
                if (vm?.SignalingServerPassword == null || vm.SignalingServerPassword.Length == 0)
                {
                    // Without this detach, clearing the box would write an empty SecureString back
                    // into the view model, which would raise PropertyChanged for the same property
                    // again.
                    PasswordField.PasswordChanged -= PasswordField_PasswordChanged;
                    PasswordField.Password = string.Empty;
                    PasswordField.PasswordChanged += PasswordField_PasswordChanged;
                }
            }
        }

        private void PasswordField_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Each keystroke replaces the view model's password with the box's current
            // SecurePassword; if the DataContext is not a BwPluginConfigPage, the input goes
            // nowhere.
            if (DataContext is BwPluginConfigPage vm)
                vm.SignalingServerPassword = PasswordField.SecurePassword;
        }

        private void TrustCertificate_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is BwPluginConfigPage viewModel)
            {
                viewModel.AcceptPendingCertificate();
            }
        }

        private void RejectCertificate_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is BwPluginConfigPage viewModel)
            {
                // Window.GetWindow returns null when the control is not hosted in a window, and
                // the dialog then has no owner.
                RejectCertificateDialog dialog = new RejectCertificateDialog
                {
                    Owner = Window.GetWindow(this)
                };

                // ShowDialog returns a nullable bool, so only an explicit true rejects the
                // certificate; false or a plain close keeps it pending.
                if (dialog.ShowDialog() == true)
                {
                    viewModel.RejectPendingCertificate();
                }
            }
        }

        private void ShowCertificate_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is BwPluginConfigPage viewModel)
            {
                // GetDisplayInfo returns an empty string for a blank PEM and the raw PEM when
                // parsing fails, so the dialog always receives a string.
                string certInfo = CertificateHelper.GetDisplayInfo(viewModel.CertificatePem);
                CertificateInfoDialog dialog = new CertificateInfoDialog(certInfo)
                {
                    Owner = Window.GetWindow(this)
                };
                dialog.ShowDialog();
            }
        }
    }
}
