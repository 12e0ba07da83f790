/*
 * Searches movies through ApiService and shows them in a grid that loads further pages as the user
 * scrolls near the bottom. A search, started by the button or the Enter key, resets the query, the
 * page counter and the shared result collection, then fills the collection from page one.
 * Scrolling near the end calls LoadNextPageAsync, which appends the next page and puts the scroll
 * position back. Both paths check _searchVersion, so a response that arrives after a newer search
 * has begun is dropped. Each card's container also gets pointer handlers that scale its poster up
 * to 1.03 and back.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using GeekMovies.Models;
using GeekMovies.Services;

namespace GeekMovies.Views.Pages;

public sealed partial class SearchPage : Page
{
    private readonly ApiService _apiService;
    /// <summary>
    /// A single collection is reused across searches. A new search clears it, paging appends to it,
    /// and it is rebound to the grid each time.
    /// </summary>
    private ObservableCollection<MovieUi> _searchResults = new();
    private string _currentQuery = "";
    /// <summary>
    /// Holds the 1-based number of the last page requested. It is raised before a next-page request
    /// and lowered again if that request fails while its search is still current.
    /// </summary>
    private int _currentPage = 1;
    /// <summary>
    /// Taken from the last response. Paging stops once _currentPage reaches it: with 3 pages, after
    /// pages 2 and 3 load, 3 &gt;= 3 blocks any further request.
    /// </summary>
    private int _totalPages = 1;
    /// <summary>
    /// ViewChanged fires many times during one scroll, so this flag keeps at most one page request
    /// running at a time.
    /// </summary>
    private bool _isLoadingNextPage = false;
    private ScrollViewer? _scrollViewer;
    private double _lastScrollOffset = 0;
    /// <summary>
    /// Raised by each search; a request that returns after a newer search has started drops its
    /// result.
    /// </summary>
    private int _searchVersion;

    public SearchPage()
    {
        InitializeComponent();
        // A Required cache keeps this page instance, with its query and results, when the user
        // navigates to details and back.
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;
        _apiService = (ApiService)App.Services.GetService(typeof(ApiService))!;
        HistoryPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private void ResultsGridView_Loaded(object sender, RoutedEventArgs e)
    {
        // The grid's ScrollViewer comes from its template, so it can only be found once the
        // control has loaded. Paging depends on it; if none is found, nothing loads past page one.
        _scrollViewer = FindScrollViewer(ResultsGridView);
        if (_scrollViewer != null)
        {
            // Loaded fires again on every return to the cached page, so the handler is removed
            // first to keep a single subscription.
            _scrollViewer.ViewChanged -= ScrollViewer_ViewChanged;
            _scrollViewer.ViewChanged += ScrollViewer_ViewChanged;
        }
    }

    private void MovieCard_Loaded(object sender, RoutedEventArgs e)
    {
        // The card's root Grid is searched for the Border named PosterBorder. The hover handlers
        // go on the enclosing GridViewItem, so the whole cell reacts to the pointer.
        if (sender is Grid grid)
        {
            var border = FindPosterBorder(grid);
            if (border != null)
            {
                var container = FindParent<GridViewItem>(grid);
                if (container != null)
                {
                    AttachHoverAnimation(container, border);
                }
            }
        }
    }

    /// <summary>
    /// Walks up from the child's parent until it finds a T, or returns null at the root. The child
    /// itself is never returned.
    /// </summary>
    private T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(child);
        while (parent != null && parent is not T)
            parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
        return parent as T;
    }

    /// <summary>
    /// Reuses the border's ScaleTransform if it has one, or installs a new one at scale 1.
    /// </summary>
    private void AttachHoverAnimation(GridViewItem container, Border posterBorder)
    {
        var scaleTransform = posterBorder.RenderTransform as ScaleTransform;
        if (scaleTransform == null)
        {
            scaleTransform = new ScaleTransform { ScaleX = 1.0, ScaleY = 1.0 };
            posterBorder.RenderTransform = scaleTransform;
        }

        // MovieCard_Loaded can run more than once for the same container, so handlers are removed
        // first; without this each load would add another subscription.
        container.PointerEntered -= OnContainerPointerEntered;
        container.PointerExited -= OnContainerPointerExited;

        // The shared pointer handlers read the transform from Tag, so the card that loaded last in
        // a container decides which poster animates.
        container.Tag = scaleTransform;
        container.PointerEntered += OnContainerPointerEntered;
        container.PointerExited += OnContainerPointerExited;
    }

    private void OnContainerPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is GridViewItem container && container.Tag is ScaleTransform scale)
        {
            // The animations set no From value, so each one starts from the scale's current value.
            // A pointer exit during the 200 ms grow therefore eases back from wherever the scale
            // has reached.
            var storyboard = new Storyboard();

            var animX = new DoubleAnimation
            {
                To = 1.03,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(animX, scale);
            Storyboard.SetTargetProperty(animX, "ScaleX");
            storyboard.Children.Add(animX);

            var animY = new DoubleAnimation
            {
                To = 1.03,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(animY, scale);
            Storyboard.SetTargetProperty(animY, "ScaleY");
            storyboard.Children.Add(animY);

            storyboard.Begin();
        }
    }

    /// <summary>
    /// Mirrors the enter handler, easing both axes back to 1.0 over 200 ms.
    /// </summary>
    private void OnContainerPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is GridViewItem container && container.Tag is ScaleTransform scale)
        {
            var storyboard = new Storyboard();

            var animX = new DoubleAnimation
            {
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(animX, scale);
            Storyboard.SetTargetProperty(animX, "ScaleX");
            storyboard.Children.Add(animX);

            var animY = new DoubleAnimation
            {
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(animY, scale);
            Storyboard.SetTargetProperty(animY, "ScaleY");
            storyboard.Children.Add(animY);

            storyboard.Begin();
        }
    }

    /// <summary>
    /// Depth-first search through children in index order for the first Border named
    /// "PosterBorder". The parent itself is not checked, and null means none was found.
    /// </summary>
    private Border? FindPosterBorder(DependencyObject parent)
    {
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is Border b && b.Name == "PosterBorder") return b;
            var result = FindPosterBorder(child);
            if (result != null) return result;
        }
        return null;
    }

    /// <summary>
    /// Same depth-first search, returning the first ScrollViewer found below parent.
    /// </summary>
    private ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer sv) return sv;
            var result = FindScrollViewer(child);
            if (result != null) return result;
        }
        return null;
    }

    private async void ScrollViewer_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        // Skips while a page is loading, because ViewChanged keeps firing during the scroll and
        // during the ChangeView that restores the position.
        if (_scrollViewer == null || _isLoadingNextPage) return;

        var offset = _scrollViewer.VerticalOffset;
        var scrollableHeight = _scrollViewer.ScrollableHeight;

        // Paging starts within 200 units of the bottom: with a ScrollableHeight of 1500, it starts
        // at an offset of 1300 or more. When the results fit without scrolling, ScrollableHeight
        // is 0 and paging never starts.
        if (scrollableHeight > 0 && offset >= scrollableHeight - 200)
        {
            _lastScrollOffset = offset;
            await LoadNextPageAsync();
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        await PerformSearchAsync();
    }

    private async void SearchBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            await PerformSearchAsync();
        }
    }

    private async Task PerformSearchAsync()
    {
        // Trimming means whitespace-only input does nothing.
        var query = SearchBox.Text.Trim();
        if (string.IsNullOrEmpty(query)) return;
        // The counter is incremented before any await, so any request already running, for page
        // one or a later page, sees a different version when it returns.
        var version = ++_searchVersion;

        try
        {
            ShowLoading(true);

            // The old results are cleared before the request, so they leave the grid while the
            // loader shows.
            _currentQuery = query;
            _currentPage = 1;
            _searchResults.Clear();

            var response = await _apiService.SearchAsync(query, _currentPage);
            // A newer search owns the loader and the collection now, so this stale response leaves
            // both alone.
            if (version != _searchVersion) return;
            foreach (var movie in response.News.Select(n => n.ToUi()).ToList())
                _searchResults.Add(movie);
            _totalPages = response.Pagination.TotalPages;

            // Setting ItemsSource to null first forces the grid to rebind, even though the same
            // collection instance is assigned again.
            ResultsGridView.ItemsSource = null;
            ResultsGridView.ItemsSource = _searchResults;

            // An empty result swaps the grid for EmptyResultsText.
            if (_searchResults.Count == 0)
            {
                EmptyResultsText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                ResultsGridView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            else
            {
                EmptyResultsText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                ResultsGridView.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }

            ShowLoading(false);
        }
        catch (Exception ex)
        {
            // A stale failure stays silent; only the current search shows the error dialog.
            if (version != _searchVersion) return;
            ShowLoading(false);
            await ShowErrorDialog($"Ошибка поиска: {ex.Message}");
        }
    }

    private async Task LoadNextPageAsync()
    {
        // Returns at once while a page is loading, after the last page, or before any search has
        // run.
        if (_isLoadingNextPage || _currentPage >= _totalPages || string.IsNullOrEmpty(_currentQuery))
            return;
        // The version is captured, not incremented, so this request is dropped if a new search
        // begins while it runs.
        var version = _searchVersion;

        try
        {
            _isLoadingNextPage = true;
            _currentPage++;
            ShowPagingIndicator(true);

            var response = await _apiService.SearchAsync(_currentQuery, _currentPage);
            // A search started meanwhile owns the results and the page counters now.
            if (version != _searchVersion)
            {
                ShowPagingIndicator(false);
                return;
            }
            foreach (var movie in response.News.Select(n => n.ToUi()).ToList())
                _searchResults.Add(movie);
            _totalPages = response.Pagination.TotalPages;

            // The offset is read before rebinding, because clearing ItemsSource empties the grid
            // for a moment. ChangeView, with animation disabled, then returns the view to that
            // offset, for example 1300, with the new items below it.
            double savedOffset = _scrollViewer?.VerticalOffset ?? _lastScrollOffset;
            ResultsGridView.ItemsSource = null;
            ResultsGridView.ItemsSource = _searchResults;

            if (_scrollViewer != null)
            {
                _scrollViewer.ChangeView(null, savedOffset, null, true);
            }

            ShowPagingIndicator(false);
        }
        catch (Exception)
        {
            // Only the current search's counter is rolled back, because a newer search has already
            // reset it to 1. The failure is not shown to the user; the next scroll near the bottom
            // retries the same page.
            if (version == _searchVersion) _currentPage--;
            ShowPagingIndicator(false);
        }
        finally
        {
            // Cleared in finally, so a failed or stale request doesn't block later paging.
            _isLoadingNextPage = false;
        }
    }

    /// <summary>
    /// The indicator and its progress ring are toggled together, so the ring never keeps spinning
    /// while hidden.
    /// </summary>
    private void ShowPagingIndicator(bool show)
    {
        if (show)
        {
            PagingIndicator.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            PagingProgressRing.IsActive = true;
        }
        else
        {
            PagingIndicator.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            PagingProgressRing.IsActive = false;
        }
    }

    private void ResultsGridView_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is MovieUi movie)
        {
            // Only the movie's Id is passed to DetailsPage. Because of the cached page, the
            // results are still here when the user comes back.
            Frame.Navigate(typeof(DetailsPage), movie.Id);
        }
    }

    /// <summary>
    /// Full-page loader for a new search, separate from the paging indicator.
    /// </summary>
    private void ShowLoading(bool show)
    {
        LoadingGrid.Visibility = show ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private async Task ShowErrorDialog(string message)
    {
        // XamlRoot ties the dialog to this page's window; WinUI needs it set before ShowAsync.
        var dialog = new ContentDialog
        {
            Title = "Ошибка",
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = this.XamlRoot
        };
        await dialog.ShowAsync();
    }
}
