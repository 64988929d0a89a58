/*
 * Adapts a login screen's layout to the window's size and shape, plays an entrance animation over
 * its headline text, and copies password input into the view model by hand. SizeChanged re-runs
 * the layout, Loaded starts the motion and Unloaded resets it. DataContextChanged moves a
 * LoginAsStudent subscription from the old view model to the new one. A show/hide toggle swaps a
 * PasswordBox for a TextBox, and only the visible control writes Password to the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using SolleDex.ViewModels;
using Point = System.Windows.Point;

namespace SolleDex.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// Holds the background set in XAML, so the layout can switch back to it after using the narrow
    /// brush.
    /// </summary>
    private readonly Brush _wideReadability;
    /// <summary>
    /// A horizontal cream fade that is clear at both edges and nearly opaque (alpha 242) between
    /// offsets 0.40 and 0.60, used when the window is not wide.
    /// </summary>
    private readonly Brush _narrowReadability = new LinearGradientBrush(
        new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(0, 255, 248, 233), 0.00),
            new GradientStop(Color.FromArgb(60, 255, 248, 233), 0.22),
            new GradientStop(Color.FromArgb(242, 255, 248, 233), 0.40),
            new GradientStop(Color.FromArgb(242, 255, 248, 233), 0.60),
            new GradientStop(Color.FromArgb(60, 255, 248, 233), 0.78),
            new GradientStop(Color.FromArgb(0, 255, 248, 233), 1.00)
        },
        new Point(0, .5),
        new Point(1, .5));

    public LoginView()
    {
        InitializeComponent();
        // This must follow InitializeComponent, because SceneReadability only exists once the XAML
        // is loaded.
        _wideReadability = SceneReadability.Background;
        SizeChanged += (_, _) => ArrangeLoginComposition();
        Loaded += OnLoaded;
        Unloaded += (_, _) => ApplyStoryMotion(false);
        // Uses the weak PropertyChangedEventManager, filtered to LoginAsStudent. Removing the old
        // view model's handler stops a replaced model from clearing this view's fields.
        DataContextChanged += (_, args) =>
        {
            if (args.OldValue is LoginViewModel oldViewModel)
                PropertyChangedEventManager.RemoveHandler(oldViewModel, OnStudentModeChanged, nameof(LoginViewModel.LoginAsStudent));
            if (args.NewValue is LoginViewModel viewModel)
                PropertyChangedEventManager.AddHandler(viewModel, OnStudentModeChanged, nameof(LoginViewModel.LoginAsStudent));
        };
    }

    /// <summary>
    /// A window is wide at an aspect ratio of 1.5 or more. For example, 1500x900 gives 1.67, so it
    /// is wide, and 0.44*1500=660 is clamped to 480. For 800x700, 0.42*800=336 is clamped up to
    /// 340. Math.Max(1, …) avoids dividing by a zero height before layout.
    /// </summary>
    private void ArrangeLoginComposition()
    {
        var wide = ActualWidth / Math.Max(1, ActualHeight) >= 1.50;
        LoginColumn.Width = Math.Clamp(ActualWidth * (wide ? 0.44 : 0.42), 340, 480);

        if (LoginBackdrop.Background is ImageBrush sceneImage)
        {
            // A frozen brush cannot be changed, so it is cloned and the clone is put in its place
            // before Stretch is set.
            if (sceneImage.IsFrozen)
            {
                sceneImage = sceneImage.Clone();
                LoginBackdrop.Background = sceneImage;
            }
            sceneImage.Stretch = wide ? Stretch.UniformToFill : Stretch.Uniform;
        }
        SceneReadability.Background = wide ? _wideReadability : _narrowReadability;

        // The layout is compact if either dimension is under its threshold. For example, 1200x800
        // is compact because its height is below 820.
        var compact = ActualWidth < 1000 || ActualHeight < 820;
        TitleLead.FontSize = compact ? 28 : 34;
        TitleLead.LineHeight = compact ? 36 : 44;
        ChampionLine.FontSize = compact ? 42 : 50;
        ChampionLine.LineHeight = compact ? 52 : 62;
        SchoolTitle.FontSize = compact ? 19 : 22;
        SchoolLogo.Width = SchoolLogo.Height = compact ? 72 : 104;
        SchoolIdentity.Margin = new Thickness(0, 0, 0, compact ? 4 : 16);
        StoryPanel.Margin = new Thickness(0, 0, 0, compact ? 8 : 18);
        // When not compact, the margin is 3.5% of the height clamped to 24–44. For example, a
        // height of 900 gives 31.5.
        var verticalMargin = compact ? 8 : Math.Clamp(ActualHeight * .035, 24, 44);
        LoginScroll.Margin = new Thickness(24, verticalMargin, 24, 18);
        AuthPanel.Padding = compact ? new(26, 16, 26, 16) : new(32, 22, 32, 22);
    }

    /// <summary>
    /// Runs only when LoginAsStudent changes. It empties both password controls and the confirm
    /// PIN, so text typed in one mode does not carry into the other.
    /// </summary>
    private void OnStudentModeChanged(object? sender, PropertyChangedEventArgs args)
    {
        PasswordInput.Clear();
        PasswordReveal.Clear();
        ConfirmPinInput.Clear();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Follows the system animation setting. Passing false still clears any leftover animation
        // state.
        ApplyStoryMotion(SystemParameters.ClientAreaAnimation);
        if (SystemParameters.ClientAreaAnimation)
        {
            PanelEnter.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(250))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
        }
    }

    /// <summary>
    /// First removes every running animation and transform from the animated elements
    /// (BeginAnimation with null), so repeat calls or a false argument leave static values. Only
    /// after that does it start fresh animations.
    /// </summary>
    private void ApplyStoryMotion(bool enabled)
    {
        TextBlock[] secondaryText = [TitleLead, ChampionLine, WelcomeText, FeatureSummary, MottoText];
        foreach (var element in secondaryText)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            if (element.RenderTransform is TranslateTransform translate)
                translate.BeginAnimation(TranslateTransform.YProperty, null);
            element.RenderTransform = Transform.Identity;
            element.Clip = null;
        }

        var goldAccent = (ScaleTransform)GoldAccent.RenderTransform;
        goldAccent.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        TitleNeon.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        ChampionNeon.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        if (!enabled)
            return;

        // Each glow dips from its current opacity to 0.06 and back, starting after 600 ms.
        // RepeatBehavior(2) plays it twice, and FillBehavior.Stop then returns it to the base
        // value.
        foreach (var neon in new[] { TitleNeon, ChampionNeon })
        {
            neon.BeginAnimation(DropShadowEffect.OpacityProperty,
                new DoubleAnimation(.06, neon.Opacity, TimeSpan.FromMilliseconds(900))
                {
                    BeginTime = TimeSpan.FromMilliseconds(600),
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(2),
                    FillBehavior = FillBehavior.Stop,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
        }

        // Staggered by 55 ms per element, so MottoText at index 4 starts at 220 ms. Each element
        // rises 8 px and fades from 0.65 to 1 over 480 ms.
        for (var index = 0; index < secondaryText.Length; index++)
        {
            var element = secondaryText[index];
            var translate = new TranslateTransform();
            element.RenderTransform = translate;
            var delay = TimeSpan.FromMilliseconds(index * 55);
            var duration = TimeSpan.FromMilliseconds(480);
            translate.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, duration)
                {
                    BeginTime = delay,
                    EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 }
                });
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(.65, 1, duration) { BeginTime = delay });
        }

        // A clip grows from zero width to the full RenderSize over 600 ms, wiping ChampionLine in
        // from the left. This depends on the element having been laid out by Loaded.
        var clip = new RectangleGeometry(new Rect(ChampionLine.RenderSize));
        ChampionLine.Clip = clip;
        clip.BeginAnimation(RectangleGeometry.RectProperty,
            new RectAnimation(new Rect(0, 0, 0, ChampionLine.ActualHeight), new Rect(ChampionLine.RenderSize),
                TimeSpan.FromMilliseconds(600))
            {
                EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 }
            });

        // The gold accent widens from 15% to full scale, starting after 100 ms.
        goldAccent.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(.15, 1, TimeSpan.FromMilliseconds(550))
            {
                BeginTime = TimeSpan.FromMilliseconds(100),
                EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 }
            });
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // While the plain-text box is shown, it is the only source of the password, so changes to
        // the hidden PasswordBox are ignored.
        if (PasswordReveal.Visibility == Visibility.Visible) return;
        if (sender is PasswordBox pb && DataContext is LoginViewModel vm)
            vm.Password = pb.Password;
    }

    private void ConfirmPin_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox pb && DataContext is LoginViewModel vm)
            vm.ConfirmPin = pb.Password;
    }

    private void PasswordReveal_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (PasswordReveal.Visibility != Visibility.Visible) return;
        if (DataContext is LoginViewModel vm)
            vm.Password = PasswordReveal.Text;
    }

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits only when no login is running and the command allows it. Marking the event
        // handled stops further key processing.
        if (e.Key == Key.Enter && DataContext is LoginViewModel vm && !vm.IsLoading && vm.LoginCommand.CanExecute(null))
        {
            vm.LoginCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void TogglePassword_Click(object sender, RoutedEventArgs e)
    {
        if (PasswordReveal.Visibility != Visibility.Visible)
        {
            // The text is copied while PasswordReveal is still collapsed, so its TextChanged
            // returns early. The view model already holds this value.
            PasswordReveal.Text = PasswordInput.Password;
            PasswordInput.Visibility = Visibility.Collapsed;
            PasswordReveal.Visibility = Visibility.Visible;
            EyeOpen.Visibility = Visibility.Collapsed;
            EyeOff.Visibility = Visibility.Visible;
            PasswordReveal.Focus();
            // Puts the caret at the end of the revealed text.
            PasswordReveal.CaretIndex = PasswordReveal.Text.Length;
        }
        else
        {
            // This assignment happens before PasswordReveal is collapsed, so
            // PasswordBox_PasswordChanged sees the reveal as visible and skips a redundant update.
            PasswordInput.Password = PasswordReveal.Text;
            PasswordReveal.Visibility = Visibility.Collapsed;
            PasswordInput.Visibility = Visibility.Visible;
            EyeOpen.Visibility = Visibility.Visible;
            EyeOff.Visibility = Visibility.Collapsed;
            PasswordInput.Focus();
        }
    }
}
