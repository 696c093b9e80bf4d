using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DorraVan.Models;

namespace DorraVan.Core;

/// <summary>
/// Makes a <see cref="ScrollViewer"/> stay pinned to the bottom as its items grow (live logs).
/// Tracks the bound collection's CollectionChanged directly.
/// </summary>
public static class AutoScroll
{
    public static readonly DependencyProperty ToEndProperty =
        DependencyProperty.RegisterAttached("ToEnd", typeof(bool), typeof(AutoScroll),
            new PropertyMetadata(false, OnChanged));

    public static bool GetToEnd(DependencyObject o) => (bool)o.GetValue(ToEndProperty);
    public static void SetToEnd(DependencyObject o, bool value) => o.SetValue(ToEndProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only wires up when the property becomes true; setting it back to false does not detach
        // handlers.
        if (d is not ScrollViewer sv || e.NewValue is not true) return;

        // Waits for Loaded because Content and ItemsSource are not yet set when the attached
        // property is applied. The handler is added each time Loaded fires and taken off again on
        // Unloaded, so it never stacks and an unloaded viewer is not kept alive by the collection.
        System.Collections.Specialized.INotifyCollectionChanged? source = null;
        System.Collections.Specialized.NotifyCollectionChangedEventHandler follow = (_, _) =>
        {
            // Only follow new lines while the reader is already near the bottom, so scrolling
            // back through the log is not interrupted.
            if (sv.VerticalOffset >= sv.ScrollableHeight - 24)
                sv.Dispatcher.BeginInvoke(sv.ScrollToEnd);
        };
        sv.Unloaded += (_, _) => { if (source is not null) source.CollectionChanged -= follow; source = null; };
        sv.Loaded += (_, _) =>
        {
            if (source is null && sv.Content is ItemsControl ic && ic.ItemsSource is System.Collections.Specialized.INotifyCollectionChanged incc)
                (source = incc).CollectionChanged += follow;
            sv.ScrollToEnd();
        };
    }
}

public sealed class BoolToVisibility : IValueConverter
{
    public object Convert(object value, Type t, object parameter, System.Globalization.CultureInfo c)
    {
        var b = value is true;
        if (parameter as string == "invert") b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>Visible for a non-blank string or any other non-null value.</summary>
public sealed class NullToVisibility : IValueConverter
{
    public object Convert(object value, Type t, object parameter, System.Globalization.CultureInfo c)
    {
        var show = value is string s ? !string.IsNullOrWhiteSpace(s) : value is not null;
        if (parameter as string == "invert") show = !show;
        return show ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>
/// Live RTT sparkline — the recent probe history as one polyline. A full window of
/// <see cref="LinkStats.Capacity"/> samples spans the whole width; a failed probe is drawn at the top.
/// </summary>
public sealed class SparklineConverter : IValueConverter
{
    public object Convert(object value, Type t, object parameter, System.Globalization.CultureInfo c)
    {
        var pts = new PointCollection();
        // Fewer than two samples draws nothing, since one point makes no line. The empty
        // collection is still frozen and returned.
        if (value is double?[] samples && samples.Length >= 2)
        {
            var (w, h) = ParseSize(parameter);

            // Scale to the worst sample in the window (at least 60 ms) with some headroom, so every
            // visible sample stays distinguishable however rough the link.
            var worst = samples.Where(s => s is not null).Select(s => s!.Value).DefaultIfEmpty(0).Max();
            // For example, with a worst sample of 100 ms the ceiling is 115 ms, and an 80 ms
            // sample sits 80/115 of the height above the bottom. With only small samples the floor
            // of 60 gives a 69 ms ceiling.
            var ceiling = Math.Max(60, worst) * 1.15;

            // The step comes from Capacity and not from the sample count, so points keep a fixed
            // spacing as the window fills.
            var step = w / (LinkStats.Capacity - 1);
            // A shorter history is right-aligned, so the freshest sample always sits at the right edge.
            var firstX = w - step * (samples.Length - 1);
            for (var i = 0; i < samples.Length; i++)
            {
                // WPF's y axis grows downward, so y = 0 is the top; a failed probe is drawn there.
                // Samples above the ceiling are capped at full height.
                var y = samples[i] is { } ms ? h - Math.Min(1, ms / ceiling) * h : 0;
                pts.Add(new Point(firstX + i * step, y));
            }
        }
        pts.Freeze();
        return pts;
    }

    private static (double W, double H) ParseSize(object parameter)
    {
        if (parameter is string s)
        {
            var parts = s.Split(',');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var w) &&
                double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h))
                return (w, h);
        }
        // Used when the parameter is missing or not two invariant-culture numbers.
        return (100, 20);
    }

    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>A palette brush for each link state, using the app's existing palette resources.</summary>
public sealed class LinkStateBrush : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        var key = value is LinkState ls ? ls switch
        {
            LinkState.Good                                    => "B.AccentBright",
            LinkState.Fair                                    => "B.Fair",
            LinkState.Poor                                    => "B.Warn",
            LinkState.Bad or LinkState.Timeout                => "B.Danger",
            LinkState.Blocked                                 => "B.TextMuted",
            _                                                 => "B.TextDim",
        } : "B.TextDim";

        // Falls back to gray when there is no running Application or the resource key is missing,
        // so a brush is always returned.
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>Negates a bool; anything else becomes <c>false</c>.</summary>
public sealed class InverseBool : IValueConverter
{
    /// <summary>
    /// A non-bool input maps to false rather than true, so null or unset values never read as
    /// enabled.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) =>
        value is false;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) =>
        value is false;
}
