/*
 * Shows a startup splash with looping page-turn and loading-sweep animations plus a one-time book
 * zoom and title reveal, then hides itself when startup ends. SetMotion is the single switch for
 * all of this. It first clears every animation it owns and then, if asked, builds them again, so
 * repeated calls from Loaded, StartAmbientAnimation or visibility changes never stack timelines.
 * DismissAsync stops the motion, can fade the control out, and then collapses it. The Skip button
 * only raises SkipRequested for the host to handle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolleDex.Views;

public partial class StartupSplashView : UserControl
{
    public event EventHandler? SkipRequested;
    public StartupSplashView()
    {
        InitializeComponent();
        // Motion starts only when the system's client-area animation setting is on. Unloading or
        // hiding stops it, so the endlessly repeating timelines are not left running off screen.
        Loaded += (_, _) => SetMotion(SystemParameters.ClientAreaAnimation);
        Unloaded += (_, _) => SetMotion(false);
        IsVisibleChanged += (_, _) => { if (!IsVisible) SetMotion(false); };
    }

    public void SetStatus(string text) => StartupStatus.Text = text;

    /// <summary>
    /// Starts the looping page turn and loading sweep, honouring the system's animation setting.
    /// </summary>
    public void StartAmbientAnimation() => SetMotion(SystemParameters.ClientAreaAnimation);

    /// <summary>
    /// Ends the splash once startup is done: it fades out when animations are on and disappears at
    /// once when they are off.
    /// </summary>
    public Task CompleteAsync() => DismissAsync(SystemParameters.ClientAreaAnimation);

    public void SetMotion(bool enabled)
    {
        // Passing null removes any running animation and returns the property to its base value.
        // SetMotion(false) relies on this to stop everything, and SetMotion(true) starts from a
        // known state.
        PageFold.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        TurningPage.BeginAnimation(OpacityProperty, null);
        LoadingSweep.BeginAnimation(TranslateTransform.XProperty, null);
        BookScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        BookScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        BrandTitle.Clip = null;
        if (!enabled) return;

        // ScaleX holds at 1 for 180 ms, then eases to -1 by 1150 ms, which mirrors the page like a
        // turn. It stays at -1 until the 1600 ms loop snaps it back to 1.
        var page = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1600), RepeatBehavior = RepeatBehavior.Forever };
        page.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        page.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
        page.KeyFrames.Add(new EasingDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1150)))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        });
        PageFold.BeginAnimation(ScaleTransform.ScaleXProperty, page);

        // Opacity fades in over 150 ms, holds until 1150 ms, and fades out by 1400 ms. The page is
        // therefore invisible when the fold snaps back at the start of each loop.
        var pageVisibility = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1600), RepeatBehavior = RepeatBehavior.Forever };
        pageVisibility.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        pageVisibility.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
        pageVisibility.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1150))));
        pageVisibility.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1400))));
        TurningPage.BeginAnimation(OpacityProperty, pageVisibility);

        // The sweep travels from -72 to 248 over the same 1600 ms period, so it stays in step with
        // the page turn.
        LoadingSweep.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-72, 248, TimeSpan.FromMilliseconds(1600)) { RepeatBehavior = RepeatBehavior.Forever });
        // The zoom plays once rather than forever. The book grows from 88% to full size, and one
        // animation drives both axes so the scaling stays uniform.
        var scale = new DoubleAnimation(0.88, 1, TimeSpan.FromMilliseconds(650))
        {
            EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 }
        };
        BookScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        BookScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        // The clip's width animates from 0 to the title's current rendered width after a 120 ms
        // delay, which reveals the title from left to right.
        var rect = new RectangleGeometry(new Rect(BrandTitle.RenderSize));
        BrandTitle.Clip = rect;
        rect.BeginAnimation(RectangleGeometry.RectProperty, new RectAnimation(
            new Rect(0, 0, 0, BrandTitle.ActualHeight), new Rect(BrandTitle.RenderSize),
            TimeSpan.FromMilliseconds(700))
        {
            BeginTime = TimeSpan.FromMilliseconds(120),
            EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 }
        });
    }

    public async Task DismissAsync(bool animate, CancellationToken cancellationToken = default)
    {
        try
        {
            // Even when cancellation has already been requested, the finally block still collapses
            // the splash.
            cancellationToken.ThrowIfCancellationRequested();
            SetMotion(false);
            if (animate)
            {
                BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(320))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                });
                // The delay matches the 320 ms fade. If it is cancelled, the finally block hides
                // the splash at once.
                await Task.Delay(320, cancellationToken);
            }
        }
        finally
        {
            SetMotion(false);
            // Removing the fade restores the base Opacity, so the control does not stay at 0 if it
            // is shown again.
            BeginAnimation(OpacityProperty, null);
            Visibility = Visibility.Collapsed;
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => SkipRequested?.Invoke(this, EventArgs.Empty);
}
