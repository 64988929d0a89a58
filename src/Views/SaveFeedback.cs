using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;

namespace SolleDex.Views
{
    /// <summary>
    /// Gives every save/submit/upload command an explicit busy state: while a bound
    /// async command runs, the button is covered by a progress adorner that names the
    /// operation and is announced to assistive technology.
    /// 
    /// It is attached UI enhancement only. It never calls <c>Command.Execute</c> and
    /// never changes <c>IsEnabled</c>, so the command's own logic is untouched.
    /// </summary>
    public static class SaveFeedback
    {
        private static bool _registered;

        public static bool GetIsSaving(DependencyObject element) => (bool)element.GetValue(IsSavingProperty);

        public static void Register()
        {
            // Class handlers are process-wide and cannot be unregistered, so a second registration
            // would double every handler.
            if (_registered) return;
            _registered = true;
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                                               new RoutedEventHandler(OnWindowLoaded));
            // handledEventsToo is needed because the button's own click handling marks Click
            // handled before class handlers see it.
            EventManager.RegisterClassHandler(typeof(Button), ButtonBase.ClickEvent,
                                               new RoutedEventHandler(OnClick), handledEventsToo: true);
        }

        private static readonly DependencyPropertyKey IsSavingPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly("IsSaving", typeof(bool), typeof(SaveFeedback),
                                                        new PropertyMetadata(false));
        public static readonly DependencyProperty IsSavingProperty = IsSavingPropertyKey.DependencyProperty;


        /// <summary>
        /// Wraps a loaded window's content in an AdornerDecorator once, so its buttons
        /// have an adorner layer for the busy indicator.
        /// </summary>
        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded bubbles from child elements, so only the window's own Loaded event is
            // accepted, and content already wrapped is left alone.
            if (!(sender is Window window) || !ReferenceEquals(e.OriginalSource, window)
                || !(window.Content is UIElement content) || content is AdornerDecorator) return;

