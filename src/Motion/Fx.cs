/*
 * Attached properties that give XAML elements a one-time entrance: setting SlideFadeIn to true
 * subscribes to Loaded, and on load the element starts transparent and 26 units lower, then fades
 * to full opacity and rises into place after an optional Delay. When the slide finishes, both
 * animations are released and the final values are written as plain local values.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolleDex.Motion;

/// <summary>
/// Attached helpers that apply the app's entrance motion (rise + fade) from
/// plain XAML, so elements need no lifecycle handling in code-behind.
/// </summary>
public static class Fx
{
    public static readonly DependencyProperty SlideFadeInProperty =
        DependencyProperty.RegisterAttached("SlideFadeIn", typeof(bool), typeof(Fx),
            new PropertyMetadata(false, OnSlideFadeInChanged));

    public static bool GetSlideFadeIn(DependencyObject obj) => (bool)obj.GetValue(SlideFadeInProperty);
    public static void SetSlideFadeIn(DependencyObject obj, bool value) => obj.SetValue(SlideFadeInProperty, value);

    /// <summary>
    /// Read only when the element loads, so changing it afterwards has no effect on a running or
    /// finished entrance.
    /// </summary>
    public static readonly DependencyProperty DelayProperty =
        DependencyProperty.RegisterAttached("Delay", typeof(TimeSpan), typeof(Fx), new PropertyMetadata(TimeSpan.Zero));

    public static TimeSpan GetDelay(DependencyObject obj) => (TimeSpan)obj.GetValue(DelayProperty);
    public static void SetDelay(DependencyObject obj, TimeSpan value) => obj.SetValue(DelayProperty, value);

    static void OnSlideFadeInChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe || e.NewValue is not true) return;
        fe.Loaded += OnLoaded;
    }

    static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        // Loaded can fire again when an element is re-parented or re-shown, so unsubscribing here
        // keeps the entrance to a single run.
        el.Loaded -= OnLoaded;

        // A frozen transform, such as one shared from resources, cannot be animated, so it is
        // replaced by a fresh one.
        if (el.RenderTransform is not TranslateTransform tt || tt.IsFrozen)
        {
            tt = new TranslateTransform();
            el.RenderTransform = tt;
        }

        var delay = GetDelay(el);
        // Before BeginTime elapses the animations are not active and the base values show through,
        // so these start values keep the element hidden during the delay.
        el.Opacity = 0;
        tt.Y = 26;

        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420))
        {
            BeginTime = delay,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        var slide = new DoubleAnimation(26, 0, TimeSpan.FromMilliseconds(460))
        {
            BeginTime = delay,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // Only the slide reports completion: it starts with the same delay and runs 460 ms against
        // the fade's 420 ms, so both have finished by then.
        slide.Completed += (_, _) =>
        {
            // Release both animations and commit the settled values.
            el.BeginAnimation(UIElement.OpacityProperty, null);
            tt.BeginAnimation(TranslateTransform.YProperty, null);
            el.Opacity = 1;
            el.RenderTransform = Transform.Identity;
        };

        el.BeginAnimation(UIElement.OpacityProperty, fade);
        tt.BeginAnimation(TranslateTransform.YProperty, slide);
    }
}
