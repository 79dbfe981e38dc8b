/*
 * Fills a fixed 1680 by 936 clipped canvas with themed particles that drift vertically, sway
 * sideways and fade in and out, and petals also rotate. ApplyTheme rebuilds the particles and
 * records one frozen timeline per animated property in a shared list of bindings.
 * UpdateAnimationState attaches clocks only when animation was requested through
 * SetAnimationsActive and the control is loaded, visible and has bindings. StopAnimations detaches
 * those clocks and saves each one's current time as its phase, so a later start resumes every
 * particle where it stopped. The canvas stays transparent while no clocks run.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace EvdeVia.View.Controls;

/// <summary>
/// Decorative, non-interactive particle field for the application background.
/// It is intentionally independent from page content so it can persist across
/// launcher pages without changing layout, hit testing, or playback behavior.
/// </summary>
public sealed class LauncherAmbientEffects : Canvas
{
    /// <summary>
    /// One entry per animated property of each particle; non-petal particles get three entries, so
    /// the knight theme's 14 particles yield 42.
    /// </summary>
    private readonly List<AnimationBinding> _animations = [];
    /// <summary>
    /// False until SetAnimationsActive(true) is called, so a freshly built field stays hidden even
    /// after it loads.
    /// </summary>
    private bool _animationsRequested;

    /// <summary>
    /// Passed to every timeline in AddAnimation, below WPF's default rate of 60, which is enough
    /// for these slow motions.
    /// </summary>
    private const int AmbientFrameRate = 30;

    public LauncherAmbientEffects()
    {
        Width = 1680;
        Height = 936;
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        Opacity = 0;
        Loaded += (_, _) => UpdateAnimationState();
        Unloaded += (_, _) => StopAnimations();
        IsVisibleChanged += (_, _) => UpdateAnimationState();
        // ThemeId starts empty, so this call never takes the unchanged-theme early return.
        ApplyTheme("knight");
    }

    public string ThemeId { get; private set; } = string.Empty;

    /// <summary>
    /// Reports whether ambient clocks are currently attached to particles.
    /// This is intentionally observable for tests without exposing mutation.
    /// </summary>
    public bool IsAnimating { get; private set; }

    public void ApplyTheme(string id)
    {
        // Throws when called from a thread other than the control's owner, since children and
        // clocks are replaced.
        Dispatcher.VerifyAccess();

        // Null, padding and case are normalized, so " Knight " matches a current "knight" theme
        // and does nothing.
        string normalized = (id ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized == ThemeId)
        {
            return;
        }

        // Clocks must be detached while their bindings still exist; clearing the list first would
        // leave them attached with nothing to detach them later.
        StopAnimations();
        _animations.Clear();
        Children.Clear();
        ThemeId = normalized;

        // Unrecognized ids give zero particles, so UpdateAnimationState stops and hides the empty
        // canvas.
        int count = normalized switch
        {
            "elementalist" or "balor" or "summoner" => 18,
            "gold-brasatec" or "berserker" => 16,
            "knight" => 14,
            _ => 0
        };

        Brush brush = CreateParticleBrush(normalized);

        for (int i = 0; i < count; i++)
        {
            CreateParticle(normalized, i, brush);
        }

        // Restarts clocks for the new particles if the previous theme was animating.
        UpdateAnimationState();
    }

    /// <summary>
    /// Controls whether ambient clocks run while the window is visible. Keeping
    /// this separate from <see cref="ApplyTheme"/> lets expensive camera effects
    /// pause independently without tearing down particle state.
    /// </summary>
    public void SetAnimationsActive(bool active)
    {
        Dispatcher.VerifyAccess();
        _animationsRequested = active;
        UpdateAnimationState();
    }

    private void UpdateAnimationState()
    {
        // Losing any condition, such as becoming hidden or unloaded, detaches the clocks rather
        // than leaving them ticking.
        bool shouldAnimate = _animationsRequested && IsLoaded && IsVisible && _animations.Count > 0;
        if (!shouldAnimate)
        {
            StopAnimations();
            return;
        }

        // Loaded and IsVisibleChanged can both call in; this guard keeps a second set of clocks
        // from being attached over running ones.
        if (IsAnimating)
        {
            return;
        }

        Opacity = 1;

        foreach (AnimationBinding binding in _animations)
        {
            // A controllable root is requested so Controller is non-null for the seek below.
            AnimationClock clock = (AnimationClock)binding.Timeline.CreateClock(hasControllableRoot: true);
            binding.Clock = clock;
            binding.Target.ApplyAnimationClock(binding.Property, clock);
            // Seeking to the stored phase keeps particles staggered instead of starting together,
            // and resumes them where StopAnimations left them.
            clock.Controller!.SeekAlignedToLastTick(binding.Phase, TimeSeekOrigin.BeginTime);
        }

        IsAnimating = true;
    }

    private void StopAnimations()
    {
        foreach (AnimationBinding binding in _animations)
        {
            AnimationClock? clock = binding.Clock;
            if (clock is null)
            {
                continue;
            }

            // CurrentTime is null when the clock is inactive; the earlier phase is then kept.
            if (clock.CurrentTime is { } currentTime)
            {
                binding.Phase = currentTime;
            }

            // Passing null removes the animation, returning the property to its base value, which
            // for particle opacity is 0.
            binding.Target.ApplyAnimationClock(binding.Property, null);
            clock.Controller?.Remove();
            binding.Clock = null;
        }

        IsAnimating = false;
        Opacity = 0;
    }

    private void CreateParticle(string theme, int index, Brush brush)
    {
        bool brasatec = theme == "gold-brasatec";
        bool berserker = theme == "berserker";
        bool balor = theme == "balor";
        bool summoner = theme == "summoner";
        bool petal = theme == "elementalist";
        // Petals span 10 to 16 (index 3 gives 10 + 3 * 2 = 16, drawn 24.8 tall), gold-brasatec 6
        // to 9, berserker, balor and summoner 5 to 8, other themes 4 to 7.
        double size = petal ? 10 + index % 4 * 2 : brasatec ? 6 + index % 4 : berserker || balor || summoner ? 5 + index % 4 : 4 + index % 4;

        Shape particle = petal
            ? new Path { Data = PetalGeometry, Width = size, Height = size * 1.55, Stretch = Stretch.Fill }
            : new Ellipse { Width = size, Height = size };
        particle.Fill = brush;
        particle.Opacity = 0;
        particle.IsHitTestVisible = false;
        particle.Focusable = false;
        particle.RenderTransformOrigin = new Point(.5, .5);

        // Spreads particles over x 980 to 1629 with a per-theme offset; gold-brasatec index 2
        // gives (274 + 87) % 650 = 361, so left 1341.
        SetLeft(particle, 980 + (index * 137 + (petal ? 31 : brasatec ? 87 : berserker ? 41 : balor ? 67 : summoner ? 109 : 0)) % 650);
        // Petals start above the top edge and fall; every other theme starts below the bottom and
        // rises.
        SetTop(particle, petal ? -55 : 975);

        RotateTransform rotate = new();
        TranslateTransform translate = new();
        TransformGroup transform = new();
        transform.Children.Add(rotate);
        transform.Children.Add(translate);
        particle.RenderTransform = transform;
        Children.Add(particle);

        // Durations range from 18 to 35 seconds; knight index 2 gives 18 + 14 % 18 = 32 s.
        double durationSeconds = 18 + (index * 7 + (petal ? 3 : brasatec ? 9 : berserker ? 5 : balor ? 13 : summoner ? 6 : 0)) % 18;
        TimeSpan duration = TimeSpan.FromSeconds(durationSeconds);
        // The phase is a cycle fraction below 1; index 2 gives (0.346 + 0.11) % 1 = 0.456, about
        // 14.6 s into a 32 s cycle.
        TimeSpan phase = TimeSpan.FromSeconds(durationSeconds * ((index * .173 + .11) % 1));
        double drift = petal ? 18 + (index % 3) * 8 : 9 + (index % 4) * 3;
        double peakOpacity = petal ? .50 + (index % 4) * .05 : brasatec || balor || summoner ? .42 + (index % 4) * .04 : berserker ? .38 + (index % 4) * .04 : .32 + (index % 4) * .04;

        // The travel carries particles past the far edge: a petal from -55 ends near 995, below
        // the 936 height, and a rising particle from 975 ends at -65.
        AddAnimation(translate, TranslateTransform.YProperty,
            new DoubleAnimation(0, petal ? 1050 : -1040, duration) { RepeatBehavior = RepeatBehavior.Forever },
            phase);

        // Sways left, then right, and returns to 0, so each loop starts and ends at the same x.
        DoubleAnimationUsingKeyFrames xAnimation = new() { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
        xAnimation.KeyFrames.Add(SmoothFrame(0, 0));
        xAnimation.KeyFrames.Add(SmoothFrame(-drift, .25));
        xAnimation.KeyFrames.Add(SmoothFrame(drift, .75));
        xAnimation.KeyFrames.Add(SmoothFrame(0, 1));
        AddAnimation(translate, TranslateTransform.XProperty, xAnimation, phase);

        if (petal)
        {
            DoubleAnimationUsingKeyFrames rotation = new() { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
            // Multiplication binds before %, giving start angles from -35 to 44; index 4 gives 92
            // % 80 = 12, so -23 swinging to 67 mid-cycle.
            double baseAngle = -35 + index * 23 % 80;
            rotation.KeyFrames.Add(SmoothFrame(baseAngle, 0));
            rotation.KeyFrames.Add(SmoothFrame(baseAngle + 90, .5));
            rotation.KeyFrames.Add(SmoothFrame(baseAngle, 1));
            AddAnimation(rotate, RotateTransform.AngleProperty, rotation, phase);
        }

        // Fades in over the first 16% of the cycle, holds the peak until 72% and is transparent
        // from 96%, hiding the jump when the translation loop restarts.
        DoubleAnimationUsingKeyFrames opacity = new() { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
        opacity.KeyFrames.Add(SmoothFrame(0, 0));
        opacity.KeyFrames.Add(SmoothFrame(peakOpacity, .16));
        opacity.KeyFrames.Add(SmoothFrame(peakOpacity, .72));
        opacity.KeyFrames.Add(SmoothFrame(0, .96));
        opacity.KeyFrames.Add(SmoothFrame(0, 1));
        AddAnimation(particle, OpacityProperty, opacity, phase);
    }

    private void AddAnimation(
        IAnimatable target,
        DependencyProperty property,
        AnimationTimeline timeline,
        TimeSpan phase)
    {
        Timeline.SetDesiredFrameRate(timeline, AmbientFrameRate);
        // Frozen so the timeline can be shared by later clocks and cannot change after it is
        // recorded.
        timeline.Freeze();
        _animations.Add(new AnimationBinding(target, property, timeline, phase));
    }


    private static EasingDoubleKeyFrame SmoothFrame(double value, double progress) =>
        new(value, KeyTime.FromPercent(progress))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };

    /// <summary>
    /// Parsed and frozen once, then shared by every petal.
    /// </summary>
    private static readonly Geometry PetalGeometry = CreatePetalGeometry();

    private static Geometry CreatePetalGeometry()
    {
        Geometry geometry = Geometry.Parse("M0,7 C2,-2 9,-3 11,2 C14,7 8,15 2,16 C-1,12 -2,9 0,7 Z");
        geometry.Freeze();
        return geometry;
    }

    private static Brush CreateParticleBrush(string theme)
    {
        RadialGradientBrush brush = new()
        {
            Center = new Point(.45, .40),
            GradientOrigin = new Point(.40, .35),
            RadiusX = .62,
            RadiusY = .62
        };

        Color core = theme switch
        {
            "elementalist" => Color.FromRgb(255, 202, 230),
            "gold-brasatec" => Color.FromRgb(255, 231, 164),
            "berserker" => Color.FromRgb(238, 240, 243),
            "balor" => Color.FromRgb(255, 162, 60),
            "summoner" => Color.FromRgb(214, 255, 224),
            _ => Color.FromRgb(247, 195, 140)
        };
        Color edge = theme switch
        {
            "elementalist" => Color.FromRgb(195, 118, 160),
            "gold-brasatec" => Color.FromRgb(221, 187, 102),
            "berserker" => Color.FromRgb(132, 44, 37),
            "balor" => Color.FromRgb(158, 34, 29),
            "summoner" => Color.FromRgb(39, 120, 78),
            _ => Color.FromRgb(173, 97, 64)
        };

        brush.GradientStops.Add(new GradientStop(core, 0));
        // These three themes shrink the solid core to 20% to make room for an extra colour at 50%.
        brush.GradientStops.Add(new GradientStop(core, theme is "berserker" or "balor" or "summoner" ? .20 : .38));
        if (theme == "berserker")
        {
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(191, 162, 82), .50));
        }
        else if (theme == "balor")
        {
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(240, 74, 45), .50));
        }
        else if (theme == "summoner")
        {
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(67, 196, 123), .50));
        }

        brush.GradientStops.Add(new GradientStop(edge, .76));
        // The last stop is the edge colour at zero alpha, which gives each particle a soft rim.
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, edge.R, edge.G, edge.B), 1));
        brush.Freeze();
        return brush;
    }


    /// <summary>
    /// Pairs a target property with its timeline and keeps the live clock and resumable phase
    /// across stop and start.
    /// </summary>
    private sealed class AnimationBinding
    {
        public AnimationBinding(
            IAnimatable target,
            DependencyProperty property,
            AnimationTimeline timeline,
            TimeSpan phase)
        {
            Target = target;
            Property = property;
            Timeline = timeline;
            Phase = phase;
        }

        public IAnimatable Target { get; }
        public DependencyProperty Property { get; }
        public AnimationTimeline Timeline { get; }
        public TimeSpan Phase { get; set; }
        public AnimationClock? Clock { get; set; }
    }

}
