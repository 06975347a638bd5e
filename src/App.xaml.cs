/*
 * Startup handler passes command-line arguments to a new main window, registers it, then shows it.
 */
namespace Rastro.Windows;

public partial class App : System.Windows.Application
{
  private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
  {
    var mainWindow = new MainWindow(e.Args);
    MainWindow = mainWindow;
    mainWindow.Show();
  }
}
