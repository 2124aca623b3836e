/*
 * Attached Enabled flag that gives a Window a drop shadow by creating and attaching a
 * ShadowWindowManager. The manager is kept in a private attached property, so turning the flag off
 * disposes that same instance.
 */
using System.Windows;
using GameLauncher.Views.Services;

namespace GameLauncher.Views.Behaviors;

public static class ShadowBehavior
{
    // Attached property to enable/disable the effect (declarative usage).
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(ShadowBehavior),
            new PropertyMetadata(false, OnEnabledChanged));

    private static readonly DependencyProperty ManagerProperty =
        DependencyProperty.RegisterAttached(
            "Manager",
            typeof(ShadowWindowManager),
            typeof(ShadowBehavior));

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Targets that are not a Window are ignored. The callback fires only on an actual change,
        // so setting true twice does not create a second manager.
        if (d is not Window window) return;

        if ((bool)e.NewValue)
        {
            var mgr = new ShadowWindowManager(window);
            mgr.Attach();
            window.SetValue(ManagerProperty, mgr);
        }
        else
        {
            // The manager also disposes itself when the window closes, and Dispose returns at once
            // if that has already happened.
            if (window.GetValue(ManagerProperty) is ShadowWindowManager mgr) mgr.Dispose();

            window.ClearValue(ManagerProperty);
        }
    }

    public static bool GetEnabled(DependencyObject d)
    {
        return (bool)d.GetValue(EnabledProperty);
    }

    public static void SetEnabled(DependencyObject d, bool value)
    {
        d.SetValue(EnabledProperty, value);
    }
}
