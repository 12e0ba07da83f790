/*
 * Loads the main.php movie list into an ObservableCollection that the grid shows, and opens
 * DetailsPage with the int id of a clicked tile. Because the page is cached, a later navigation
 * finds _isDataLoaded set and keeps the list. The _isLoading flag keeps two loads from running at
 * once.
 */
using System.Collections.ObjectModel;
using GeekMovies.Models;
using GeekMovies.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace GeekMovies.Views.Pages;

/// <summary>
/// The start page: the movies that main.php lists.
/// </summary>
public sealed partial class HomePage : Page
{
    private readonly ApiService _apiService;
    /// <summary>
    /// The same collection is used every time; each load clears it first.
    /// </summary>
    private ObservableCollection<MovieUi> _movies = new();
    private bool _isLoading;
    /// <summary>
    /// Set only after a successful load, so a failed first load is tried again on the next visit.
    /// </summary>
    private bool _isDataLoaded;

    public HomePage()
    {
        InitializeComponent();
        // Cached, so coming back from a movie keeps the list instead of loading it again.
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Enabled;
        _apiService = (ApiService)App.Services.GetService(typeof(ApiService))!;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (_isDataLoaded) return;

        await LoadMoviesAsync();
    }

    private async Task LoadMoviesAsync()
    {
        // A second call while one is running returns at once without loading.
        if (_isLoading) return;

        try
        {
            _isLoading = true;
            // Cleared before the request, so after a failure the grid behind the error is empty.
            _movies.Clear();
            ShowLoading(true);
            ErrorGrid.Visibility = Visibility.Collapsed;

            var response = await _apiService.GetMainAsync();
            foreach (var movie in response.News.Select(n => n.ToUi()))
            {
                _movies.Add(movie);
            }

            // Assigned after filling, so the grid does not show the list while it is half built.
            MoviesGridView.ItemsSource = _movies;
            _isDataLoaded = true;
            ShowLoading(false);
        }
        catch (Exception ex)
        {
            ShowError($"Ошибка загрузки: {ex.Message}");
        }
        finally
        {
            // Reset in finally, so Retry can work after a failure.
            _isLoading = false;
        }
    }

    private void MoviesGridView_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is MovieUi movie)
        {
            // Passed as a boxed int, which DetailsPage casts back.
            Frame.Navigate(typeof(DetailsPage), movie.Id);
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
        await LoadMoviesAsync();
    }
}
