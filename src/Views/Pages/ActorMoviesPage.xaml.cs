/*
 * Shows a paged, endlessly scrolling grid of one actor's movies fetched through ApiService.
 * Navigation passes an (id, name) tuple, and OnNavigatedTo loads page one unless the cached page
 * already holds that actor. Scrolling near the bottom of the grid's ScrollViewer fetches the next
 * page and appends it to the shared ObservableCollection, then restores the scroll position after
 * rebinding. A version counter shared by both loaders lets a newer first-page load discard the
 * responses of older requests. Each card also gets a hover zoom, and a click opens the movie's
 * details page.
 */
using System.Collections.ObjectModel;
using GeekMovies.Models;
using GeekMovies.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;

namespace GeekMovies.Views.Pages;

public sealed partial class ActorMoviesPage : Page
{
    private readonly ApiService _apiService;
    private string _actorId = "";
    private string _actorName = "";
    /// <summary>
    /// Last page fetched; page one is fetched first and each appended page raises it by one.
    /// </summary>
    private int _currentPage = 1;
    /// <summary>
    /// Page count reported by the latest response; paging stops once _currentPage reaches it.
    /// </summary>
    private int _totalPages = 1;
    private bool _isLoading;
    private bool _isLoadingNextPage;
    private ObservableCollection<MovieUi> _movies = new();
    private ScrollViewer? _scrollViewer;
    /// <summary>
    /// Vertical offset recorded when a next-page load is triggered, used if no ScrollViewer is
    /// known.
    /// </summary>
    private double _lastScrollOffset;
    private bool _isDataLoaded;
    /// <summary>
    /// Raised by each first-page load; a request that returns after a newer load has started drops
    /// its result.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Actor of the most recent first-page load, read together with _isLoading by the duplicate
    /// guard.
    /// </summary>
    private string _loadingActorId = "";

    public ActorMoviesPage()
    {
        InitializeComponent();
        // With caching enabled the same instance and its fields survive back navigation, which
        // OnNavigatedTo relies on to skip reloading.
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Enabled;
        _apiService = (ApiService)App.Services.GetService(typeof(ApiService))!;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // The parameter must be a (string, string) tuple of id and name; anything else makes this
        // cast throw.
        var (actorId, actorName) = ((string, string))e.Parameter;

        // Returning to the cached page for the same actor keeps the loaded list and scroll
        // position and only refreshes the title.
        if (_actorId == actorId && _isDataLoaded)
        {
            ActorNameText.Text = actorName;
            return;
        }

        _actorId = actorId;
        _actorName = actorName;
        ActorNameText.Text = actorName;
        await LoadActorMoviesAsync();
        // Set after the awaited load finishes, so a navigation arriving while it runs still takes
        // the load path.
        _isDataLoaded = true;
    }

    private void MoviesGridView_Loaded(object sender, RoutedEventArgs e)
    {
        _scrollViewer = FindScrollViewer(MoviesGridView);
        if (_scrollViewer is not null)
        {
            // Loaded fires again on every return to the cached page, so the handler is removed
            // first to keep a single subscription.
            _scrollViewer.ViewChanged -= ScrollViewer_ViewChanged;
            _scrollViewer.ViewChanged += ScrollViewer_ViewChanged;
        }
    }

