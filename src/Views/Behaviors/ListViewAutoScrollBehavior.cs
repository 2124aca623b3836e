/*
 * Attached EnableAutoScroll flag that, while true, scrolls a ListView to its selected item
 * whenever the selection changes. Targets that are not a ListView are ignored.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GameLauncher.Views.Behaviors;

public static class ListViewAutoScrollBehavior
{
    public static readonly DependencyProperty EnableAutoScrollProperty =
        DependencyProperty.RegisterAttached(
            "EnableAutoScroll",
            typeof(bool),
            typeof(ListViewAutoScrollBehavior),
            new PropertyMetadata(false, OnEnableAutoScrollChanged));

    private static void OnEnableAutoScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ListView listView) return;

        if ((bool)e.NewValue)
            listView.SelectionChanged += OnSelectionChanged;
        else
            listView.SelectionChanged -= OnSelectionChanged;
    }

    private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListView listView) return;

        // SelectedItem is preferred, and the last newly added item is used when it is null. A
        // cleared selection with nothing added scrolls nothing.
        var target = listView.SelectedItem ?? e.AddedItems.Cast<object?>().LastOrDefault();
        if (target == null) return;

        // Queued at Background priority so the scroll runs after pending layout. It uses the item
        // captured now, even if the selection changes again before it runs.
        listView.Dispatcher.BeginInvoke(new Action(() => { listView.ScrollIntoView(target); }),
            DispatcherPriority.Background);
    }

    public static bool GetEnableAutoScroll(DependencyObject element)
    {
        return (bool)element.GetValue(EnableAutoScrollProperty);
    }

    public static void SetEnableAutoScroll(DependencyObject element, bool value)
    {
        element.SetValue(EnableAutoScrollProperty, value);
    }
}
