/*
 * Reskins the application while active by writing derived styles and brush and font resources into
 * the application resource dictionary, recording what each key held before. SetActive(true)
 * gathers type-keyed styles and a fixed set of named styles, clones each with BasedOn pointing at
 * the source, and adds setters chosen by target type and key text. It then points style-valued
 * setters at the matching clones and writes everything at once. SetActive(false), or any failure
 * while applying, puts recorded values back or removes keys that were added. Calls must be made on
 * the application's dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleDex.Services;

/// <summary>
/// Reskins the shipped workspace while the student workspace is focused. It
/// restores the shell resources on deactivation but deliberately does
/// not reload views, replay actions, or mutate any role's rendered state.
/// </summary>
public static class WorkspaceAppearance
{
    /// <summary>
    /// Keyed by resource key: present records whether the top-level dictionary held the key before
    /// the first write, and value is what it held. Entries are kept until Restore clears them.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<object, (bool present, object? value)> Originals = new();
    static readonly FontFamily Body = new("Segoe UI");
    static readonly FontFamily Display = new(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Sora");

    /// <summary>
    /// Only string keys in this set are reskinned; styles keyed by a Type are always included.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> StyleKeys = new([
        "AccountMenuItem", "Action", "ActionButton", "AnimStatCard", "AttendanceStatusCell", "AttendanceStatusRadio",
        "AvatarPrimary", "AvatarText", "BadgeGold", "BadgeGoldText", "BadgeMuted", "BadgeMutedText", "BadgePrimary",
        "BadgePrimaryText", "BadgeSuccess", "BadgeSuccessText", "BadgeWarning", "BadgeWarningText", "ButtonIcon",
        "ButtonOutline", "ButtonPrimary", "ButtonSecondary", "ButtonSurface", "CardInteractive", "CardStandard",
        "ChipIcon", "ComboBoxModern", "DashActionDanger", "DashActionInfo", "DashActionPrimary", "DashActionWarning",
        "DashColumnHeader", "DashEmptyState", "DashEmptyText", "DashGridCell", "DashGridRow", "DashHeroCard",
        "DashHeroSubtitle", "DashHeroTitle", "DashListBoxItem", "DashListRow", "DashPageSubtitle", "DashPageTitle",
        "DashRowMeta", "DashRowTitle", "DashSectionCard", "DashSectionSubtitle", "DashSectionTitle", "DashStatCard",
        "DashStatLabel", "DashStatValue", "Field", "FilterCombo", "FilterLabel", "FormLabel", "IconAction",
        "IconChip", "InputTextBox", "InstantProgressBar", "MonitorTabBase", "NavItemButtonStyle",
        "OperatorListRow", "OptionCheckBox", "OptionRadioButton", "PasswordBoxModern", "PrimaryButton",
        "QuestionPaletteButton", "QuietButton", "RoleBadge", "RoleBadgeText", "ScoreBox", "ScoreRow",
        "SidebarMenuGroup", "SkipButton", "StudioDashboardIllustration", "TabInput", "TabRiwayat", "TabRumah",
        "TableCell", "TableGrid", "TableHeader", "TextBoxModern", "WeekNav"
    ]);

    public static bool IsActive { get; private set; }
    /// <summary>
    /// The tuPortal argument of the last activation. It lets SetActive skip a repeat activation
    /// only when this flag also matches.
    /// </summary>
    static bool _tuPortal;

    /// <summary>
    /// Builds a new brush on each call; ColorConverter throws if the string is not a colour it can
    /// parse.
    /// </summary>
    static Brush Paint(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    public static void SetActive(bool active, bool tuPortal = false)
    {
        var app = Application.Current;
        if (app is null) return;
        // Returns early for deactivating while inactive, or activating while active with the same
        // tuPortal. Calling SetActive(true, true) while active with false instead goes on,
        // restores, and applies again.
        if (active == IsActive && (!active || _tuPortal == tuPortal)) return;
        // Throws when called off the UI thread, before any resource is touched.
        app.Dispatcher.VerifyAccess();
        // Switching personas must replace the previous safety snapshot with one
        // derived from the parent's pristine resources. Never capture the
        // student's already-reskinned brushes as their replacement
        if (active && IsActive) Restore(app.Resources);
        _tuPortal = tuPortal;

        if (!active)
        {
            // Deactivation only undoes recorded writes; nothing is rebuilt.
            Restore(app.Resources);
            return;
        }

        var resources = app.Resources;
        // Resolved from the pristine resources, because any earlier reskin was restored above.
        var shellStyles = Flatten(resources);
        // Snapshot of top-level keys only, taken before any write. Keys that live only in merged
        // dictionaries therefore count as absent, so Restore removes the top-level override and
        // the merged value shows again.
        var preexistingKeys = resources.Keys.Cast<object>().ToHashSet();
        // Every new value is gathered here first, so a failure in template loading or style
        // derivation happens before the resource dictionary is changed.
        var pending = new System.Collections.Generic.Dictionary<object, object>();

        void Set(object key, object value) => pending[key] = value;

        try
        {
            // Loads the button template from a component resource dictionary; a missing file or
            // key throws into the catch below and nothing stays applied.
            var workspaceButton = (ControlTemplate)new ResourceDictionary
            {
                Source = new Uri("/EldeZa;component/Themes/WorkspaceControls.xaml", UriKind.Relative)
            }["WorkspaceButtonTemplate"];

            // Keyed by instance, so each source style maps to exactly the clone built from it.
            var derived = new System.Collections.Generic.Dictionary<Style, Style>(System.Collections.Generic.ReferenceEqualityComparer.Instance);

            // Derive every shared style reachable from the application dictionary.
            // BasedOn is dynamic application state; object type is the reliable
            // discriminator rather than the X:Key naming convention.
            foreach (var pair in shellStyles)
            {
                // A style with no TargetType cannot be cloned with a target type, so it is left as
                // it is.
                if (pair.Value is not Style source || source.TargetType is null) continue;
                var targetType = source.TargetType;
                var key = pair.Key.ToString() ?? "";
                // BasedOn the source, so all of its setters still apply and only the setters added
                // below change anything.
                var style = new Style(targetType, source);

                void S(DependencyProperty p, object? v) { style.Setters.Add(new Setter(p, v)); }

                // Applies to Control and every subclass, alongside the narrower branches below.
                if (typeof(Control).IsAssignableFrom(targetType)) S(Control.FontFamilyProperty, Body);

                if (targetType == typeof(TextBlock))
                {
                    S(TextBlock.FontFamilyProperty, Body);
                    // Key text picks the look, for example DashSectionTitle matches Title and gets
                    // bold weight, the display font and then a 20 size from the explicit override
                    // below.
                    if (key.Contains("Title") || key.Contains("Heading"))
                    {
                        S(TextBlock.FontWeightProperty, FontWeights.Bold);
                        S(TextBlock.ForegroundProperty, Paint("#223D36"));
                    }
                    if (key.Contains("Subtitle") || key.Contains("Meta")) S(TextBlock.ForegroundProperty, Paint("#6A7D75"));
                    if (key.Contains("Title") || key.Contains("Heading")) S(TextBlock.FontFamilyProperty, Display);

                    // Explicit overrides for shared styles used across
                    // every Student tab (welcome card, section headers/subtitles).
                    if (key == "DashHeroTitle") { S(TextBlock.FontSizeProperty, 26d); S(TextBlock.ForegroundProperty, Brushes.White); }
                    if (key == "DashHeroSubtitle") { S(TextBlock.ForegroundProperty, Paint("#C2D8CB")); S(TextBlock.TextWrappingProperty, TextWrapping.Wrap); }
                    if (key == "DashSectionTitle") S(TextBlock.FontSizeProperty, 20d);
                }
                else if (targetType == typeof(Button))
                {
                    S(Control.TemplateProperty, workspaceButton);
                    // For example DashActionPrimary counts as an icon button through its
                    // DashAction prefix, so it gets 44 by 44, zero padding and centred content.
                    var icon = key == "ButtonIcon" || key == "IconAction" || key.StartsWith("DashAction", StringComparison.Ordinal);
                    S(Control.FontSizeProperty, 14d);
                    S(FrameworkElement.MinHeightProperty, icon ? 44d : 38d);
                    // Square icon-action buttons: zero padding with
                    // HorizontalContentAlignment pinned to Center and explicit
                    // square Width/Height of 44px.
                    S(Control.PaddingProperty, icon ? new Thickness(0) : new Thickness(14, 8, 14, 8));
                    if (icon)
                    {
                        S(FrameworkElement.WidthProperty, 44d);
                        S(FrameworkElement.HeightProperty, 44d);
                        S(FrameworkElement.MinWidthProperty, 44d);
                        S(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center);
                    }
                    S(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
                    S(Control.BorderThicknessProperty, new Thickness(1));
                    // DashActionPrimary is primary through Contains, giving the filled background
                    // and White text; DashActionDanger is neither primary nor the filled kind, so
                    // it keeps a White background with the danger foreground.
                    var primary = key == "ButtonPrimary" || key == "ButtonLarge" || key.Contains("Primary");
                    var danger = key.Contains("Danger") || key.Contains("Destructive");
                    S(Control.BackgroundProperty, primary ? Paint("#0D5947") : Brushes.White);
                    // Danger is tested first, so a key matching both danger and primary still gets
                    // the danger foreground.
                    S(Control.ForegroundProperty, danger ? Paint("#A22B32") : primary ? Brushes.White : Paint("#0D5947"));
                    S(Control.BorderBrushProperty, primary ? Paint("#0D5947") : Paint("#BDCDC5"));
                }
                else if (targetType == typeof(Border) && (key == "DashListRow" || key == "DashEmptyState"))
                {
                    // List rows and the empty state lose their card look; rows keep only a
                    // one-unit bottom rule.
                    S(Border.CornerRadiusProperty, new CornerRadius(0));
                    S(UIElement.EffectProperty, null);
                    S(Border.BackgroundProperty, Brushes.Transparent);
                    S(Border.BorderBrushProperty, Paint("#E1E8E2"));
                    S(Border.BorderThicknessProperty, key == "DashListRow" ? new Thickness(0, 0, 0, 1) : new Thickness(0));
                }
                else if (targetType == typeof(Border) && (key.Contains("Card") || key.Contains("Panel")
                    || key == "IconChip" || key == "DashHeroCard"))
                {
                    // DashHeroCard also matches here and then has its background, border, padding
                    // and minimum height replaced below.
                    S(Border.CornerRadiusProperty, new CornerRadius(12));
                    S(UIElement.EffectProperty, null);
                    S(Border.BackgroundProperty, Brushes.White);
                    S(Border.BorderBrushProperty, Paint("#E1E8E2"));
                    S(Border.BorderThicknessProperty, new Thickness(1));
                    if (key == "DashHeroCard")
                    {
                        S(Border.BackgroundProperty, Paint("#135843"));
                        S(Border.BorderThicknessProperty, new Thickness(0));
                        S(Border.PaddingProperty, new Thickness(28));
                        S(FrameworkElement.MinHeightProperty, 142d);
                    }
                }
                else if (targetType == typeof(DataGrid))
                {
                    S(Control.FontSizeProperty, 14d);
                    S(Control.BackgroundProperty, Brushes.White);
                    S(Control.ForegroundProperty, Paint("#223D36"));
                    S(Control.BorderBrushProperty, Paint("#E1E8E2"));
                    S(DataGrid.RowBackgroundProperty, Brushes.White);
                    S(DataGrid.AlternatingRowBackgroundProperty, Paint("#FAFCF7"));
                    S(DataGrid.HorizontalGridLinesBrushProperty, Paint("#E1E8E2"));
                }
                else if (targetType == typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
                {
                    S(Control.BackgroundProperty, Paint("#F3F6EF"));
                    S(Control.ForegroundProperty, Paint("#62765E"));
                    S(Control.FontFamilyProperty, Body);
                    S(Control.PaddingProperty, new Thickness(10, 9, 10, 9));
                }
                else if (targetType == typeof(TextBox) || targetType == typeof(ComboBox))
                {
                    S(Control.FontSizeProperty, 14d);
                    S(Control.ForegroundProperty, Paint("#223D36"));
                    S(Control.BorderBrushProperty, Paint("#D8E2D5"));
                    S(Control.BackgroundProperty, Brushes.White);
                }
                else if (targetType == typeof(UserControl))
                {
                    S(Control.ForegroundProperty, Paint("#223D36"));
                }
                else if (targetType == typeof(Image) && key == "StudioDashboardIllustration")
                {
                    // Student rail is near-achromatic icon-only: no studio-art illustration in the operator UI
                    S(Image.VisibilityProperty, Visibility.Collapsed);
                }

                // Every style that passed the TargetType check is written, even when no branch
                // added a setter.
                Set(pair.Key, style);
                derived[source] = style;
            }

            // Repoint setters whose value is a shared style at that style's
            // derived clone. Walk bases root-first so inherited setters are
            // expressed too.
            foreach (var pair in derived)
            {
                // The stack reverses the BasedOn chain, so setters are visited from the root base
                // down to the source and the most derived setter is added last.
                var chain = new Stack<Style>();
                for (var current = pair.Key; current != null; current = current.BasedOn) chain.Push(current);

                foreach (var original in chain)
                    foreach (var setter in original.Setters.OfType<Setter>())
                        if (setter.Value is Style inheritedSource && derived.TryGetValue(inheritedSource, out var inheritedClone))
                            pair.Value.Setters.Add(new Setter(setter.Property, inheritedClone));
            }

            // Brush and font resources used by inline markup and global
            // WPF element styles.
            (string key, string hex)[] brushes = [
                ("Primary","#0D5947"),("PrimaryDark","#104A39"),("PrimaryLight","#1C7358"),
                ("PrimarySoft","#E6F0E5"),("Background","#F5F7F3"),("Surface","#FFFFFF"),
                ("SurfaceAlt","#F3F6EF"),("Foreground","#223D36"),("TextPrimary","#223D36"),
                ("TextSecondary","#6A7D75"),("TextTertiary","#6A7D75"),("Border","#E1E8E2"),
                ("BorderMuted","#E8EEE4"),("BorderStrong","#BDCDC5"),("DashInk","#223D36"),
                ("DashRule","#E1E8E2"),("DashPaper","#F5F7F3"),("DashCard","#FFFFFF"),
                ("StudioCardSurface","#FFFFFF"),("StudioHeroSurface","#FFFFFF"),("StudioNavSurface","#FFFFFF")
            ];
            // These keys are written whether or not the dictionary already holds them.
            foreach (var (key, hex) in brushes) Set(key, Paint(hex));
            Set("FontBody", Body);
            Set("FontDisplay", Display);
            Set("DashSerif", Display);

            foreach (var resource in pending)
            {
                // TryAdd keeps the first recorded original, so a key written again before Restore
                // keeps its pristine value. The original is recorded before the write, so a key
                // whose write fails is still restored.
                Originals.TryAdd(resource.Key, (preexistingKeys.Contains(resource.Key),
                    preexistingKeys.Contains(resource.Key) ? resources[resource.Key] : null));
                // Wraps the error with the key that failed, then the outer catch restores.
                try { resources[resource.Key] = resource.Value; }
                catch (Exception ex) { throw new InvalidOperationException($"Workspace resource: {resource.Key}", ex); }
            }
            // Set only after every write has succeeded.
            IsActive = true;
        }
        catch
        {
            // Restores whatever was recorded so far and clears the record, then rethrows, so a
            // failed activation leaves IsActive false.
            Restore(resources);
            throw;
        }
    }

    /// <summary>
    /// Collects eligible styles from the dictionary and all nested merged dictionaries into one map
    /// keyed by resource key.
    /// </summary>
    static System.Collections.Generic.Dictionary<object, object> Flatten(ResourceDictionary dictionary)
    {
        var result = new System.Collections.Generic.Dictionary<object, object>();

        void Visit(ResourceDictionary node)
        {
            // Merged dictionaries are visited before local keys; the order does not change values,
            // because each one is read back through the root.
            foreach (var merged in node.MergedDictionaries) Visit(merged);
            foreach (var key in node.Keys.Cast<object>())
            {
                // WPF stores implicit element styles under Type; explicit named
                // workspace styles are strings. Keep the curated string set.
                if (key is not Type && (key is not string name || !StyleKeys.Contains(name))) continue;
                // Lookup goes through the root dictionary, so the stored style is the one the
                // application resolves for that key, whichever dictionary provides it.
                if (dictionary[key] is Style style) result[key] = style;
            }
        }

        Visit(dictionary);
        return result;
    }

    /// <summary>
    /// Undoes every recorded write and clears the record, so a second call with nothing recorded
    /// only sets IsActive to false.
    /// </summary>
    static void Restore(ResourceDictionary resources)
    {
        foreach (var resource in Originals)
        {
            // Keys that existed get their old value back; keys added by the reskin are removed
            // from the top level.
            if (resource.Value.present) resources[resource.Key] = resource.Value.value!;
            else resources.Remove(resource.Key);
        }
        Originals.Clear();
        IsActive = false;
    }
}
