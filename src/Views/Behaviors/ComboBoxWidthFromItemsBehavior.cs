/*
 * Attached AutoWidth flag that sets a ComboBox's MinWidth to fit its widest item text. Turning it
 * on hooks Loaded and DropDownOpened, and both re-measure every item. It also subscribes to the
 * current ItemsSource's change notifications and remembers that collection in a private attached
 * property, so the same instance can be detached later. Turning it off removes all three.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GameLauncher.Views.Behaviors;

public static class ComboBoxWidthFromItemsBehavior
{
    public static readonly DependencyProperty AutoWidthProperty =
        DependencyProperty.RegisterAttached("AutoWidth",
            typeof(bool),
            typeof(ComboBoxWidthFromItemsBehavior),
            new PropertyMetadata(false, OnAutoWidthChanged));

    private static readonly DependencyProperty ItemsSourceSubscriptionProperty =
        DependencyProperty.RegisterAttached("ItemsSourceSubscription",
            typeof(INotifyCollectionChanged),
            typeof(ComboBoxWidthFromItemsBehavior));

    public static bool GetAutoWidth(DependencyObject obj)
    {
        return (bool)obj.GetValue(AutoWidthProperty);
    }

    public static void SetAutoWidth(DependencyObject obj, bool value)
    {
        obj.SetValue(AutoWidthProperty, value);
    }

    private static void OnAutoWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only ComboBox targets are handled; setting the flag on any other element does nothing.
        if (d is not ComboBox combo) return;

        if ((bool)e.NewValue)
        {
            combo.Loaded += OnComboBoxLoaded;
            combo.DropDownOpened += OnDropDownOpened;
            TrySubscribeToItemsSourceChanged(combo);
        }
        else
        {
            combo.Loaded -= OnComboBoxLoaded;
            combo.DropDownOpened -= OnDropDownOpened;
            TryUnsubscribeFromItemsSourceChanged(combo);
        }
    }

    private static void OnComboBoxLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is ComboBox combo)
        {
            // Re-subscribes to whatever ItemsSource holds at load time, which may differ from when
            // the flag was set.
            TrySubscribeToItemsSourceChanged(combo);
            UpdateComboBoxWidth(combo);
        }
    }

    private static void OnDropDownOpened(object? sender, EventArgs e)
    {
        if (sender is ComboBox combo) UpdateComboBoxWidth(combo);
    }

    private static void OnItemsSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
    }

    private static void TrySubscribeToItemsSourceChanged(ComboBox combo)
    {
        // Detaching first keeps the handler from being attached twice when both the flag change
        // and Loaded call this.
        TryUnsubscribeFromItemsSourceChanged(combo);

        if (combo.ItemsSource is INotifyCollectionChanged notify)
        {
            notify.CollectionChanged += OnItemsSourceCollectionChanged;
            combo.SetValue(ItemsSourceSubscriptionProperty, notify);
        }
    }

    private static void TryUnsubscribeFromItemsSourceChanged(ComboBox combo)
    {
        if (combo.GetValue(ItemsSourceSubscriptionProperty) is INotifyCollectionChanged notify)
        {
            notify.CollectionChanged -= OnItemsSourceCollectionChanged;
            combo.ClearValue(ItemsSourceSubscriptionProperty);
        }
    }

    private static void UpdateComboBoxWidth(ComboBox combo)
    {
        // Items added directly to Items rather than through ItemsSource are not measured, and with
        // no ItemsSource MinWidth is left unchanged.
        if (combo.ItemsSource == null) return;

        double maxWidth = 0;
        var fontTypeface = new Typeface(
            combo.FontFamily,
            combo.FontStyle,
            combo.FontWeight,
            combo.FontStretch);

        foreach (var item in combo.ItemsSource)
        {
            // Each item is measured by its ToString text in the combo's own font and DPI; a null
            // item measures as empty text.
            var text = item?.ToString() ?? string.Empty;
            var formattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                fontTypeface,
                combo.FontSize,
                combo.Foreground,
                VisualTreeHelper.GetDpi(combo).PixelsPerDip);

            maxWidth = Math.Max(maxWidth, formattedText.Width);
        }

        // Fixed allowance for padding and the drop-down arrow: a widest item of 142.5 gives a
        // MinWidth of 202.5, and an empty list gives 60. MinWidth is overwritten on each pass, so
        // it can shrink as well as grow.
        var paddingAndArrow = 60;
        combo.MinWidth = maxWidth + paddingAndArrow;
    }
}
