/*
 * Code-behind for a custom title bar that lets the hosting window be dragged, maximized, minimized
 * and closed. The control exposes command and display values as dependency properties so that a
 * parent can bind them. The XAML binds the title through the element name, so the title does not
 * depend on the DataContext. Outside the designer, the constructor takes the main view model from
 * the app's service provider as its DataContext. Each of the three handlers first looks up the
 * containing Window and does nothing if there is none.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GameLauncher.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GameLauncher.Controls;

public partial class TitleBar : UserControl
{
    /// <summary>
    /// The command properties are registered without metadata, so each one stays null until a
    /// parent binds it.
    /// </summary>
    public static readonly DependencyProperty AboutCommandProperty = DependencyProperty.Register(
        nameof(AboutCommand), typeof(ICommand), typeof(TitleBar));

    public static readonly DependencyProperty AccountsCommandProperty = DependencyProperty.Register(
        nameof(AccountsCommand), typeof(ICommand), typeof(TitleBar));

    public static readonly DependencyProperty LogCommandProperty = DependencyProperty.Register(
        nameof(LogCommand), typeof(ICommand), typeof(TitleBar));

    public static readonly DependencyProperty SettingsCommandProperty = DependencyProperty.Register(
        nameof(SettingsCommand), typeof(ICommand), typeof(TitleBar));

    public static readonly DependencyProperty ShowUtilityButtonsProperty = DependencyProperty.Register(
        nameof(ShowUtilityButtons), typeof(bool), typeof(TitleBar), new PropertyMetadata(false));

    public static readonly DependencyProperty ToggleMusicCommandProperty = DependencyProperty.Register(
        nameof(ToggleMusicCommand), typeof(ICommand), typeof(TitleBar));

    public static readonly DependencyProperty WindowTitleProperty =
        DependencyProperty.Register(nameof(WindowTitle), typeof(string), typeof(TitleBar));

    public TitleBar()
    {
        InitializeComponent();

        // Only acquire a DataContext when running inside the App (i.e. not in a WPF designer surface).
        if (!DesignerProperties.GetIsInDesignMode(this))
        {
            try
            {
                // GetRequiredService throws when the view model is not registered. If App.Services
                // itself is null, the ?. yields null, and DataContext becomes null without
                // reaching the fallback.
                DataContext = App.Services?.GetRequiredService<MainViewModel>();
            }
            catch
            {
                // Any failure in the lookup falls back to a separately constructed view model,
                // distinct from any instance the container holds.
                DataContext = new MainViewModel();
            }
        }
    }

    public ICommand AboutCommand
    {
        get => (ICommand)GetValue(AboutCommandProperty);
        set => SetValue(AboutCommandProperty, value);
    }

    public ICommand AccountsCommand
    {
        get => (ICommand)GetValue(AccountsCommandProperty);
        set => SetValue(AccountsCommandProperty, value);
    }

    public ICommand LogCommand
    {
        get => (ICommand)GetValue(LogCommandProperty);
        set => SetValue(LogCommandProperty, value);
    }

    public ICommand SettingsCommand
    {
        get => (ICommand)GetValue(SettingsCommandProperty);
        set => SetValue(SettingsCommandProperty, value);
    }

    public bool ShowUtilityButtons
    {
        get => (bool)GetValue(ShowUtilityButtonsProperty);
        set => SetValue(ShowUtilityButtonsProperty, value);
    }

    public ICommand ToggleMusicCommand
    {
        get => (ICommand)GetValue(ToggleMusicCommandProperty);
        set => SetValue(ToggleMusicCommandProperty, value);
    }

    public string WindowTitle
    {
        get => (string)GetValue(WindowTitleProperty);
        set => SetValue(WindowTitleProperty, value);
    }

    private void Close_Click(object s, RoutedEventArgs e)
    {
        var w = Window.GetWindow(this);
        if (w is not null)
        {
            SystemCommands.CloseWindow(w);
        }
    }

    private void DragBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var w = Window.GetWindow(this);
        if (w is null)
        {
            return;
        }

        // A double-click toggles between maximized and normal and returns before DragMove, so the
        // second press does not start a drag.
        if (e.ClickCount == 2)
        {
            w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }

        // Handled here, so the hosting window's own drag handler does not start a second drag.
        e.Handled = true;
        try
        {
            // DragMove throws if the left button is no longer pressed, and the empty catch absorbs
            // that.
            w.DragMove();
        }
        catch
        {
            // Ignore drag move errors (e.g. when window is maximized or closing).
        }
    }

    private void Minimize_Click(object s, RoutedEventArgs e)
    {
        var w = Window.GetWindow(this);
        if (w is not null)
        {
            SystemCommands.MinimizeWindow(w);
        }
    }
}