    private void MovieCard_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Grid grid)
            return;

        // Cards with no PosterBorder in their template get no hover effect.
        var posterBorder = FindPosterBorder(grid);
        if (posterBorder is not null)
        {
            var container = this.FindParent<GridViewItem>(grid);
            if (container is not null)
            {
                AttachHoverAnimation(container, posterBorder);
            }
        }
    }

    private T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        while (parent != null && parent is not T)
            parent = VisualTreeHelper.GetParent(parent);

        return parent as T;
    }

    private void AttachHoverAnimation(GridViewItem container, Border posterBorder)
    {
        // An existing ScaleTransform is reused so repeated loads of the same card do not replace
        // one that an animation may be targeting.
        var scaleTransform = posterBorder.RenderTransform as ScaleTransform;
        if (scaleTransform == null)
        {
            scaleTransform = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
            posterBorder.RenderTransform = scaleTransform;
        }

        // Removing before adding keeps one subscription per container when a card loads again in
        // the same container.
        container.PointerEntered -= OnContainerPointerEntered;
        container.PointerExited -= OnContainerPointerExited;
        // The pointer handlers are shared by all containers, so each container carries its own
        // transform in Tag.
        container.Tag = scaleTransform;
        container.PointerEntered += OnContainerPointerEntered;
        container.PointerExited += OnContainerPointerExited;
    }

    private void OnContainerPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not GridViewItem container)
            return;

        if (container.Tag is not ScaleTransform scaleTransform)
            return;

        var storyboard = new Storyboard();

        // No From value is set, so the zoom to 1.03 starts from the current scale and an
        // interrupted exit animation continues smoothly.
        var scaleXAnim = new DoubleAnimation
        {
            To = 1.03,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(scaleXAnim, scaleTransform);
        Storyboard.SetTargetProperty(scaleXAnim, "ScaleX");
        storyboard.Children.Add(scaleXAnim);

        var scaleYAnim = new DoubleAnimation
        {
            To = 1.03,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(scaleYAnim, scaleTransform);
        Storyboard.SetTargetProperty(scaleYAnim, "ScaleY");
        storyboard.Children.Add(scaleYAnim);

        storyboard.Begin();
    }

    private void OnContainerPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not GridViewItem container)
            return;

        if (container.Tag is not ScaleTransform scaleTransform)
            return;

        var storyboard = new Storyboard();

        // Returns to 1.0 from whatever scale the enter animation had reached.
        var scaleXAnim = new DoubleAnimation
        {
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(scaleXAnim, scaleTransform);
        Storyboard.SetTargetProperty(scaleXAnim, "ScaleX");
        storyboard.Children.Add(scaleXAnim);

        var scaleYAnim = new DoubleAnimation
        {
            To = 1.0,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(scaleYAnim, scaleTransform);
        Storyboard.SetTargetProperty(scaleYAnim, "ScaleY");
        storyboard.Children.Add(scaleYAnim);

        storyboard.Begin();
    }

    /// <summary>
    /// Depth-first search that returns the first Border named PosterBorder, or null when none
    /// exists.
    /// </summary>
    private Border? FindPosterBorder(DependencyObject parent)
    {
        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Border border && border.Name == "PosterBorder")
                return border;

            var result = FindPosterBorder(child);
            if (result != null)
                return result;
        }
        return null;
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer below the GridView, the one its
    /// template scrolls with.
    /// </summary>
    private ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer scrollViewer)
                return scrollViewer;
            var result = FindScrollViewer(child);
            if (result != null)
                return result;
        }
        return null;
    }

    private async void ScrollViewer_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        // Skips while a next-page request is running, since ViewChanged fires many times during
        // one scroll.
        if (_scrollViewer is null || _isLoadingNextPage)
            return;

        var currentOffset = _scrollViewer.VerticalOffset;
        var scrollableHeight = _scrollViewer.ScrollableHeight;

        // Triggers within 200 pixels of the end; with ScrollableHeight 1500 any offset of 1300 or
        // more loads more, while content that fits without scrolling never does.
        if (scrollableHeight > 0 && currentOffset >= scrollableHeight - 200)
        {
            _lastScrollOffset = currentOffset;
            await LoadNextPageAsync();
        }
    }

    private async Task LoadActorMoviesAsync()
    {
        // Guards against a retry or navigation starting a second first-page load of the same actor;
        // a load of another actor replaces the running one.
        if (_isLoading && _loadingActorId == _actorId) return;
        // Each first-page load takes a new version; any request holding an older one drops its
        // result.
        var version = ++_loadVersion;
        _loadingActorId = _actorId;

        try
        {
            _isLoading = true;
            _currentPage = 1;
            // Cleared before the request so the previous actor's movies are not shown while the
            // new ones load.
            _movies.Clear();
            ShowLoading(true);
            ErrorGrid.Visibility = Visibility.Collapsed;

            var response = await _apiService.GetActorMoviesAsync(_actorId, _currentPage);
            // A newer load started during the await, so this response belongs to an actor or
            // attempt no longer shown.
            if (version != _loadVersion) return;

            var movies = response.News.Select(n => n.ToUi()).ToList();
            foreach (var movie in movies)
            {
                _movies.Add(movie);
            }

            _totalPages = response.Pagination.TotalPages;

            // Setting the source to null and back makes the grid rebind to the same collection.
            MoviesGridView.ItemsSource = null;
            MoviesGridView.ItemsSource = _movies;

            ShowLoading(false);
        }
        catch (Exception ex)
        {
            if (version == _loadVersion) ShowError($"Ошибка загрузки: {ex.Message}");
        }
        finally
        {
            // Only the newest load clears the flag; an older one finishing late must not mark a
            // running load as done.
            if (version == _loadVersion) _isLoading = false;
        }
    }

    private async Task LoadNextPageAsync()
    {
        // Stops at the last page: with _currentPage 3 and _totalPages 3 no request is sent.
        if (_isLoadingNextPage || _currentPage >= _totalPages) return;
        var version = _loadVersion;

        try
        {
            _isLoadingNextPage = true;
            // The page is advanced before the request and moved back in the catch block if the
            // request fails.
            _currentPage++;
            ShowPagingIndicator(true);

            var response = await _apiService.GetActorMoviesAsync(_actorId, _currentPage);
            // A first-page load started meanwhile owns the list and the page counters now.
            if (version != _loadVersion)
            {
                ShowPagingIndicator(false);
                return;
            }

            var movies = response.News.Select(n => n.ToUi()).ToList();
            foreach (var movie in movies)
            {
                _movies.Add(movie);
            }

            _totalPages = response.Pagination.TotalPages;

            // Rebinding the items source can reset scrolling, so the offset is taken first and
            // reapplied below without animation.
            var savedOffset = _scrollViewer?.VerticalOffset ?? _lastScrollOffset;
            MoviesGridView.ItemsSource = null;
            MoviesGridView.ItemsSource = _movies;

            if (_scrollViewer is not null)
            {
                _scrollViewer.ChangeView(null, savedOffset, null, true);
            }

            ShowPagingIndicator(false);
        }
        catch (Exception)
        {
            // Rolls back only if no new first-page load has reset the counter; otherwise the new
            // load's page 1 would drop to 0.
            if (version == _loadVersion) _currentPage--;
            ShowPagingIndicator(false);
        }
        finally
        {
            // Cleared in every case, including stale and failed requests, so later scrolling can
            // trigger paging again.
            _isLoadingNextPage = false;
        }
    }

    private void ShowPagingIndicator(bool show)
    {
        if (show)
        {
            PagingIndicator.Visibility = Visibility.Visible;
            PagingProgressRing.IsActive = true;
        }
        else
        {
            PagingIndicator.Visibility = Visibility.Collapsed;
            PagingProgressRing.IsActive = false;
        }
    }

    private void MoviesGridView_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is MovieUi movie)
        {
            // Opens the details page with the movie's id as its navigation parameter.
            Frame.Navigate(typeof(Pages.DetailsPage), movie.Id);
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the frame has no back history.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
    }

    private void ShowLoading(bool show)
    {
        LoadingGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        LoadingGrid.Visibility = Visibility.Collapsed;
        ErrorGrid.Visibility = Visibility.Visible;
        ErrorText.Text = message;
    }

    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorGrid.Visibility = Visibility.Collapsed;
        // The duplicate guard in LoadActorMoviesAsync ignores this if a load of the same actor is
        // still running.
        await LoadActorMoviesAsync();
    }
}
