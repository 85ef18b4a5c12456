/*
 * Drives a tabbed wizard that starts a certificate install, shows its progress log, and lists or
 * removes the installed matching certificates. The window owns one Operations object, sets it as
 * the data context, and passes it Log and Finish. Those two methods marshal onto the UI thread,
 * because installs report from a background thread. Button handlers switch between tabs 0 to 3,
 * and ItemToReturn records which tab the certificate list's back button goes to.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace CertInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private Operations model;
        public MainWindow()
        {
            InitializeComponent();

            // Setting the model as the DataContext lets XAML bindings reach its members.
            DataContext = model = new Operations(Log, Finish);
            TabControlWiz.Tag = Visibility.Hidden;
        }

        private void Log(string message)
        {
            // Invoke blocks the background thread until the text is appended, so messages appear
            // in the order they were sent.
            Dispatcher.Invoke(DispatcherPriority.Normal,
                  new System.Action(() =>
                  {
                      tbStatus.Text += message + "\n";
                  }
              ));
        }

        /// <summary>
        /// Every outcome reveals the close and certificate-list controls, but the browser-restart
        /// control appears only after a new certificate was added.
        /// </summary>
        private void Finish(bool HasInstalled)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal,
                  new System.Action(() =>
                  {
                      prgStatus.Visibility = Visibility.Hidden;
                      showCertAfterTry.Visibility = Visibility.Visible;
                      btnClose.Visibility = Visibility.Visible;

                      if (HasInstalled)
                      {
                          browsersClose.Visibility = Visibility.Visible;
                      }
                  }
              ));
        }

        private void btnUninstallCertificate_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            var cert = (Certificate)btn.Tag;
            model.Uninstall(cert.Cert);
            // Refreshing the binding target re-reads Certificates, which enumerates the store
            // again without the removed entry.
            BindingOperations.GetBindingExpression(cboCertificates, ItemsControl.ItemsSourceProperty).UpdateTarget();
        }

        private void Install_OnClick(object sender, RoutedEventArgs e)
        {
            model.DownloadAndInstall();
            TabControlWiz.SelectedIndex = 1;
        }


        private void ShowCerts(object sender, RoutedEventArgs e)
        {
            TabControlWiz.SelectedIndex = 2;
        }
        private void ShowCertsFrom2Item(object sender, RoutedEventArgs e)
        {
            BindingOperations.GetBindingExpression(cboCertificates, ItemsControl.ItemsSourceProperty).UpdateTarget();
            // Back now returns to the progress tab (1) instead of the initial 0.
            ItemToReturn = 1;
            TabControlWiz.SelectedIndex = 2;
        }

        int ItemToReturn = 0;
        private void returnSourceNav(object sender, RoutedEventArgs e)
        {
            TabControlWiz.SelectedIndex = ItemToReturn;
        }


        private void Close(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Abort(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RestartBrowsers_OnClick(object sender, RoutedEventArgs e)
        {
            model.CloseAllBrowsers();
        }

        private void WelcomeClickNext(object sender, RoutedEventArgs e)
        {
            TabControlWiz.SelectedIndex = 3;
        }
    }
}
