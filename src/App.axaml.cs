/*
 * Sets up the desktop app by loading its XAML and creating the main window; the static flags must
 * be set before framework initialization completes to start either demo.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace SerialMon;

public class App : Application
{
    public static bool Demo, ModbusDemo;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var w=new MainWindow();
            desktop.MainWindow = w;
            if (Demo)  w.StartDemo();
            // The Modbus demo waits until the window has opened, while the plain demo starts right
            // away.
            if (ModbusDemo) w.Opened += (_,_)=>w.StartModbusDemo();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
