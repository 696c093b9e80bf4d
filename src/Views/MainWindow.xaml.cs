using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DorraVan.Services;
using DorraVan.ViewModels;

namespace DorraVan.Views;

/// <summary>The dashboard (DataContext: ShellViewModel). Closing only hides it unless the app is exiting.</summary>
public partial class MainWindow : Window
{
    /// <summary>Set by the app when it really exits; until then closing hides the window.</summary>
    public bool AllowClose { get; set; }

    /// <summary>Asks the app to hide the window to the tray.</summary>
    public event Action? HideRequested;

    public MainWindow()
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ShellViewModel old) old.LanguageChanged -= OnLanguageChanged;
            if (e.NewValue is ShellViewModel shell) shell.LanguageChanged += OnLanguageChanged;
        };
    }

    private ShellViewModel? Shell => DataContext as ShellViewModel;

    private void OnLanguageChanged() => FlowDirection = Loc.Flow;

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (AllowClose) return;
        e.Cancel = true;
        if (Shell?.Settings.CloseToTray ?? true) HideRequested?.Invoke();
        // The exit closes this window, which WPF refuses while it is closing: run it afterwards.
        else Dispatcher.BeginInvoke(() => (Application.Current as App)?.ExitApplication());
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && Shell?.Settings.MinimizeToTray == true)
        {
            WindowState = WindowState.Normal;
            HideRequested?.Invoke();
        }
    }

    // The password box has no bindable Password, so it is synced with ConnectionViewModel by hand.
    private void OnPasswordLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox box && box.DataContext is ConnectionViewModel vm && box.Password != vm.Password)
            box.Password = vm.Password;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox box && box.DataContext is ConnectionViewModel vm)
            vm.Password = box.Password;
    }
}
