/*
 * Slides the featured story and the recent list in from the side when the news view model switches
 * its featured page after a completed load. It listens to PropertyChanged only while loaded and
 * moves that subscription whenever the data context changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using EvdeVia.ViewModel;

namespace EvdeVia.View.Controls;

/// <summary>
/// A classic two-column Brasatec news reader. Instead of an endless feed, the
/// featured item stays open while recent items are selected from the right.
/// </summary>
public partial class NewsItemsUserControl
{
    private NewsViewModel? _newsViewModel;

    public NewsItemsUserControl()
    {
        InitializeComponent();

        Loaded += (_, _) => ObserveNews();
        Unloaded += (_, _) => StopObservingNews();
        // While unloaded, the old subscription is dropped and the new one waits for Loaded.
        DataContextChanged += (_, _) =>
        {
            StopObservingNews();
            if (IsLoaded)
            {
                ObserveNews();
            }
        };
    }

    private void ObserveNews()
    {
        // Unsubscribing first keeps repeated Loaded events from attaching the handler twice.
        StopObservingNews();
        _newsViewModel = DataContext as NewsViewModel;
        if (_newsViewModel is not null)
        {
            _newsViewModel.PropertyChanged += NewsPropertyChanged;
        }
    }

    private void StopObservingNews()
    {
        if (_newsViewModel is not null)
        {
            _newsViewModel.PropertyChanged -= NewsPropertyChanged;
        }

        _newsViewModel = null;
    }

    private void NewsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The slide runs only when the featured label changed, loading succeeded, the direction is
        // nonzero and system client-area animation is on.
        if (e.PropertyName != nameof(NewsViewModel.FeaturedPageLabel) ||
            _newsViewModel is not { IsSuccessfullyCompleted: true, NewsSlideDirection: var direction } ||
            direction == 0 || !SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        SlideIn(FeaturedStoryButton, direction);
        SlideIn(RecentNewsCards, direction);
    }

    private static void SlideIn(FrameworkElement element, int direction)
    {
        // An existing TranslateTransform is reused; any other transform is replaced.
        if (element.RenderTransform is not TranslateTransform transform)
        {
            transform = new TranslateTransform();
            element.RenderTransform = transform;
        }

        Duration duration = new(TimeSpan.FromMilliseconds(220));
        // Starts 28 pixels off in the sign of direction (-1 starts at -28) and eases to 0 over 220
        // ms; FillBehavior.Stop releases the property when done.
        transform.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(direction * 28, 0, duration)
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
        });
        element.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.35, 1, duration)
        {
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
        });
    }
}
