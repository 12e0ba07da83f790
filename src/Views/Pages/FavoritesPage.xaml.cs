/*
 * Shows the current user's favorite movies in a grid, switching between loading, empty-state and
 * error panels around the fetch. When the page loads or the refresh button is clicked,
 * LoadFavoritesAsync gets a user id from the session manager, fetches all favorites in one API
 * call and refills a single observable collection bound to the grid, in reverse order. Each movie
 * card, once loaded, gets a hover scale animation by finding its poster border and its
 * GridViewItem container in the visual tree. The grid's inner ScrollViewer, found after the grid
 * loads, feeds a near-bottom check that calls the next-page loader. Clicking a card navigates to
 * the details page with the movie id.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using GeekMovies.Models;
using GeekMovies.Services;
using Windows.UI;


namespace GeekMovies.Views.Pages
{
    public sealed partial class FavoritesPage : Page
    {
        private readonly ApiService _apiService;
        private readonly UserSessionManager _sessionManager;

        /// <summary>
        /// The one collection the grid binds to. Loads clear and refill it rather than replace it,
        /// so the same instance stays the grid's source.
        /// </summary>
        private ObservableCollection<MovieUi> _favorites = new ObservableCollection<MovieUi>();
        /// <summary>
        /// A full load sets the page counters to 1 because all favorites arrive in one request.
        /// </summary>
        private int _currentPage = 1;
        private int _totalPages = 1;
        private bool _isLoadingNextPage;
        /// <summary>
        /// Set when the grid loads; it stays null if no ScrollViewer is found, and then the scroll
        /// check never runs.
        /// </summary>
        private ScrollViewer _scrollViewer;

        public FavoritesPage()
        {
            this.InitializeComponent();
            // Resolved from the app's service container; the cast and the null-forgiving operator
            // assume both services are registered.
            _apiService = (ApiService)App.Services.GetService(typeof(ApiService))!;
            _sessionManager = (UserSessionManager)App.Services.GetService(typeof(UserSessionManager))!;

            // Loading is tied to Loaded, so the favorites are fetched again each time the page
            // enters the visual tree.
            this.Loaded += FavoritesPage_Loaded;
        }

        private async void FavoritesPage_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadFavoritesAsync();
        }

        private void FavoritesGridView_Loaded(object sender, RoutedEventArgs e)
        {
            // The ScrollViewer is inside the GridView's visual tree, so it can only be found by
            // walking that tree after the grid has loaded.
            _scrollViewer = FindScrollViewer(FavoritesGridView);
            if (_scrollViewer != null)
                _scrollViewer.ViewChanged += ScrollViewer_ViewChanged;
        }

        private void MovieCard_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs for each card instance. A hover effect is attached only when the card is a Grid
            // that contains a PosterBorder and is hosted in a GridViewItem.
            if (sender is Grid cardGrid)
            {
                var posterBorder = FindPosterBorder(cardGrid);
                if (posterBorder != null)
                {
                    var container = FindParent<GridViewItem>(cardGrid);
                    if (container != null)
                    {
                        AttachHoverAnimation(container, posterBorder);
                    }
                }
            }
        }

        /// <summary>
        /// Walks up from child, excluding child itself, and returns the first ancestor of type T,
        /// or null once the top of the tree is passed.
        /// </summary>
        private T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }

        private void AttachHoverAnimation(GridViewItem container, Border posterBorder)
        {
            var scaleTransform = posterBorder.RenderTransform as ScaleTransform;
            // An existing ScaleTransform is reused, so its current scale is kept; any other kind
            // of RenderTransform yields null here and is replaced.
            if (scaleTransform == null)
            {
                scaleTransform = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
                posterBorder.RenderTransform = scaleTransform;
            }

            // Removing the handlers first keeps one subscription of each when a recycled container
            // passes through MovieCard_Loaded again; removing a handler that was never added does
            // nothing.
            container.PointerEntered -= OnContainerPointerEntered;
            container.PointerExited -= OnContainerPointerExited;

            // Every container shares the same two handlers, so the Tag carries this container's
            // own transform to them.
            container.Tag = scaleTransform;
            container.PointerEntered += OnContainerPointerEntered;
            container.PointerExited += OnContainerPointerExited;
        }

        private void OnContainerPointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is GridViewItem container && container.Tag is ScaleTransform scale)
            {
                // Both axes animate from the current scale to 1.03 over 200 ms with a cubic
                // ease-out, so a 200-pixel-wide poster grows to about 206 pixels.
                var storyboard = new Storyboard();

                var animX = new DoubleAnimation
                {
                    To = 1.03,
                    Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(animX, scale);
                Storyboard.SetTargetProperty(animX, "ScaleX");
                storyboard.Children.Add(animX);

                var animY = new DoubleAnimation
                {
                    To = 1.03,
                    Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(animY, scale);
                Storyboard.SetTargetProperty(animY, "ScaleY");
                storyboard.Children.Add(animY);

                storyboard.Begin();
            }
        }

        private void OnContainerPointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is GridViewItem container && container.Tag is ScaleTransform scale)
            {
                // Animates back to 1.0 from whatever scale the entry animation had reached, so a
                // quick exit shrinks smoothly from that point.
                var storyboard = new Storyboard();

                var animX = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(animX, scale);
                Storyboard.SetTargetProperty(animX, "ScaleX");
                storyboard.Children.Add(animX);

                var animY = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(animY, scale);
                Storyboard.SetTargetProperty(animY, "ScaleY");
                storyboard.Children.Add(animY);

                storyboard.Begin();
            }
        }

        /// <summary>
        /// Depth-first, pre-order search: a child is checked before its own descendants, and an
        /// earlier child's whole subtree before later siblings. The first Border named PosterBorder
        /// wins.
        /// </summary>
        private Border? FindPosterBorder(DependencyObject parent)
        {
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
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
        /// Same search order as FindPosterBorder; returns the first ScrollViewer met, or null.
        /// </summary>
        private ScrollViewer? FindScrollViewer(DependencyObject parent)
        {
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer sv)
                    return sv;
                var result = FindScrollViewer(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        private async void ScrollViewer_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
        {
            // _isLoadingNextPage is never set on this page, so only the null check guards here.
            if (_scrollViewer == null || _isLoadingNextPage)
                return;

            double verticalOffset = _scrollViewer.VerticalOffset;
            double scrollableHeight = _scrollViewer.ScrollableHeight;
            const double threshold = 200;

            // Fires within 200 pixels of the bottom. With a ScrollableHeight of 1000, an offset of
            // 800 or more calls the loader. A ScrollableHeight of 0 means the content fits, so
            // nothing is called.
            if (scrollableHeight > 0 && verticalOffset >= scrollableHeight - threshold)
            {
                await LoadNextPageAsync();
            }
        }

        private async Task LoadFavoritesAsync()
        {
            try
            {
                // Clearing the empty and error panels before the fetch means a retry after an
                // error hides the old message.
                ShowLoading(true);
                EmptyState.Visibility = Visibility.Collapsed;
                ErrorGrid.Visibility = Visibility.Collapsed;

                _currentPage = 1;
                _favorites.Clear();

                // The user id is needed before the favorites request. A failure in either call
                // goes to the catch block.
                int userId = await _sessionManager.EnsureRegisteredAsync();
                var favorites = await _apiService.GetAllFavoritesAsync(userId);

                // Items appear in reverse of the API's order: a response of A, B, C is shown as C,
                // B, A.
                var reversed = favorites.AsEnumerable().Reverse().ToList();
                // Cleared again after the awaits, so a load that overlapped another one replaces
                // the items instead of adding to them.
                _favorites.Clear();
                foreach (var movie in reversed)
                    _favorites.Add(movie);

                _totalPages = 1;
                // Setting null first turns the assignment into a change even when _favorites is
                // already the source, so the grid rebinds.
                FavoritesGridView.ItemsSource = null;
                FavoritesGridView.ItemsSource = _favorites;

                // The grid and the empty-state panel are never both visible: an empty list hides
                // the grid.
                if (_favorites.Count == 0)
                {
                    EmptyState.Visibility = Visibility.Visible;
                    FavoritesGridView.Visibility = Visibility.Collapsed;
                }
                else
                {
                    EmptyState.Visibility = Visibility.Collapsed;
                    FavoritesGridView.Visibility = Visibility.Visible;
                }

                ShowLoading(false);
            }
            catch (Exception ex)
            {
                // The message is a fixed prefix followed by the exception's own message.
                ShowError($"Ошибка загрузки избранного: {ex.Message}");
            }
        }

        private async Task LoadNextPageAsync()
        {
            await Task.CompletedTask;
        }

        private void FavoritesGridView_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Clicks on anything that is not a MovieUi are ignored; otherwise the movie's Id is
            // the navigation parameter for DetailsPage.
            var movie = e.ClickedItem as MovieUi;
            if (movie != null)
                Frame.Navigate(typeof(DetailsPage), movie.Id);
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // A refresh repeats the whole load, which resets the page counter and refills the
            // list.
            await LoadFavoritesAsync();
        }

        private void ShowLoading(bool show)
        {
            LoadingGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowError(string message)
        {
            // Hides the loading and empty-state panels while the error panel is shown; the grid
            // keeps its current visibility.
            LoadingGrid.Visibility = Visibility.Collapsed;
            ErrorGrid.Visibility = Visibility.Visible;
            ErrorText.Text = message;
            EmptyState.Visibility = Visibility.Collapsed;
        }
    }
}
