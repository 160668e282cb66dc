/*
 * Handles exceptions left unhandled on the UI dispatcher by showing a localized error box, then
 * marking them handled so the application keeps running instead of terminating.
 */
using System.Windows;
using System.Windows.Threading;

namespace ImageResizer.App
{
    public partial class App : Application
    {
        public App()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(Strings.UnexpectedErrorMessage,
                            "PixiTuck", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }
    }
}