            // The content is detached first because a UIElement cannot have two logical parents at
            // once.
            window.Content = null;
            window.Content = new AdornerDecorator { Child = content };
        }

        private static void OnClick(object sender, RoutedEventArgs e)
        {
            // Clicks on a button whose overlay is already showing are ignored, so one run never
            // starts two watchers.
            if (!(sender is Button button) || !(button.Command is IAsyncRelayCommand command)
                || GetIsSaving(button)) return;

            // The last segment of the command's binding path names the operation.
            string path = BindingOperations.GetBindingExpression(button, ButtonBase.CommandProperty)?.ParentBinding.Path?.Path ?? "";
            // A missing binding gives an empty path, and LastIndexOf returns -1, so the whole path
            // is taken. Example: "Vm.SaveCommand" gives "SaveCommand".
            string member = path[(path.LastIndexOf('.') + 1)..];
            bool mutating =
                member.StartsWith("Save", StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("Submit", StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("Upload", StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("Update", StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("Change", StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("Assign", StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("Approve", StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("Sign", StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("Import", StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("Delete", StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("Remove", StringComparison.OrdinalIgnoreCase)
                || (button.Content is string label && label.Contains("Simpan", StringComparison.OrdinalIgnoreCase));
            // Only commands whose names suggest a change, or whose button text is "Simpan", get
            // the overlay.
            if (!mutating) return;

            new CommandWatch(button, command).Start();
        }

        /// <summary>
        /// Shows the busy indicator on a button until the returned scope is disposed.
        /// Calls while the button is already saving do not interrupt the active scope.
        /// </summary>
        public static IDisposable Show(Button button, string message = "Menyimpan…")
            => new FeedbackScope(button, message);

        /// <summary>Shows the busy indicator while a button's async command is running.</summary>
        private sealed class CommandWatch : IDisposable
        {
            private readonly Button _button;
            private readonly IAsyncRelayCommand _command;
            private IDisposable? _feedback;
            private bool _disposed;

            public CommandWatch(Button button, IAsyncRelayCommand command)
            {
                _button = button;
                _command = command;
            }

            public void Start()
            {
                _command.PropertyChanged += Changed;
                _button.Unloaded += Unloaded;
                // Check once after the current frame in case the command is already running.
                _button.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Update));
            }

            private void Changed(object? sender, PropertyChangedEventArgs? e)
            {
                // A null or empty property name means all properties changed, so it also triggers
                // a recheck.
                if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(IAsyncRelayCommand.IsRunning))
                {
                    // Async commands can raise PropertyChanged from a worker thread, while the
                    // adorner must be touched on the UI thread.
                    if (_button.Dispatcher.CheckAccess()) Update();
                    else _button.Dispatcher.BeginInvoke(Update);
                }
            }

            private void Update()
            {
                if (_disposed) return;
                // The indicator is shown at most once per watcher; the first moment IsRunning is
                // false ends the watch.
                if (_command.IsRunning && _feedback == null)
                    _feedback = SaveFeedback.Show(_button);
                else if (!_command.IsRunning)
                    Dispose();
            }

            private void Unloaded(object sender, RoutedEventArgs e) => Dispose();

            public void Dispose()
            {
                if (_disposed) return;
                // Setting the flag first makes repeated Unloaded and completion calls harmless.
                _disposed = true;
                _command.PropertyChanged -= Changed;
                _button.Unloaded -= Unloaded;
                _feedback?.Dispose();
            }
        }
        private sealed class FeedbackScope : IDisposable
        {
            private readonly Button _button;
            private readonly AdornerLayer? _layer;
            private readonly SavingAdorner? _adorner;
            private readonly bool _owns;
            private bool _disposed;
            public FeedbackScope(Button button, string message)
            {
                _button = button;
                // Only the outermost scope owns IsSaving; nested scopes stay disposable but change nothing.
                _owns = !GetIsSaving(button);
                if (!_owns) return;

                button.SetValue(IsSavingPropertyKey, true);

                // Without an adorner layer nothing is drawn, but IsSaving is still set and
                // cleared.
                _layer = AdornerLayer.GetAdornerLayer(button);
                if (_layer != null)
                {
                    _adorner = new SavingAdorner(button, message);
                    _layer.Add(_adorner);
                }

                button.Unloaded += Unloaded;
            }
            private void Unloaded(object sender, RoutedEventArgs e) => Dispose();

            public void Dispose()
            {
                // Non-owning scopes never touched the button, so they have nothing to undo.
                if (_disposed || !_owns) return;
                _disposed = true;
                _button.Unloaded -= Unloaded;
                // The infinite rotation is stopped explicitly before the adorner leaves the layer.
                _adorner?.Stop();
                if (_adorner != null) _layer?.Remove(_adorner);
                _button.SetValue(IsSavingPropertyKey, false);
            }
        }

        /// <summary>
        /// A rotating activity indicator with the operation's name, composed into one rounded
        /// pill that takes the button's colours and border and covers the button.
        /// </summary>
        private sealed class SavingAdorner : Adorner
        {
            private readonly Border _panel;
            private readonly TextBlock _label;
            private readonly RotateTransform _rotation = new RotateTransform();

            public SavingAdorner(Button button, string message) : base(button)
            {
                var ink = button.Foreground ?? Brushes.White;
                // A missing or fully transparent background falls back to white.
                var fill = button.Background is SolidColorBrush s && s.Color.A == 0 ? Brushes.White : button.Background ?? Brushes.White;
                var spinner = new Path
                {
                    // A three-quarter arc drawn clockwise from the top.
                    Data = Geometry.Parse("M 10,2 A 8,8 0 1 1 2,10"),
                    Stroke = ink,
                    StrokeThickness = 2,
                    Width = 20,
                    Height = 20,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = _rotation,
                    VerticalAlignment = VerticalAlignment.Center
                };

                _label = new TextBlock
                {
                    Text = message,
                    Foreground = ink,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(spinner);
                row.Children.Add(_label);

                _panel = new Border
                {
                    Background = fill,
                    BorderBrush = button.BorderBrush,
                    BorderThickness = button.BorderThickness,
                    CornerRadius = new CornerRadius(12),
                    Child = row,
                    ToolTip = message
                };

                // Name the panel and announce it politely to assistive technology.
                AutomationProperties.SetName(_panel, message);
                AutomationProperties.SetLiveSetting(_panel, AutomationLiveSetting.Polite);
                // The panel has to be registered as a visual child and returned from
                // GetVisualChild, or it is neither rendered nor hit-tested.
                AddVisualChild(_panel);

                // Swallow clicks that land on the pill while the command runs.
                PreviewMouseDown += (_, e) => { e.Handled = true; };

                // Honour the Windows animation-effects setting; ClientAreaAnimation is
                // false when "animate controls and elements" is switched off.
                if (SystemParameters.ClientAreaAnimation)
                    _rotation.BeginAnimation(RotateTransform.AngleProperty,
                        new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(850))
                        { RepeatBehavior = RepeatBehavior.Forever });
            }

            protected override int VisualChildrenCount => 1;
            protected override Visual GetVisualChild(int index)
            {
                if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
                return _panel;
            }

            protected override Size MeasureOverride(Size constraint)
            {
                // The pill is sized to the button, so it always covers it exactly.
                _panel.Measure(AdornedElement.RenderSize);
                return AdornedElement.RenderSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                // On a narrow button the text is hidden rather than clipped.
                _label.Visibility = finalSize.Width >= 130 ? Visibility.Visible : Visibility.Collapsed;
                _panel.Arrange(new Rect(finalSize));
                return finalSize;
            }

            public void Stop()
                => _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
