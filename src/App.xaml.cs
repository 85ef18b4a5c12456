/*
 * Any exception that reaches the WPF dispatcher unhandled is shown in a message box, with a Hebrew
 * error prefix and the exception text.
 */
using System.Windows;
using System.Windows.Threading;

namespace CertInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("התרחשה שגיאה: \n" + e.Exception);
        }
    }
}
