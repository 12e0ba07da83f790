/*
 * A WinUI page that shows a paged grid of movies for a category passed as an (int, string)
 * navigation parameter, optionally narrowed by a genre picked from a fixed combo box list. A full
 * load through LoadMoviesAsync resets to page 1 and refills the shared _movies collection; it runs
 * on navigation, genre change and retry. Scrolling near the bottom calls LoadNextPageAsync to
 * append the next page. _loadVersion ties each response to the load that started it, so late
 * replies are dropped, and each realized card container gets a hover scale animation.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GeekMovies.Models;
using GeekMovies.Services;

namespace GeekMovies.Views.Pages
{
    public sealed partial class CategoryPage : Page
    {
        private readonly ApiService _apiService;
        private int _categoryId;
        private string _categoryTitle = "";
        private int _currentPage = 1;
        private int _totalPages = 1;
        private bool _isLoading;
        private bool _isLoadingNextPage;
        private string _selectedGenre = "";
        private ObservableCollection<MovieUi> _movies = new ObservableCollection<MovieUi>();
        private List<GenreItem> _genres = new List<GenreItem>();
        private ScrollViewer? _scrollViewer;
        private double _lastScrollOffset;
        private bool _isDataLoaded = false;
        /// <summary>
        /// Raised by each full load; a request that returns after a newer load has started drops
        /// its result.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Filter string of the latest full load; together with _isLoading it lets a repeated
        /// request for the same filter be skipped.
        /// </summary>
        private string _loadingParam = "";

        public CategoryPage()
        {
            InitializeComponent();
            // With caching, the same instance and its fields survive back navigation, which is
            // what lets OnNavigatedTo skip reloading and why Loaded handlers must guard against
            // subscribing twice.
            NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Enabled; // КРИТИЧНО: включаем кэширование
            _apiService = (ApiService)App.Services.GetService(typeof(ApiService));
        }

        protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Unboxing throws if the parameter is not an (int, string) tuple, so every navigation
            // to this page must pass exactly that shape.
            var (categoryId, categoryTitle) = ((int, string))e.Parameter;
            
            // Если данные уже загружены для этой категории, не перезагружаем
            if (_categoryId == categoryId && _isDataLoaded)
            {
                CategoryTitle.Text = categoryTitle;
                return;
            }
            
            // _categoryId is set before LoadGenres because GetDefaultGenreTitle reads it.
            _categoryId = categoryId;
            _categoryTitle = categoryTitle;
            CategoryTitle.Text = categoryTitle;
            LoadGenres();
            // If setting SelectedIndex in LoadGenres has already started a load through
            // SelectionChanged, this call sees the same filter loading and returns at once.
            await LoadMoviesAsync();
            _isDataLoaded = true;
        }

        private void LoadGenres()
        {
            // The first entry has a null Id and means no genre filter; the rest are listed in
            // display order, not by Id.
            _genres = new List<GenreItem>
            {
                new GenreItem(null, GetDefaultGenreTitle()),
                new GenreItem(6, "Биография"),
                new GenreItem(7, "Боевики"),
                new GenreItem(8, "Вестерн"),
                new GenreItem(9, "Военные"),
                new GenreItem(10, "Документальные"),
                new GenreItem(4, "Драма"),
                new GenreItem(11, "Детективы"),
                new GenreItem(5, "Комедии"),
                new GenreItem(13, "Криминал"),
                new GenreItem(14, "Мелодрамы"),
                new GenreItem(16, "Мюзиклы"),
                new GenreItem(17, "Приключения"),
                new GenreItem(18, "Семейные"),
                new GenreItem(19, "Спорт"),
                new GenreItem(20, "Триллеры"),
                new GenreItem(21, "Ужасы"),
                new GenreItem(22, "Фантастика"),
                new GenreItem(23, "Фэнтези")
            };

            GenreComboBox.ItemsSource = _genres;
            GenreComboBox.DisplayMemberPath = "Title";
            GenreComboBox.SelectedIndex = 0;
        }

        private string GetDefaultGenreTitle()
        {
            // Each branch returns the same title, so the result does not depend on the category.
            return _categoryId switch
            {
                1 => "Все жанры",
                2 => "Все жанры",
                3 => "Все жанры",
                _ => "Все жанры"
            };
        }

        // Получаем ScrollViewer при загрузке GridView
        private void MoviesGridView_Loaded(object sender, RoutedEventArgs e)
        {
            // Depth-first search for the first ScrollViewer inside the grid's template; if none is
            // found, infinite scrolling never triggers.
            _scrollViewer = FindScrollViewer(MoviesGridView);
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
            // Runs each time a card is realized, including when a recycled container is reused for
            // another movie, so the hover setup must tolerate repeat calls.
            if (sender is Grid grid)
            {
                // Подписываемся на события от родителя (GridViewItem)
                Border? posterBorder = FindPosterBorder(grid);
                if (posterBorder != null)
                {
                    var container = FindParent<GridViewItem>(grid);
                    if (container != null)
                    {
                        AttachHoverAnimation(container, posterBorder);
                    }
                }
            }
        }

        /// <summary>
        /// Walks up from the parent, so the child itself is never returned; gives null if no
        /// ancestor of type T exists.
        /// </summary>
        private T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T typedParent)
                    return typedParent;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        private void AttachHoverAnimation(GridViewItem container, Border posterBorder)
        {
            // Создаем ScaleTransform для постера
            ScaleTransform? scale = posterBorder.RenderTransform as ScaleTransform;
            // A transform left by an earlier Loaded is reused; any other transform type fails the
            // cast and is replaced by a fresh ScaleTransform.
            if (scale == null)
            {
                scale = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
                posterBorder.RenderTransform = scale;
            }

            // Удаляем старые обработчики
            container.PointerEntered -= OnContainerPointerEntered;
            // Removing a handler that is not attached has no effect, so this is harmless the first
            // time; without it, repeated Loaded events on one container would stack handlers and
            // start several storyboards per pointer move.
            container.PointerExited -= OnContainerPointerExited;

            // Сохраняем scale в Tag контейнера
            container.Tag = scale;

            // Подписываемся на события контейнера
            container.PointerEntered += OnContainerPointerEntered;
            // Both handlers are shared methods and find the transform only through Tag, so they
            // act on whichever card was last loaded into this container.
            container.PointerExited += OnContainerPointerExited;
        }

        /// <summary>
        /// Builds a new storyboard on each entry that scales both axes to 1.03 (3% larger) over 200
        /// ms. With no From value it starts from the current scale, so an interrupted exit
        /// animation continues smoothly.
        /// </summary>
        private void OnContainerPointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is GridViewItem container)
            {
                var scale = container.Tag as ScaleTransform;
                if (scale != null)
                {
                    var storyboard = new Storyboard();
                    var animationX = new DoubleAnimation
                    {
                        To = 1.03,
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    Storyboard.SetTarget(animationX, scale);
                    Storyboard.SetTargetProperty(animationX, "ScaleX");
                    
                    var animationY = new DoubleAnimation
                    {
                        To = 1.03,
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    Storyboard.SetTarget(animationY, scale);
                    Storyboard.SetTargetProperty(animationY, "ScaleY");
                    
                    storyboard.Children.Add(animationX);
                    storyboard.Children.Add(animationY);
                    storyboard.Begin();
                }
            }
        }

        /// <summary>
        /// Mirror of the enter handler, easing both axes back to 1.0 from wherever the scale
        /// currently is.
        /// </summary>
        private void OnContainerPointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is GridViewItem container)
            {
                var scale = container.Tag as ScaleTransform;
                if (scale != null)
                {
                    var storyboard = new Storyboard();
                    var animationX = new DoubleAnimation
                    {
                        To = 1.0,
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    Storyboard.SetTarget(animationX, scale);
                    Storyboard.SetTargetProperty(animationX, "ScaleX");
                    
                    var animationY = new DoubleAnimation
                    {
                        To = 1.0,
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    Storyboard.SetTarget(animationY, scale);
                    Storyboard.SetTargetProperty(animationY, "ScaleY");
                    
                    storyboard.Children.Add(animationX);
                    storyboard.Children.Add(animationY);
                    storyboard.Begin();
                }
            }
        }

        /// <summary>
        /// Pre-order depth-first search returning the first Border named "PosterBorder"; null means
        /// the card gets no hover animation.
        /// </summary>
        private Border? FindPosterBorder(DependencyObject parent)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is Border border && border.Name == "PosterBorder")
                {
                    return border;
                }
                var result = FindPosterBorder(child);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Pre-order depth-first search, so a nested ScrollViewer is found only if no earlier
        /// branch holds one.
        /// </summary>
        private ScrollViewer? FindScrollViewer(DependencyObject parent)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer scrollViewer)
                {
                    return scrollViewer;
                }
                var result = FindScrollViewer(child);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// ViewChanged fires many times during a single scroll; while a page request is in flight
        /// those calls return early.
        /// </summary>
        private async void ScrollViewer_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
        {
            if (_scrollViewer == null || _isLoadingNextPage) return;
            
            double verticalOffset = _scrollViewer.VerticalOffset;
            double scrollableHeight = _scrollViewer.ScrollableHeight;
            
            // Triggers within 200 px of the bottom: with ScrollableHeight 3000, offset 2800 loads
            // and 2799 does not. The > 0 check stops content that fits without scrolling (0 >=
            // -200) from loading pages on its own.
            if (scrollableHeight > 0 && verticalOffset >= scrollableHeight - 200)
            {
                _lastScrollOffset = verticalOffset;
                await LoadNextPageAsync();
            }
        }

        private async Task LoadMoviesAsync(bool isNextPage = false)
        {
            // Example: category 2 with no genre gives "2"; with genre Id 7 it gives "2,7".
            string categoryParam = string.IsNullOrEmpty(_selectedGenre)
                ? _categoryId.ToString()
                : $"{_categoryId},{_selectedGenre}";

            // A reload of the filter that is already loading is ignored, so it does not start a
            // second request; a load for another genre or category replaces the running one.
            if (_isLoading && _loadingParam == categoryParam) return;
            // Taking a new version makes any earlier full or next-page request stale as soon as
            // its reply arrives.
            var version = ++_loadVersion;
            _loadingParam = categoryParam;
            
            try
            {
                _isLoading = true;

                if (!isNextPage)
                {
                    _currentPage = 1;
                    ShowLoading(true);
                    ErrorGrid.Visibility = Visibility.Collapsed;
                    // The list is emptied before the request so old movies disappear at once while
                    // the loading grid shows.
                    _movies.Clear();
                }

                var response = await _apiService.GetCategoryAsync(categoryParam, _currentPage);
                // A stale reply returns without touching the list; the finally below then leaves
                // _isLoading alone because the newer load owns it.
                if (version != _loadVersion) return;
                
                var newMovies = response.News.Select(n => n.ToUi()).ToList();
                
                foreach (var movie in newMovies)
                {
                    _movies.Add(movie);
                }

                // Stored for LoadNextPageAsync, which stops paging once _currentPage reaches this
                // value.
                _totalPages = response.Pagination.TotalPages;

                // Принудительно обновляем GridView
                MoviesGridView.ItemsSource = null;
                MoviesGridView.ItemsSource = _movies;

                ShowLoading(false);
            }
            catch (Exception ex)
            {
                // Errors from a superseded load are not shown, so they cannot cover the newer
                // load's results.
                if (version == _loadVersion) ShowError($"Ошибка загрузки: {ex.Message}");
            }
            finally
            {
                if (version == _loadVersion) _isLoading = false;
            }
        }

        /// <summary>
        /// Example: with _currentPage 3 and _totalPages 3 it returns without a request. The version
        /// is read, not raised, so a page fetch never cancels a full load but is discarded if one
        /// starts.
        /// </summary>
        private async Task LoadNextPageAsync()
        {
            if (_isLoadingNextPage || _currentPage >= _totalPages) return;
            var version = _loadVersion;

            try
            {
                _isLoadingNextPage = true;
                // The page number is advanced before the request so the URL asks for the next
                // page; the catch undoes it on failure so the next scroll retries that page.
                _currentPage++;
                
                ShowPagingIndicator(true);

                string categoryParam = string.IsNullOrEmpty(_selectedGenre)
                    ? _categoryId.ToString()
                    : $"{_categoryId},{_selectedGenre}";

                var response = await _apiService.GetCategoryAsync(categoryParam, _currentPage);
                // A full load started meanwhile owns the list and the page counters now.
                if (version != _loadVersion)
                {
                    ShowPagingIndicator(false);
                    return;
                }
                var newMovies = response.News.Select(n => n.ToUi()).ToList();
                
                foreach (var movie in newMovies)
                {
                    _movies.Add(movie);
                }

                _totalPages = response.Pagination.TotalPages;

                // The offset is read before rebinding and restored afterwards with animation
                // disabled (last argument true); null for horizontal offset and zoom leaves them
                // unchanged.
                double currentOffset = _scrollViewer?.VerticalOffset ?? _lastScrollOffset;
                
                MoviesGridView.ItemsSource = null;
                MoviesGridView.ItemsSource = _movies;
                
                if (_scrollViewer != null)
                {
                    _scrollViewer.ChangeView(null, currentOffset, null, true);
                }

                ShowPagingIndicator(false);
            }
            catch (Exception)
            {
                // When a full load intervened it has reset _currentPage to 1, so the counter is
                // left as it is.
                if (version == _loadVersion) _currentPage--;
                ShowPagingIndicator(false);
            }
            finally
            {
                // Cleared even after a stale or failed reply so later scrolling can fetch pages
                // again.
                _isLoadingNextPage = false;
            }
        }

        /// <summary>
        /// Visibility and IsActive are switched together so the ring never spins while hidden.
        /// </summary>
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

        /// <summary>
        /// A null Id becomes the empty string, meaning no genre filter; Id 22 becomes "22". Every
        /// change starts a full load from page 1.
        /// </summary>
        private async void GenreComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (GenreComboBox.SelectedItem is GenreItem selected)
            {
                _selectedGenre = selected.Id?.ToString() ?? "";
                await LoadMoviesAsync();
            }
        }

        private void MoviesGridView_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is MovieUi movie)
            {
                // Passes only the movie Id; because this page is cached, going back shows the same
                // list without reloading.
                Frame.Navigate(typeof(DetailsPage), movie.Id);
            }
        }

        private void ShowLoading(bool show)
        {
            LoadingGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The loading grid is hidden here because a failed full load skips the ShowLoading(false)
        /// call.
        /// </summary>
        private void ShowError(string message)
        {
            LoadingGrid.Visibility = Visibility.Collapsed;
            ErrorGrid.Visibility = Visibility.Visible;
            ErrorText.Text = message;
        }

        /// <summary>
        /// Retries a full load with the current category and genre, starting again from page 1.
        /// </summary>
        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorGrid.Visibility = Visibility.Collapsed;
            await LoadMoviesAsync();
        }
    }

    /// <summary>
    /// Immutable genre entry; Title is what the combo box shows through DisplayMemberPath, and a
    /// null Id stands for all genres.
    /// </summary>
    public class GenreItem
    {
        public int? Id { get; }
        public string Title { get; }

        public GenreItem(int? id, string title)
        {
            Id = id;
            Title = title;
        }
    }
}
