/*
 * Loads one movie by the int id passed in navigation, binds its MovieUi as the DataContext and
 * turns the actors into a list of names. It records the view in the history and then asks the
 * server whether the movie is a favourite of the registered user. Any failure while loading
 * replaces the page with the error grid and a retry button. A failed favourite toggle shows a
 * dialog instead. The Play button follows AppConfig.Playable, and the page listens for
 * ConfigChanged only from OnNavigatedTo to OnNavigatedFrom.
 */
using GeekMovies.Models;
using GeekMovies.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace GeekMovies.Views.Pages;

/// <summary>
/// A movie's details, opened with its id (int). Each view is recorded in the history.
/// </summary>
public sealed partial class DetailsPage : Page
{
    private readonly ApiService _apiService;
    private readonly HistoryService _historyService;
    private readonly UserSessionManager _sessionManager;
    private readonly AppConfig _appConfig;
    /// <summary>
    /// Kept so that Retry reloads the same movie without a new navigation.
    /// </summary>
    private int _movieId;
    /// <summary>
    /// Stays null until a load succeeds, so the Play and Favourite handlers do nothing before then.
    /// </summary>
    private MovieUi? _movie;
    /// <summary>
    /// Local copy of the server's favourite state; it flips only when the server reports Success.
    /// </summary>
    private bool _isFavorite;

    public DetailsPage()
    {
        InitializeComponent();
        _apiService = (ApiService)App.Services.GetService(typeof(ApiService))!;
        _historyService = (HistoryService)App.Services.GetService(typeof(HistoryService))!;
        _sessionManager = (UserSessionManager)App.Services.GetService(typeof(UserSessionManager))!;
        _appConfig = (AppConfig)App.Services.GetService(typeof(AppConfig))!;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The parameter must be a boxed int, as HomePage passes movie.Id; any other value makes
        // this cast throw.
        _movieId = (int)e.Parameter;
        // AppConfig is a singleton, so the handler is removed again when the page is left.
        _appConfig.ConfigChanged += AppConfig_ConfigChanged;
        // Set before loading, so the button shows the current flag even if the launch check has
        // already finished.
        UpdatePlayButton();
        await LoadMovieAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _appConfig.ConfigChanged -= AppConfig_ConfigChanged;
    }

    private async Task LoadMovieAsync()
    {
        try
        {
            ErrorGrid.Visibility = Visibility.Collapsed;
            // Both panels are hidden first, so a retry after an error starts from the loading view
            // alone.
            DetailsScrollViewer.Visibility = Visibility.Collapsed;
            ShowLoading(true);

            var response = await _apiService.GetMovieDetailsAsync(_movieId);
            // A reply without a movie becomes an exception, so it takes the same error path as a
            // failed request.
            _movie = (response.Movie ?? throw new InvalidOperationException("Фильм не найден")).ToUi();
            DataContext = _movie;
            // "Иван Петров, Ольга Белова" gives two trimmed names; empty pieces such as those from
            // ",," are dropped.
            ActorsList.ItemsSource = _movie.Actors.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

            // A failure here or in the favourite check shows the error grid, even though
            // DataContext is already set.
            await _historyService.AddToHistoryAsync(_movie.Id);

            var userId = await _sessionManager.EnsureRegisteredAsync();
            _isFavorite = await _apiService.IsFavoriteAsync(userId, _movie.Id);
            UpdateFavoriteButton();

            // The details appear only after history and the favourite check have both succeeded.
            DetailsScrollViewer.Visibility = Visibility.Visible;
            ShowLoading(false);
        }
        catch (Exception ex)
        {
            ShowError($"Ошибка загрузки: {ex.Message}");
        }
    }

    private async void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_movie == null) return;

        try
        {
            // Disabled while the request runs so a second click can't send a second toggle;
            // finally enables it again even after an error.
            FavoriteButton.IsEnabled = false;
            var userId = await _sessionManager.EnsureRegisteredAsync();
            var response = _isFavorite
                ? await _apiService.RemoveFavoriteAsync(userId, _movie.Id)
                : await _apiService.AddFavoriteAsync(userId, _movie.Id);
            // Without Success the flag stays the same, and the label below keeps its current text.
            if (response.Success)
            {
                _isFavorite = !_isFavorite;
            }
            UpdateFavoriteButton();
        }
        catch (Exception ex)
        {
            await ShowErrorDialog($"Ошибка избранного: {ex.Message}");
        }
        finally
        {
            FavoriteButton.IsEnabled = true;
        }
    }

    private void UpdateFavoriteButton()
    {
        FavoriteButton.Content = _isFavorite ? "Убрать из избранного" : "В избранное";
    }

    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_movie != null)
        {
            // The player gets the Kinopoisk id, not the catalogue id this page was opened with.
            Frame.Navigate(typeof(IframePlayerPage), _movie.KinopoiskId);
        }
    }

    /// <summary>
    /// Raised off the UI thread by the player check at launch.
    /// </summary>
    private void AppConfig_ConfigChanged()
    {
        // Page elements may be changed only on the page's own thread, so the update is queued
        // there.
        DispatcherQueue.TryEnqueue(UpdatePlayButton);
    }

    private void UpdatePlayButton()
    {
        PlayButton.Visibility = _appConfig.Playable ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ActorButton_Click(object sender, RoutedEventArgs e)
    {
        // The name is the actor's id; ApiService sends ids unescaped, so it is escaped here.
        if (sender is HyperlinkButton { Content: string name })
        {
            // The parameter is a tuple: the escaped id for the request and the unescaped name
            // beside it.
            Frame.Navigate(typeof(ActorMoviesPage), (Uri.EscapeDataString(name), name));
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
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
        // A retry repeats every step, including the history entry; a repeated id moves to the
        // front rather than being added twice.
        await LoadMovieAsync();
    }

    private async Task ShowErrorDialog(string message)
    {
        // A ContentDialog needs the page's XamlRoot to know where to appear.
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
