using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SolleDex.Motion;

/// <summary>
/// TextBlock that animates its displayed integer when <see cref="Value"/> changes, using the app's
/// ease-out motion. Shows the value immediately when the element is not loaded, so dashboards bound while
/// hidden (e.g. tabs the user has not opened) still display correct values instantly on first reveal.
/// </summary>
public class CountUpTextBlock : TextBlock
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(int), typeof(CountUpTextBlock),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnValueChanged));

    // Backing animated double; holds the intermediate value while an animation is in flight.
    private static readonly DependencyProperty AnimatedValueProperty = DependencyProperty.Register(
        nameof(AnimatedValue), typeof(double), typeof(CountUpTextBlock), new PropertyMetadata(0d, OnAnimatedValueChanged));

    /// <summary>
    /// Matches the default Value of 0, so the text is correct before any binding assigns a value.
    /// </summary>
    public CountUpTextBlock() => Text = "0";

    public int Value
    {
        get => (int)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private double AnimatedValue
    {
        get => (double)GetValue(AnimatedValueProperty);
        set => SetValue(AnimatedValueProperty, value);
    }

    /// <summary>
    /// A new Value restarts from the previous Value, not from the number currently shown
    /// mid-animation.
    /// </summary>
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var tb = (CountUpTextBlock)d;
        int from = (int)e.OldValue;
        int to = (int)e.NewValue;

        // Not loaded or unchanged: jump straight to the value (animating off-screen text just burns frames and looks stale).
        if (!tb.IsLoaded || from == to)
        {
            // Clearing the animation first is required; otherwise an animation still running would
            // keep overriding the local value set next.
            tb.BeginAnimation(AnimatedValueProperty, null);
            tb.AnimatedValue = to;
            return;
        }

        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(750))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        tb.BeginAnimation(AnimatedValueProperty, animation);
    }

    private static void OnAnimatedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((CountUpTextBlock)d).Text = ((int)Math.Round((double)e.NewValue)).ToString("0");
}
