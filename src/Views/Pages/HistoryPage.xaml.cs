/*
 * Shows the viewing history as a grid of MovieUi items read from HistoryService, which the
 * constructor takes from App.Services. LoadHistoryAsync runs when the page loads and when refresh
 * is clicked. It hides every panel, refills the shared _historyMovies collection, then shows
 * either the grid with the clear button or the empty state. Clearing asks for confirmation, calls
 * the service and reloads. An exception from loading or clearing ends in ShowError, which leaves
 * the error panel as the only outcome panel shown.
 */
using GeekMovies.Models;
using GeekMovies.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace GeekMovies.Views.Pages
{
    public sealed partial class HistoryPage : Page
    {
        private readonly HistoryService _historyService;
        /// <summary>
        /// The page keeps one collection instance for its whole life and sets it as ItemsSource on
        /// every load, so each load clears and refills it instead of replacing it.
        /// </summary>
        private ObservableCollection<MovieUi> _historyMovies = new ObservableCollection<MovieUi>();

        public HistoryPage()
        {
            this.InitializeComponent();
            // Null if HistoryService is not registered in App.Services.
            _historyService = (HistoryService)App.Services.GetService(typeof(HistoryService));
            // The handler is attached once, and the history is fetched each time Loaded fires.
            this.Loaded += HistoryPage_Loaded;
        }

        private async void HistoryPage_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadHistoryAsync();
        }

        private async Task LoadHistoryAsync()
        {
            try
            {
                // Every outcome panel starts hidden so that only one of them is made visible
                // further down.
                ShowLoading(true);
                EmptyState.Visibility = Visibility.Collapsed;
                ErrorGrid.Visibility = Visibility.Collapsed;
                HistoryGridView.Visibility = Visibility.Collapsed;
                ClearHistoryButton.Visibility = Visibility.Collapsed;

                _historyMovies.Clear();

                var movies = await _historyService.GetHistoryMoviesAsync();

                // Cleared again after the await, so a load that overlapped another one replaces
                // the items instead of adding to them.
                _historyMovies.Clear();
                foreach (var movie in movies)
                {
                    _historyMovies.Add(movie);
                }

                HistoryGridView.ItemsSource = _historyMovies;

                if (_historyMovies.Count == 0)
                {
                    EmptyState.Visibility = Visibility.Visible;
                    ClearHistoryButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    HistoryGridView.Visibility = Visibility.Visible;
                    ClearHistoryButton.Visibility = Visibility.Visible;
                }

                ShowLoading(false);
            }
            catch (Exception ex)
            {
                // On failure ShowLoading(false) is skipped, because ShowError hides the loading
                // panel itself.
                ShowError($"Ошибка загрузки истории: {ex.Message}");
            }
        }

        private void HistoryGridView_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is MovieUi movieUi)
            {
                // Only the movie's Id is passed as the navigation parameter.
                Frame.Navigate(typeof(DetailsPage), movieUi.Id);
            }
        }

        private async void ClearHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Close is the default button, so pressing Enter answers No. XamlRoot ties the dialog
            // to this page's window, which WinUI 3 requires before ShowAsync.
            var dialog = new ContentDialog
            {
                Title = "Очистить историю",
                Content = "Вы уверены, что хотите очистить всю историю просмотров?",
                PrimaryButtonText = "Да",
                CloseButtonText = "Нет",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                try
                {
                    await _historyService.ClearHistoryAsync();
                    // After a successful clear, the reload shows the empty state if the service
                    // returns no movies.
                    await LoadHistoryAsync();
                }
                catch (Exception ex)
                {
                    ShowError($"Ошибка очистки истории: {ex.Message}");
                }
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadHistoryAsync();
        }

        private void ShowLoading(bool show)
        {
            LoadingGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // When the loader is hidden, the grid keeps its current visibility, so the choice
            // between grid and empty state in LoadHistoryAsync is not overridden.
            HistoryGridView.Visibility = show ? Visibility.Collapsed : HistoryGridView.Visibility;
        }

        private void ShowError(string message)
        {
            LoadingGrid.Visibility = Visibility.Collapsed;
            HistoryGridView.Visibility = Visibility.Collapsed;
            ErrorGrid.Visibility = Visibility.Visible;
            ErrorText.Text = message;
            EmptyState.Visibility = Visibility.Collapsed;
            ClearHistoryButton.Visibility = Visibility.Collapsed;
        }
    }
}
