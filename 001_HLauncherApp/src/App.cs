using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using HLauncher.App.Views;
using HLauncher.App.Models;
using HLauncher.App.ViewModels;

namespace HLauncher.App;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only fills an empty main window; a window already set by the caller is left as is. Other
        // lifetimes get no window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: null } desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel(null!, null!) };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
