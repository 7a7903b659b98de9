/*
 * Starts the app by applying the saved language and theme, then shows a splash dialog where the
 * user picks a machine and screen format. That choice is saved to settings, and the main window
 * opens on a new project built from it. Unhandled dispatcher exceptions are shown as error
 * messages instead of ending the process.
 */
using System.Windows;
using TitanPaint.App.Dialogs;
using TitanPaint.App.Services;
using TitanPaint.App.ViewModels;
using TitanPaint.App.Views;
using TitanPaint.Core.Hardware;

namespace TitanPaint.App;

public partial class App : Application {
    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;

        var settings = AppSettings.Load();
        Loc.Apply(settings.Language);
        ThemeManager.Apply(settings.Theme);

        // Under the default mode, closing the splash dialog would close the last open window and
        // end the app before the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var machine = Enum.TryParse<MachineKind>(settings.LastMachine, out var savedMachine)
            ? savedMachine : MachineKind.Classic;
        // A stored number that names no defined mode falls back to the mode 0 default.
        var savedMode = Enum.IsDefined<ScreenMode>((ScreenMode)settings.LastMode) ? (ScreenMode)settings.LastMode : ScreenMode.Mode0;
        var savedLayout = Enum.TryParse<ScreenLayout>(settings.LastLayout, out var parsedLayout) ? parsedLayout : ScreenLayout.Standard;
        var splash = new SplashWindow(machine, ScreenFormat.Create(savedMode, savedLayout));
        if (splash.ShowDialog() != true) {
            Shutdown();
            return;
        }

        settings.LastMachine = splash.Machine.ToString();
        settings.LastMode = (int)splash.Format.Mode;
        settings.LastLayout = splash.Format.Layout.ToString();
        settings.Save();
        var vm = new MainViewModel(settings);
        vm.NewProject(splash.Machine, splash.Format);
        var window = new MainWindow(vm);
        MainWindow = window;
        // Once the main window is set, closing it ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
        // Marking the exception handled keeps the app running after the message.
        e.Handled = true;
        MessageDialog.ShowError(MainWindow, e.Exception.Message);
    }
}
