/*
 * Runs the launcher's main window, built on a fixed 1680 by 936 design canvas that is scaled
 * uniformly to fit the window. A game selector dock opens on hover, on keyboard focus or when its
 * toggle is pinned, and it closes after a short timer. A version counter stops stale focus moves
 * and animation completions from acting on a later state. A character theme places the artwork,
 * builds its fade masks and writes accent brushes into the application, window and surface
 * resources. SetLauncherScale keeps the window size, the saved position settings and the scale
 * transform in step, while _isSynchronizingSize stops size-change handlers from feeding back into
 * it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.UI.Controls;
using EvdeVia.View.Controls;
using EvdeVia.ViewModel;
using Wpf.Ui.Mvvm.Contracts;

namespace EvdeVia;

/// <summary>
/// MainWindow.xaml 的互動邏輯
/// </summary>
public partial class MainWindow : BrasatecWindow
{
    #region Constants
    /// <summary>
    /// Decides which pointer direction drives a bottom-right corner drag. It stays None until the
    /// pointer has moved more than 2 pixels from the drag start.
    /// </summary>
    private enum ResizeAxis
    {
        None,
        Horizontal,
        Vertical
    }

    /// <summary>
    /// Distance in design units that the closed dock sits above its open position.
    /// AnimateGameSelector targets Y = -8 when closing.
    /// </summary>
    private const double GameMenuOffset = 8;
    /// <summary>
    /// Design canvas size. Every scale is a window dimension divided by these values, so scale 1
    /// means a 1680 by 936 window and scale 1.5 means 2520 by 1404.
    /// </summary>
    private const double DesignWidth = 1680;
    private const double DesignHeight = 936;
    /// <summary>
    /// Scale bounds. ClampScale can lower the upper bound to fit the current monitor, but it never
    /// lowers it below 0.5.
    /// </summary>
    private const double MinLauncherScale = 0.5;
    private const double MaxLauncherScale = 2;
    /// <summary>
    /// Corner radius of the surface clip. It is passed unscaled, so it is 12 at every scale.
    /// </summary>
    private const double LauncherCornerRadius = 12;
    /// <summary>
    /// Resize frame overlay bounds in design units. They cover the whole canvas, and
    /// PositionResizeFrameOverlay multiplies each one by the current scale.
    /// </summary>
    private const double ResizeFrameLeft = 0;
    private const double ResizeFrameTop = 0;
    private const double ResizeFrameRight = 1680;
    private const double ResizeFrameBottom = 936;
    private const double ResizeFrameWidth = 1680;
    private const double ResizeFrameHeight = 936;
    #endregion

    /// <summary>
    /// Logical open state. It is set before any animation starts, so deferred callbacks and timer
    /// ticks can check whether the selector is still meant to be open.
    /// </summary>
    private bool _isGameSelectorOpen;
    /// <summary>
    /// True only while CloseGameSelector unchecks the toggle itself. It stops the Unchecked handler
    /// from calling CloseGameSelector again.
    /// </summary>
    private bool _resettingGameSelectorPin;
    /// <summary>
    /// Incremented on every AnimateGameSelector call. Deferred focus moves and animation
    /// completions keep a copy of it and do nothing if it has changed since.
    /// </summary>
    private int _gameSelectorAnimationVersion;
    /// <summary>
    /// Set while code is changing the window size, so MainWindow_OnSizeChanged does not record that
    /// change and EnsureSizeFitsCurrentMonitor does not run again inside itself.
    /// </summary>
    private bool _isSynchronizingSize;
    /// <summary>
    /// Stays false until a saved size has been applied once. Until then, size changes are not
    /// turned into a saved scale.
    /// </summary>
    private bool _hasAppliedInitialWindowSize;
    /// <summary>
    /// Set while an update is being stopped during close. A repeated close request is then
    /// cancelled without starting a second stop.
    /// </summary>
    private bool _waitingForUpdateShutdown;
    /// <summary>
    /// Set after the update has stopped, so the Close call issued afterwards is not cancelled
    /// again.
    /// </summary>
    private bool _updateShutdownComplete;
    /// <summary>
    /// Makes sure the window subscribes only once to the static SystemParameters event. The flag is
    /// cleared again on unload.
    /// </summary>
    private bool _ambientParametersSubscribed;
    /// <summary>
    /// The settings instance whose LauncherBackgroundChanged event this window subscribed to. It is
    /// kept so the handler can be removed on unload.
    /// </summary>
    private SettingsViewModel? _themeSettings;
    /// <summary>
    /// Created on the first scheduled close and reused after that.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _gameSelectorCloseTimer;
    /// <summary>
    /// Pointer position in window coordinates at drag start. It is used only to measure travel when
    /// choosing the corner axis.
    /// </summary>
    private Point _resizeStartPointer;
    private ResizeAxis _resizeDominantAxis = ResizeAxis.None;
    /// <summary>
    /// Offset from the scaled canvas's bottom-right corner to the pointer at drag start.
    /// Subtracting it keeps that offset during the drag, so the edge does not jump. Example: at
    /// scale 1 with the pointer at (1670, 930), the offsets are -10 and -6.
    /// </summary>
    private double _resizePointerOffsetX;
    private double _resizePointerOffsetY;

    /// <summary>
    /// True when the toggle is focused or focus is anywhere inside the panel. This decides whether
    /// closing should return focus to the toggle.
    /// </summary>
    private bool GameSelectorHasKeyboardFocus =>
        GameSelectorToggle.IsKeyboardFocusWithin || GameSelectorPanel.IsKeyboardFocusWithin;

    /// <summary>
    /// Does nothing while the toggle is hidden or disabled. If the selector is already open, the
    /// call only cancels a pending hover close and may move focus. The login server selector is
    /// closed first, so the two overlays are not open at the same time.
    /// </summary>
    private void OpenGameSelector(bool moveFocus)
    {
        if (!GameSelectorToggle.IsVisible || !GameSelectorToggle.IsEnabled)
            return;

        // Cancels a pending hover close, so reopening is not undone when the 200 ms timer fires.
        _gameSelectorCloseTimer?.Stop();
        CloseLoginServerSelector();

        if (!_isGameSelectorOpen)
        {
            _isGameSelectorOpen = true;
            GameSelectorPanel.Visibility = Visibility.Visible;
            GameSelectorPanel.IsEnabled = true;
            GameSelectorPanel.IsHitTestVisible = true;
            GameSelectorBackdrop.Visibility = Visibility.Visible;
            // The chevron points the other way while the selector is open. CloseGameSelector sets
            // it back to 0.
            GameSelectorChevronRotation.Angle = 180;
            AnimateGameSelector(true);
        }

        if (moveFocus)
        {
            // Captures the version that AnimateGameSelector just set. If the selector closes or is
            // animated again before this Input-priority callback runs, the focus move is dropped.
            var version = _gameSelectorAnimationVersion;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                if (!_isGameSelectorOpen || version != _gameSelectorAnimationVersion)
                    return;

                // Focus goes to the first usable choice in this order. If none can take it, focus
                // goes to the close button, so keyboard focus still lands inside the selector.
                if (LegacyGameChoice.IsEnabled)
                    LegacyGameChoice.Focus();
                else if (WorldGameChoice.IsVisible && WorldGameChoice.IsEnabled)
                    WorldGameChoice.Focus();
                else if (SeasonalGameChoice.IsVisible && SeasonalGameChoice.IsEnabled)
                    SeasonalGameChoice.Focus();
                else
                    GameSelectorClose.Focus();
            });
        }
    }

    /// <summary>
    /// Checking the toggle pins the selector open and moves focus into it.
    /// </summary>
    private void GameSelectorToggle_OnChecked(object sender, RoutedEventArgs e)
    {
        OpenGameSelector(moveFocus: true);
    }

    /// <summary>
    /// A user uncheck closes the selector without returning focus. Unchecks made by
    /// CloseGameSelector itself are ignored through _resettingGameSelectorPin.
    /// </summary>
    private void GameSelectorToggle_OnUnchecked(object sender, RoutedEventArgs e)
    {
        if (!_resettingGameSelectorPin)
            CloseGameSelector(restoreFocus: false);
    }

    /// <summary>
    /// Hovering opens the selector without taking focus.
    /// </summary>
    private void GameSelectorDock_OnMouseEnter(object sender, MouseEventArgs e)
    {
        OpenGameSelector(moveFocus: false);
    }

    /// <summary>
    /// Leaving with the pointer or with focus only schedules a close. The timer checks both again
    /// before actually closing.
    /// </summary>
    private void GameSelectorDock_OnMouseLeave(object sender, MouseEventArgs e)
    {
        ScheduleGameSelectorClose();
    }

    private void GameSelectorDock_OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        ScheduleGameSelectorClose();
    }

    /// <summary>
    /// Restarts a 200 ms timer. It schedules nothing when the selector is closed or pinned. When
    /// the timer fires, the selector closes only if it is still unpinned and neither the pointer
    /// nor keyboard focus is over the toggle or the panel.
    /// </summary>
    private void ScheduleGameSelectorClose()
    {
        if (!_isGameSelectorOpen || GameSelectorToggle.IsChecked == true)
            return;

        if (_gameSelectorCloseTimer is null)
        {
            _gameSelectorCloseTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Input,
                Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _gameSelectorCloseTimer.Tick += (_, _) =>
            {
                // Stopping on the first tick makes each scheduled close a one-shot.
                _gameSelectorCloseTimer.Stop();
                if (GameSelectorToggle.IsChecked != true && !GameSelectorToggle.IsMouseOver &&
                    !GameSelectorPanel.IsMouseOver && !GameSelectorHasKeyboardFocus)
                {
                    CloseGameSelector(restoreFocus: false);
                }
            };
        }

        // Stop followed by Start restarts the interval. Repeated leave events therefore push the
        // close back instead of queuing several closes.
        _gameSelectorCloseTimer.Stop();
        _gameSelectorCloseTimer.Start();
    }

    /// <summary>
    /// Acts only when the active page content is a NewsUserControl; otherwise nothing happens.
    /// </summary>
    private void CloseLoginServerSelector()
    {
        (ActivePageContent?.Content as NewsUserControl)?.CloseLoginServerSelector();
    }

    /// <summary>
    /// When the toggle becomes hidden or disabled, the selector closes at once without animation.
    /// </summary>
    private void GameSelectorToggle_OnAvailabilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (GameSelectorToggle is { IsVisible: false } or { IsEnabled: false })
            CloseGameSelector(restoreFocus: false, animate: false);
    }

    /// <summary>
    /// Hiding the overlay closes the selector without animation, so no fade is left running on an
    /// invisible element.
    /// </summary>
    private void GameSelectorOverlay_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is false)
            CloseGameSelector(restoreFocus: false, animate: false);
    }

    /// <summary>
    /// Closes and unpins the selector. Calls made while any of the three named elements is null
    /// return early, and only a pending timer is stopped.
    /// </summary>
    internal void CloseGameSelector(bool restoreFocus, bool animate = true)
    {
        _gameSelectorCloseTimer?.Stop();

        if (GameSelectorPanel is null || GameSelectorToggle is null || GameSelectorDockTransform is null)
            return;

        // wasOpen limits the animation to a real close. Closing an already closed selector just
        // snaps to the closed values.
        var wasOpen = _isGameSelectorOpen;
        _isGameSelectorOpen = false;
        // The flag is cleared in finally, so a throw cannot leave Unchecked suppressed for good.
        // SetCurrentValue changes the value without replacing any binding on IsChecked.
        _resettingGameSelectorPin = true;
        try
        {
            GameSelectorToggle.SetCurrentValue(
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, false);
        }
        finally
        {
            _resettingGameSelectorPin = false;
        }

        // The backdrop and hit testing are turned off before the fade, so clicks pass through the
        // panel while it fades out.
        GameSelectorBackdrop.Visibility = Visibility.Collapsed;
        GameSelectorPanel.IsHitTestVisible = false;

        // Focus goes back to the toggle when this is requested and the toggle can take it.
        // Otherwise any focus inside the panel is cleared, so it is not left on an element that is
        // about to be disabled.
        if (restoreFocus && GameSelectorToggle.IsVisible && GameSelectorToggle.IsEnabled)
            GameSelectorToggle.Focus();
        else if (GameSelectorPanel.IsKeyboardFocusWithin)
            Keyboard.ClearFocus();

        // The panel is disabled only after focus has been handled, because disabling it earlier
        // would drop the focus that the code above decides about.
        GameSelectorPanel.IsEnabled = false;
        GameSelectorChevronRotation.Angle = 0;
        AnimateGameSelector(false, animate && wasOpen);
    }

    /// <summary>
    /// Animates the dock's Y and the panel's opacity from their current values to the targets: 0
    /// and 1 when opening, -8 and 0 when closing, over 180 ms with a cubic ease-out. The panel is
    /// collapsed only when a close finishes.
    /// </summary>
    private void AnimateGameSelector(bool open, bool animate = true)
    {
        var animationVersion = ++_gameSelectorAnimationVersion;
        // The start values are read while any earlier animation is still applied, so a reversed
        // animation starts from the on-screen position.
        var startY = GameSelectorDockTransform.Y;
        var startOpacity = GameSelectorPanel.Opacity;
        var targetY = open ? 0.0 : -GameMenuOffset;
        var targetOpacity = open ? 1.0 : 0.0;

        // Removing the running animations and then setting the base values to the targets means
        // the properties rest on the targets when a FillBehavior.Stop animation ends.
        GameSelectorDockTransform.BeginAnimation(TranslateTransform.YProperty, null);
        GameSelectorPanel.BeginAnimation(OpacityProperty, null);
        GameSelectorDockTransform.Y = targetY;
        GameSelectorPanel.Opacity = targetOpacity;

        // Snaps instead of animating when animation is turned off by the caller or the system, or
        // when both values are already within 0.1 units and 0.01 opacity of their targets. A
        // snapped close collapses the panel at once.
        if (!animate || !SystemParameters.ClientAreaAnimation ||
            (Math.Abs(startY - targetY) < 0.1 && Math.Abs(startOpacity - targetOpacity) < 0.01))
        {
            if (!open)
                GameSelectorPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var translateAnimation = new System.Windows.Media.Animation.DoubleAnimation(
            startY,
            targetY,
            TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
        };
        // Collapses the panel only if no newer animation has started and the selector is still
        // closed. This stops an old completion from hiding a panel that was reopened.
        translateAnimation.Completed += (_, _) =>
        {
            if (animationVersion == _gameSelectorAnimationVersion && !_isGameSelectorOpen)
                GameSelectorPanel.Visibility = Visibility.Collapsed;
        };
        GameSelectorDockTransform.BeginAnimation(TranslateTransform.YProperty, translateAnimation,
            System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);

        GameSelectorPanel.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
            startOpacity,
            targetOpacity,
            TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
        }, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Any navigation tab click closes the selector. The positional false is restoreFocus.
    /// </summary>
    private void NavigationTab_OnClick(object sender, RoutedEventArgs e)
    {
        CloseGameSelector(false);
    }

    private void GameSelectorClose_OnClick(object sender, RoutedEventArgs e)
    {
        CloseGameSelector(restoreFocus: true);
    }

    /// <summary>
    /// Picking a choice closes the selector and returns focus to the toggle.
    /// </summary>
    private void GameSelectorChoice_OnClick(object sender, RoutedEventArgs e)
    {
        CloseGameSelector(restoreFocus: true);
    }

    /// <summary>
    /// A backdrop click closes the selector. Focus returns to the toggle only if it was inside the
    /// selector, and marking the click handled keeps it from reaching elements underneath.
    /// </summary>
    private void GameSelectorBackdrop_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        CloseGameSelector(GameSelectorHasKeyboardFocus);
        e.Handled = true;
    }

    /// <summary>
    /// Wired to the window's PreviewKeyDown, so it sees keys before the focused control handles
    /// them.
    /// </summary>
    private void GameSelector_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handles keys on the focused toggle. If it is unpinned, any of the four keys checks it,
        // and the Checked handler opens the selector. If it is pinned, Enter or Space unchecks it,
        // which closes the selector, while Right or Down reopens the selector and moves focus in.
        if (GameSelectorToggle.IsKeyboardFocused && e.Key is Key.Enter or Key.Space or Key.Right or Key.Down)
        {
            var pinOpen = GameSelectorToggle.IsChecked == true;
            // The key pattern binds as one combinator, so this reads pinOpen && (key is Enter or
            // Space).
            var unpin = pinOpen && e.Key is Key.Enter or Key.Space;
            if (pinOpen && !unpin)
                OpenGameSelector(moveFocus: true);
            else
                GameSelectorToggle.SetCurrentValue(
                    System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, !unpin);
            e.Handled = true;
            return;
        }

        // The remaining keys matter only while the selector is open.
        if (!_isGameSelectorOpen)
            return;

        // Escape closes the selector even when focus is elsewhere. The key is marked handled only
        // when focus was inside the selector, so other Escape handlers still receive it in the
        // other case.
        if (e.Key == Key.Escape)
        {
            var hasFocus = GameSelectorHasKeyboardFocus;
            CloseGameSelector(restoreFocus: hasFocus);
            e.Handled = hasFocus;
            return;
        }

        // The navigation keys below apply only when focus is in the selector.
        if (!GameSelectorHasKeyboardFocus)
            return;

        if (e.Key == Key.Left)
        {
            CloseGameSelector(restoreFocus: true);
            e.Handled = true;
            return;
        }

        // Home, End, Up and Down move among the visible, enabled choices and wrap around. With
        // three choices: Down from index 2 gives (2+1+3)%3 = 0, and Up from 0 gives (0-1+3)%3 = 2.
        // With no choice focused (index -1), Down goes to 0 and Up goes to the last choice.
        if (e.Key is Key.End or Key.Home or Key.Up or Key.Down)
        {
            var choices = new[] { LegacyGameChoice, WorldGameChoice, SeasonalGameChoice }
                .Where(choice => choice.IsVisible && choice.IsEnabled)
                .ToArray();
            if (choices.Length > 0)
            {
                var currentIndex = Array.FindIndex(choices, choice => choice.IsKeyboardFocused);
                var index = e.Key switch
                {
                    Key.Home => 0,
                    Key.End => choices.Length - 1,
                    Key.Down => (currentIndex + 1 + choices.Length) % choices.Length,
                    _ => currentIndex < 0 ? choices.Length - 1 : (currentIndex - 1 + choices.Length) % choices.Length
                };
                choices[index].Focus();
            }
            else
            {
                // When no choice is usable, focus goes to the close button, so it stays inside the
                // selector.
                GameSelectorClose.Focus();
            }

            e.Handled = true;
        }
    }

    /// <summary>
    /// Applies the currently selected theme before the window is shown. The selection passed is
    /// null when no settings service is available. The constructor also registers the dialog and
    /// snackbar hosts and wires the lifecycle events, which keep the selector and ambient effects
    /// in step with the window state.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ApplyCharacterTheme(LauncherCharacterThemes.ResolveSelection(App.GetService<SettingsViewModel>()
            ?.SelectedLauncherBackground));
        App.GetService<EvdeVia.UI.Services.IDialogService>()?.SetDialogControl(RootDialog);
        App.GetService<ISnackbarService>()?.SetSnackbarControl(RootSnackbar);

        Loaded += MainWindow_OnLoaded;
        Unloaded += MainWindow_OnUnloaded;
        IsVisibleChanged += (_, _) => UpdateAmbientActivity();
        SizeChanged += MainWindow_OnSizeChanged;
        Closing += MainWindow_OnClosing;
        PreviewKeyDown += GameSelector_OnPreviewKeyDown;
        Activated += (_, _) => UpdateAmbientActivity();
        // Losing activation closes both selectors at once and pauses ambient effects.
        Deactivated += (_, _) =>
        {
            CloseGameSelector(false, animate: false);
            CloseLoginServerSelector();
            UpdateAmbientActivity();
        };
    }

    /// <summary>
    /// Can be called again at any time. It positions the viewport and the artwork on their canvas,
    /// builds a mask that fades the artwork's top and left edges, loads both images and writes all
    /// derived brushes and colours under fixed resource keys.
    /// </summary>
    internal void ApplyCharacterTheme(LauncherCharacterTheme theme)
    {
        LauncherBackgroundArtwork.SetCurrentValue(Image.SourceProperty, LoadThemeImage(theme.BackgroundImageUri));
        CharacterViewport.SetValue(Canvas.LeftProperty, theme.ViewportBounds.X);
        CharacterViewport.SetValue(Canvas.TopProperty, theme.ViewportBounds.Y);
        CharacterViewport.Width = theme.ViewportBounds.Width;
        CharacterViewport.Height = theme.ViewportBounds.Height;
        Brush? characterMask = null;
        // Absolute mapping uses the artwork's own coordinates. Offsetting by -ImageBounds.Y makes
        // the fade start at the top edge of the parent canvas. Example: with ImageBounds.Y = -40
        // and a fade of 120, the gradient runs from local y 40 (transparent) to 160 (opaque).
        if (theme.ArtworkTopFade > 0)
        {
            var topFade = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(0, -theme.ImageBounds.Y),
                EndPoint = new Point(0, theme.ArtworkTopFade - theme.ImageBounds.Y),
                GradientStops = new GradientStopCollection
                {
                    new(Colors.Transparent, 0),
                    new(Colors.White, 1)
                }
            };
            characterMask = topFade;
        }

        // The same horizontal fade, measured from the parent canvas's left edge.
        if (theme.ArtworkLeftFade > 0)
        {
            var leftFade = new LinearGradientBrush(
                Colors.Transparent,
                Colors.White,
                new Point(-theme.ImageBounds.X, 0),
                new Point(theme.ArtworkLeftFade - theme.ImageBounds.X, 0))
            {
                MappingMode = BrushMappingMode.Absolute
            };
            // When both fades apply, the left fade fills the image rectangle and the top fade
            // masks the group, so each point's alpha is the product of the two. Using the image
            // bounds as both Viewbox and Viewport maps the drawing one to one onto the artwork.
            if (characterMask == null)
            {
                characterMask = leftFade;
            }
            else
            {
                var maskBounds = new Rect(
                    0,
                    0,
                    theme.ImageBounds.Width,
                    theme.ImageBounds.Height);
                characterMask = new DrawingBrush(new DrawingGroup
                {
                    OpacityMask = characterMask,
                    Children =
                    {
                        new GeometryDrawing(leftFade, null, new RectangleGeometry(maskBounds))
                    }
                })
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = maskBounds,
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewport = maskBounds
                };
            }
        }

        // The mask stays null when neither fade is positive, which also clears any mask left by
        // the previous theme.
        characterMask?.Freeze();
        CharacterArtwork.OpacityMask = characterMask;
        CharacterArtwork.SetValue(Canvas.LeftProperty, theme.ImageBounds.X);
        CharacterArtwork.SetValue(Canvas.TopProperty, theme.ImageBounds.Y);
        CharacterArtwork.Width = theme.ImageBounds.Width;
        CharacterArtwork.Height = theme.ImageBounds.Height;
        CharacterArtwork.Source = LoadThemeImage(theme.SourceImageUri);
        // The headline gets a vertical gradient (angle 90) from the gradient colour to the title
        // colour when the theme defines one. Otherwise it gets a solid title colour.
        Brush headlineBrush = theme.HeadlineGradientColor is { } gradientColor
            ? new LinearGradientBrush(gradientColor, theme.TitleColor, 90)
            : new SolidColorBrush(theme.TitleColor);
        headlineBrush.Freeze();

        // Accent variants come from brush opacity: 0.7 for the border, 0.20 for subtle, 0.07 for
        // faint and 0.32 for selection. The hover border is the accent blended 20% toward white.
        SetCharacterThemeResource("LauncherAccentBrush", FrozenColorBrush(theme.AccentColor));
        SetCharacterThemeResource("LauncherTitleBrush", FrozenColorBrush(theme.TitleColor));
        SetCharacterThemeResource("LauncherHeadlineBrush", headlineBrush);
        SetCharacterThemeResource("LauncherAccentBorderBrush", FrozenColorBrush(theme.AccentColor, 0.7));
        SetCharacterThemeResource("LauncherAccentHoverBorderBrush",
            FrozenColorBrush(BlendColor(theme.AccentColor, Colors.White, 0.20)));
        SetCharacterThemeResource("LauncherAccentSubtleBrush", FrozenColorBrush(theme.AccentColor, 0.20));
        SetCharacterThemeResource("LauncherAccentFaintBrush", FrozenColorBrush(theme.AccentColor, 0.07));
        SetCharacterThemeResource("LauncherAccentSelectionBrush", FrozenColorBrush(theme.AccentColor, 0.32));
        SetCharacterThemeResource("LauncherAccentColor", theme.AccentColor);
        // The glow keeps the accent's RGB with alpha 82 of 255. The transparent variant keeps the
        // same RGB with alpha 0.
        SetCharacterThemeResource("LauncherAccentGlowColor",
            Color.FromArgb(82, theme.AccentColor.R, theme.AccentColor.G, theme.AccentColor.B));
        SetCharacterThemeResource("LauncherAccentTransparentColor",
            Color.FromArgb(0, theme.AccentColor.R, theme.AccentColor.G, theme.AccentColor.B));
        // The button gradient runs top to bottom: a highlight at 0, the plain accent at 0.48 and
        // the accent darkened 22% at the bottom. Without a theme highlight, accent (200,150,50)
        // blended 45% toward white gives (225,197,142).
        var buttonBrush = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1),
            GradientStops = new GradientStopCollection
            {
                new(theme.ButtonHighlightColor ?? BlendColor(theme.AccentColor, Colors.White, 0.45), 0),
                new(theme.AccentColor, 0.48),
                new(BlendColor(theme.AccentColor, Colors.Black, 0.22), 1)
            }
        };
        buttonBrush.Freeze();
        SetCharacterThemeResource("LauncherButtonBackgroundBrush", buttonBrush);
        SetCharacterThemeResource("LauncherButtonBorderBrush",
            FrozenColorBrush(BlendColor(theme.AccentColor, Colors.Black, 0.28)));
        // The button foreground is a fixed dark colour that does not depend on the theme.
        SetCharacterThemeResource("LauncherButtonForegroundBrush", FrozenColorBrush(Color.FromRgb(23, 19, 13)));
        // When the theme has no effects preset, its Id is used as the preset.
        AmbientEffects.ApplyTheme(theme.EffectsPreset ?? theme.Id);
        UpdateAmbientActivity();
    }

    /// <summary>
    /// OnLoad decodes the whole image during EndInit, so the frozen bitmap does not depend on its
    /// source afterwards. Relative URIs resolve against the application pack root.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage LoadThemeImage(Uri uri)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.BaseUri = new Uri("pack://application:,,,/");
        image.UriSource = uri;
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Writes the same value into the application, window and LauncherSurface dictionaries. A
    /// resource lookup stops at the nearest dictionary that holds the key, so updating only one
    /// level could leave a stale value visible below it.
    /// </summary>
    private void SetCharacterThemeResource(string key, object value)
    {
        if (Application.Current is { } application)
            application.Resources[key] = value;
        Resources[key] = value;
        LauncherSurface.Resources[key] = value;
    }

    /// <summary>
    /// The opacity is set on the brush, so the colour itself keeps its alpha.
    /// </summary>
    private static SolidColorBrush FrozenColorBrush(Color color, double opacity = 1)
    {
        var brush = new SolidColorBrush(color) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Interpolates each channel linearly and rounds it. FromRgb gives an opaque result, so the
    /// alpha is dropped. Example: R 200 blended 0.22 toward black gives 200 - 44 = 156.
    /// </summary>
    private static Color BlendColor(Color source, Color target, double amount)
    {
        return Color.FromRgb(
            (byte)Math.Round(source.R + (target.R - source.R) * amount),
            (byte)Math.Round(source.G + (target.G - source.G) * amount),
            (byte)Math.Round(source.B + (target.B - source.B) * amount));
    }

    /// <summary>
    /// Subscribes to background changes only once and reapplies the theme, in case the selection
    /// has changed since the constructor ran.
    /// </summary>
    private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_themeSettings == null)
        {
            var settings = App.GetService<SettingsViewModel>();
            if (settings != null)
            {
                _themeSettings = settings;
                settings.LauncherBackgroundChanged += MainWindow_OnLauncherBackgroundChanged;
                ApplyCharacterTheme(LauncherCharacterThemes.ResolveSelection(settings.SelectedLauncherBackground));
            }
        }

        // Retries the initial sizing when the attempt in OnSourceInitialized returned early, for
        // example because settings were not available.
        if (!_hasAppliedInitialWindowSize)
            EnsureSizeFitsCurrentMonitor();
        // Reapplies the transform, clip and overlay from the saved size on every load.
        ApplyScaleFromSettings();
        if (!_ambientParametersSubscribed)
        {
            SystemParameters.StaticPropertyChanged += MainWindow_OnSystemParametersChanged;
            _ambientParametersSubscribed = true;
        }
        UpdateAmbientActivity();
    }

    /// <summary>
    /// Undoes what the Loaded handler set up. The static SystemParameters event would otherwise
    /// keep a reference to this window.
    /// </summary>
    private void MainWindow_OnUnloaded(object sender, RoutedEventArgs e)
    {
        CloseGameSelector(false, animate: false);
        if (_themeSettings is not null)
            _themeSettings.LauncherBackgroundChanged -= MainWindow_OnLauncherBackgroundChanged;
        _themeSettings = null;
        SystemParameters.StaticPropertyChanged -= MainWindow_OnSystemParametersChanged;
        _ambientParametersSubscribed = false;
        AmbientEffects.SetAnimationsActive(false);
    }

    /// <summary>
    /// The event may be raised off the UI thread. In that case the handler re-posts itself to the
    /// dispatcher and returns.
    /// </summary>
    private void MainWindow_OnLauncherBackgroundChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => MainWindow_OnLauncherBackgroundChanged(sender, e));
            return;
        }

        if (_themeSettings is not null)
        {
            ApplyCharacterTheme(LauncherCharacterThemes.ResolveSelection(_themeSettings.SelectedLauncherBackground));
        }
    }

    /// <summary>
    /// Only the client-area animation setting matters here. When it is turned off, the selector
    /// snaps to the end values of its current state.
    /// </summary>
    private void MainWindow_OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
        {
            Dispatcher.BeginInvoke(() =>
            {
                UpdateAmbientActivity();
                if (!SystemParameters.ClientAreaAnimation)
                    AnimateGameSelector(_isGameSelectorOpen, animate: false);
            });
        }
    }

    /// <summary>
    /// Minimizing closes the selector without animation.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized)
            CloseGameSelector(false, animate: false);
        UpdateAmbientActivity();
    }

    /// <summary>
    /// The single gate for ambient animations. It is called from every event that changes one of
    /// the five conditions, and it tolerates a null AmbientEffects.
    /// </summary>
    private void UpdateAmbientActivity()
    {
        AmbientEffects?.SetAnimationsActive(IsLoaded && IsVisible && IsActive &&
                                            WindowState != WindowState.Minimized &&
                                            SystemParameters.ClientAreaAnimation);
    }

    private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Record user-driven resizes (e.g. dragging our own corner thumb) so the
        // launcher stays consistent across restarts.
        if (_isSynchronizingSize || !_hasAppliedInitialWindowSize)
            return;

        // The scale is derived from the actual window size, and the window size is not written
        // back.
        SynchronizeScaleFromWindowSize(updateWindowSize: false);
    }

    /// <summary>
    /// Sizing first runs here, once the window handle exists and its monitor can be found.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        EnsureSizeFitsCurrentMonitor();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // After Windows resizes us to the new monitor's DPI, re-clamp against its work area.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, EnsureSizeFitsCurrentMonitor);
    }

    /// <summary>
    /// Restore the previously saved launcher dimensions and clamp the window so it stays inside
    /// the work area of the monitor it currently sits on.
    /// </summary>
    private void EnsureSizeFitsCurrentMonitor()
    {
        // Returns early without setting _hasAppliedInitialWindowSize when settings are missing, so
        // the Loaded handler tries again.
        if (_isSynchronizingSize)
            return;

        var settings = App.GetService<SettingsViewModel>();
        var saved = settings?.AppSettings?.AppPositionSettings;
        if (settings is null || saved is null)
            return;

        _isSynchronizingSize = true;
        try
        {
            var workArea = DpiHelper.GetCurrentMonitorWorkAreaDips(this);
            // A non-positive saved size hands the monitor's work area to
            // RecomputeZallavexWindowSize before the saved values are read below.
            if (saved.Width <= 0 || saved.Height <= 0)
            {
                settings.RecomputeZallavexWindowSize(workArea);
            }

            // Turning the saved size into a scale snaps it to the design aspect ratio. Example: a
            // saved 1900 by 936 gives min(1.131, 1.0) = 1.0, which becomes 1680 by 936 when the
            // monitor allows it.
            var scale = GetScaleFromSize(saved.Width, saved.Height);
            SetLauncherScale(scale, updateWindowSize: true);
            ClampToWorkArea();
            _hasAppliedInitialWindowSize = true;
        }
        finally
        {
            _isSynchronizingSize = false;
        }
    }

    /// <summary>
    /// Falls back to Width and Height before layout has run, then to the saved values if the size
    /// is still NaN or not positive.
    /// </summary>
    private void SynchronizeScaleFromWindowSize(bool updateWindowSize)
    {
        var saved = App.GetService<SettingsViewModel>()?.AppSettings?.AppPositionSettings;
        if (saved is null)
            return;

        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;
        if (double.IsNaN(width) || width <= 0)
            width = saved.Width;
        if (double.IsNaN(height) || height <= 0)
            height = saved.Height;

        SetLauncherScale(GetScaleFromSize(width, height), updateWindowSize);
    }

    /// <summary>
    /// Updates only the visuals. The window size and the saved settings are left unchanged.
    /// </summary>
    private void ApplyScaleFromSettings()
    {
        var saved = App.GetService<SettingsViewModel>()?.AppSettings?.AppPositionSettings;
        if (saved is null)
            return;

        var scale = GetScaleFromSize(saved.Width, saved.Height);
        ApplyScale(scale);
        PositionResizeFrameOverlay(scale);
    }

    /// <summary>
    /// Takes the smaller ratio so the whole canvas fits. A non-positive width gives 2, and a
    /// non-positive height reuses the width ratio. Example: 2520 by 1000 gives min(1.5, 1.068) =
    /// 1.068 before clamping.
    /// </summary>
    private double GetScaleFromSize(double width, double height)
    {
        var widthScale = width > 0 ? width / DesignWidth : MaxLauncherScale;
        var heightScale = height > 0 ? height / DesignHeight : widthScale;
        return ClampScale(Math.Min(widthScale, heightScale));
    }

    // Availability is clamped per monitor; the public scale contract remains
    // the complete half-to-two range.
    private double ClampScale(double scale)
    {
        // Example: a 1920 by 1040 work area gives an upper bound of min(2, 1.143, 1.111) = 1.111.
        var maxScale = MaxLauncherScale;
        try
        {
            var workArea = DpiHelper.GetCurrentMonitorWorkAreaDips(this);
            if (workArea.Width > 0 && workArea.Height > 0)
            {
                maxScale = Math.Min(maxScale, workArea.Width / DesignWidth);
                maxScale = Math.Min(maxScale, workArea.Height / DesignHeight);
            }
        }
        catch
        {
            // Work area unavailable; fall back to the normal ceiling.
            maxScale = MaxLauncherScale;
        }

        // Raising the upper bound to at least 0.5 keeps min at or below max, which Math.Clamp
        // requires. A non-positive scale is treated as 2 before clamping.
        maxScale = Math.Max(MinLauncherScale, maxScale);
        return Math.Clamp(scale > 0 ? scale : MaxLauncherScale, MinLauncherScale, maxScale);
    }

    /// <summary>
    /// The one place that changes the scale. It clamps the value, writes scale and size into the
    /// saved settings, optionally resizes the window and updates the visuals. Saving to disk
    /// happens separately, when a drag completes and when the window closes.
    /// </summary>
    private void SetLauncherScale(double scale, bool updateWindowSize)
    {
        var saved = App.GetService<SettingsViewModel>()?.AppSettings?.AppPositionSettings;
        if (saved is null)
            return;

        scale = ClampScale(scale);
        var width = DesignWidth * scale;
        var height = DesignHeight * scale;

        // Restores the previous guard value instead of clearing it, so a call from
        // EnsureSizeFitsCurrentMonitor keeps that method's guard on.
        var wasSynchronizing = _isSynchronizingSize;
        _isSynchronizingSize = true;
        try
        {
            saved.Scale = scale;
            saved.Width = width;
            saved.Height = height;
            if (updateWindowSize)
            {
                Width = width;
                Height = height;
            }

            ApplyScale(scale);
            PositionResizeFrameOverlay(scale);
        }
        finally
        {
            _isSynchronizingSize = wasSynchronizing;
        }
    }

    private void ApplyScale(double scale)
    {
        if (RootScaleTransform is null)
            return;

        // The clip is sized to the scaled canvas and uses the unscaled corner radius.
        RootScaleTransform.ScaleX = scale;
        RootScaleTransform.ScaleY = scale;
        LauncherSurface.Clip = new RectangleGeometry(
            new Rect(0, 0, DesignWidth * scale, DesignHeight * scale), 
            LauncherCornerRadius, 
            LauncherCornerRadius);
    }

    private void PositionResizeFrameOverlay(double scale)
    {
        if (ResizeFrameOverlay is null)
            return;

        // Places the overlay at the scaled frame origin and gives it the scaled frame size.
        ResizeFrameOverlay.Margin = new Thickness(
            ResizeFrameLeft * scale,
            ResizeFrameTop * scale,
            0,
            0);
        ResizeFrameOverlay.Width = ResizeFrameWidth * scale;
        ResizeFrameOverlay.Height = ResizeFrameHeight * scale;
    }

    /// <summary>
    /// Moves the window without resizing it, using the saved size. The right and bottom edges are
    /// fixed first and the left and top edges last, so an oversized window stays aligned to the
    /// top-left. Example: a 0 to 1920 work area, width 2000 and Left 100 give Left = max(0, -80) =
    /// 0.
    /// </summary>
    private void ClampToWorkArea()
    {
        var saved = App.GetService<SettingsViewModel>()?.AppSettings?.AppPositionSettings;
        if (saved is null)
            return;

        var workArea = DpiHelper.GetCurrentMonitorWorkAreaDips(this);
        double width = saved.Width;
        double height = saved.Height;

        if (Left + width > workArea.Right)
            Left = Math.Max(workArea.Left, workArea.Right - width);
        if (Top + height > workArea.Bottom)
            Top = Math.Max(workArea.Top, workArea.Bottom - height);
        if (Left < workArea.Left)
            Left = workArea.Left;
        if (Top < workArea.Top)
            Top = workArea.Top;
    }

    private void DragSurface_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        // DragMove needs the left button held down, which the check above ensures.
        DragMove();
    }

    private void ResizeThumb_OnDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        // The starting scale comes from the transform, then the saved setting, then 2.
        var startScale = RootScaleTransform?.ScaleX ??
                         App.GetService<SettingsViewModel>()?.AppSettings?.AppPositionSettings?.Scale ??
                         MaxLauncherScale;
        _resizeStartPointer = Mouse.GetPosition(this);
        _resizeDominantAxis = ResizeAxis.None;

        _resizePointerOffsetX = _resizeStartPointer.X - DesignWidth * startScale;
        _resizePointerOffsetY = _resizeStartPointer.Y - DesignHeight * startScale;
    }

    /// <summary>
    /// The Tag names the dragged edge. Example: with an offset of -10, pointer X 1850 gives (1850 +
    /// 10) / 1680 = 1.107 for a Right drag.
    /// </summary>
    private void ResizeThumb_OnDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string edge })
            return;

        var pointer = Mouse.GetPosition(this);
        var candidateX = (pointer.X - _resizePointerOffsetX) / DesignWidth;
        var candidateY = (pointer.Y - _resizePointerOffsetY) / DesignHeight;

        // Corner resizing follows the dimension with greater pointer movement
        // from drag start.
        if (edge == "BottomRight" && _resizeDominantAxis == ResizeAxis.None)
        {
            var horizontalTravel = Math.Abs(pointer.X - _resizeStartPointer.X);
            var verticalTravel = Math.Abs(pointer.Y - _resizeStartPointer.Y);
            // Once travel passes 2 pixels, the axis is fixed for the rest of the drag. It is reset
            // when the drag completes.
            if (horizontalTravel > 2 || verticalTravel > 2)
            {
                _resizeDominantAxis = horizontalTravel >= verticalTravel
                    ? ResizeAxis.Horizontal
                    : ResizeAxis.Vertical;
            }
        }

        var requestedScale = edge switch
        {
            "Right" => candidateX,
            "Bottom" => candidateY,
            "BottomRight" when _resizeDominantAxis == ResizeAxis.Vertical => candidateY,
            "BottomRight" => candidateX,
            _ => RootScaleTransform?.ScaleX ?? MaxLauncherScale
        };

        // Rejects non-finite values before they reach the settings and the window size.
        if (double.IsNaN(requestedScale) || double.IsInfinity(requestedScale))
            return;

        SetLauncherScale(requestedScale, updateWindowSize: true);
    }

    /// <summary>
    /// Settings are written to disk once, at the end of the drag, not on every delta.
    /// </summary>
    private async void ResizeThumb_OnDragCompleted(object sender,
        System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _resizeDominantAxis = ResizeAxis.None;
        var settings = App.GetService<SettingsViewModel>();
        if (settings is not null)
            await settings.SaveAppSettingsAsync();
    }

    private async void MainWindow_OnClosing(object sender, CancelEventArgs e)
    {
        // Block close while updating to avoid a corrupted client folder. The current
        // update is stopped first, then the window closes again.
        var updater = App.GetService<ApplicationViewModel>();
        if (!_updateShutdownComplete && updater is not null &&
            (updater.UsesChunkUpdates ? updater.IsChunkUpdating : updater.IsArchiveUpdating))
        {
            // Cancel must be set before the first await, because the handler returns control to
            // the window's close processing at that point.
            e.Cancel = true;
            if (_waitingForUpdateShutdown)
                return;

            _waitingForUpdateShutdown = true;
            if (updater.UsesChunkUpdates)
                await updater.StopChunkUpdateAsync();
            else
                await updater.StopArchiveUpdateAsync();
            _updateShutdownComplete = true;
            // The second Close call runs this handler again, and _updateShutdownComplete lets it
            // past the update check.
            Close();
            return;
        }

        // Records the final scale from the actual window size. The save below is awaited after the
        // handler has already returned, so it does not hold back the close.
        if (_hasAppliedInitialWindowSize)
            SynchronizeScaleFromWindowSize(updateWindowSize: false);

        var settingsViewModel = App.GetService<SettingsViewModel>();
        if (settingsViewModel is not null)
            await settingsViewModel.SaveAppSettingsAsync();
    }

    private void MinimizeWindowButton_OnClick(object sender, RoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }

    private void CloseWindowButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Goes through the Closing handler, so the update check still applies.
        Close();
    }
}
