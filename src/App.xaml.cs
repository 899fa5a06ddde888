/*
 * Shows the full text of any unhandled UI-thread exception in a message box, without marking the
 * exception handled.
 */
using System;
using System.Windows;

namespace R2_AddressSetter
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.ToString());
        }
    }
}
