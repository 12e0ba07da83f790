/*
 * Hosts the app's main window: a navigation menu beside a frame that shows the pages. The
 * constructor sets the version text, window icon and title bar colours, then opens the home page.
 * Menu choices go through NavView_SelectionChanged, which clears the frame's back stack and
 * navigates. Each later frame navigation comes back through MainFrame_Navigated, which moves the
 * menu highlight and shows or hides the menu. The two flags let these handlers tell their own
 * changes apart from the user's, so a selection does not trigger a second navigation.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using WinRT;
using Microsoft.Extensions.DependencyInjection;
using GeekMovies.Services;
using Windows.System;
using GeekMovies.Views.Pages;
using GeekMovies.Views.Dialogs;
using GeekMovies.Models;

namespace GeekMovies.Views
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Set just before a menu-driven navigation and cleared by the next Navigated event, so the
        /// selection the user just made is not overwritten.
        /// </summary>
        private bool _isNavigatingFromMenu;
        /// <summary>
        /// Set while MainFrame_Navigated moves the menu selection, so NavView_SelectionChanged
        /// does not open the page just reached once more.
        /// </summary>
        private bool _isSyncingMenu;

        public MainWindow()
        {
            InitializeComponent();

            // Устанавливаем версию приложения
            VersionText.Text = $"Версия: {VersionInfo.CurrentVersion}";

            // Устанавливаем иконку окна
            try
            {
                // AppWindow is reached through the native window handle and its WindowId.
                var hwnd = WindowNative.GetWindowHandle(this);
                var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
                var appWindow = AppWindow.GetFromWindowId(windowId);

                // Устанавливаем только .ico
                var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "AppIcon.ico");
                // The icon is set only when the .ico file exists; any exception in this block is
                // swallowed and the window keeps its default icon.
                if (File.Exists(iconPath))
                {
                    appWindow.SetIcon(iconPath);
                }
            }
            catch (Exception)
            {
            }

            // Автоматически переходим на домашнюю страницу при запуске
            MainFrame.Navigate(typeof(HomePage));
            // Selected by hand because the Navigated handler is attached only after this first
            // navigation and so never runs for it.
            NavView.SelectedItem = NavView.MenuItems[0];

            // Подписываемся на изменение навигации
            MainFrame.Navigated += MainFrame_Navigated;

            // Кастомизируем TitleBar
            if (AppWindowTitleBar.IsCustomizationSupported())
            {
                // The title bar colours are only set when the system supports customization;
                // otherwise the system defaults stay.
                var titleBar = this.AppWindow.TitleBar;

                // Фоновый цвет заголовка (тёмный, как в NavigationView)
                Windows.UI.Color darkBg = Windows.UI.Color.FromArgb(255, 30, 27, 33);
                Windows.UI.Color whiteColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);

                // Фоновая цвета
                titleBar.ForegroundColor = whiteColor; // Белый текст
                titleBar.BackgroundColor = darkBg;
                titleBar.ButtonForegroundColor = whiteColor;
                titleBar.ButtonBackgroundColor = darkBg;
                titleBar.ButtonHoverForegroundColor = Microsoft.UI.Colors.Black;
                titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 48, 47, 53);
                titleBar.ButtonPressedForegroundColor = Microsoft.UI.Colors.Gray;
                titleBar.ButtonPressedBackgroundColor = Microsoft.UI.Colors.Gray;

                // Цвета для неактивного состояния
                titleBar.InactiveForegroundColor = whiteColor;
                titleBar.InactiveBackgroundColor = darkBg;
                titleBar.ButtonInactiveForegroundColor = whiteColor;
                titleBar.ButtonInactiveBackgroundColor = darkBg;
            }
        }

        /// <summary>
        /// Keeps the menu highlight in step with pages reached other than through the menu. Indices
        /// follow the MenuItems order in the XAML: 0 is home, 1 is the "Каталог" group, 2 is
        /// favourites and 3 is search; history is footer item 0. CategoryPage has no branch here, so
        /// the current selection stays.
        /// </summary>
        private void MainFrame_Navigated(object sender, NavigationEventArgs e)
        {
            // Если навигация была вызвана из NavView_SelectionChanged, не меняем выделение
            if (_isNavigatingFromMenu)
            {
                // Consuming the flag here means only the one navigation started from the menu is
                // skipped. The early return also skips the visibility step below, which is
                // harmless because the menu is collapsed whenever the player page is shown.
                _isNavigatingFromMenu = false;
                return;
            }

            // Синхронизируем выбранный пункт меню с текущей страницей
            _isSyncingMenu = true;
            if (e.SourcePageType == typeof(HomePage))
            {
                NavView.SelectedItem = NavView.MenuItems[0];
            }
            else if (e.SourcePageType == typeof(FavoritesPage))
            {
                NavView.SelectedItem = NavView.MenuItems[2];
            }
            else if (e.SourcePageType == typeof(SearchPage))
            {
                NavView.SelectedItem = NavView.MenuItems[3];
            }
            else if (e.SourcePageType == typeof(HistoryPage))
            {
                NavView.SelectedItem = NavView.FooterMenuItems[0];
            }
            else if (e.SourcePageType == typeof(DetailsPage) ||
                     e.SourcePageType == typeof(ActorMoviesPage) ||
                     e.SourcePageType == typeof(IframePlayerPage))
            {
                // Для деталей фильма, страницы актёра и плеера снимаем выделение
                // так как их нет в меню навигации
                NavView.SelectedItem = null;
            }
            // Pages that match none of the branches above keep the current selection.
            _isSyncingMenu = false;

            // Скрываем NavigationView и устанавливаем ширину Frame на 0 для IframePlayerPage
            if (e.SourcePageType == typeof(IframePlayerPage))
            {
                NavView.Visibility = Visibility.Collapsed;
                // The player takes the whole window: the menu column shrinks to zero width and is
                // put back to 200 for any other page.
                RootGrid.ColumnDefinitions[0].Width = new GridLength(0);
            }
            else
            {
                NavView.Visibility = Visibility.Visible;
                RootGrid.ColumnDefinitions[0].Width = new GridLength(200);
            }
        }

        private async Task CheckForUpdatesManually()
        {
            // If UpdateService is not registered, GetService gives null and the check does
            // nothing, with no dialog.
            var updateService = App.Services.GetService<UpdateService>();
            if (updateService != null)
            {
                var updateInfo = await updateService.CheckForUpdatesAsync();
                if (updateInfo.IsUpdateAvailable)
                {
                    var dialog = new UpdateDialog(updateService, updateInfo);
                    // A ContentDialog needs a XamlRoot before ShowAsync, so it borrows the
                    // frame's.
                    dialog.XamlRoot = MainFrame.XamlRoot;
                    await dialog.ShowAsync();
                    // The dialog is disposed only after ShowAsync completes, that is, once it has
                    // closed.
                    dialog.Dispose();
                }
                else
                {
                    var noUpdatesDialog = new ContentDialog
                    {
                        Title = "Обновления",
                        Content = "У вас установлена последняя версия приложения",
                        CloseButtonText = "OK",
                        XamlRoot = MainFrame.XamlRoot
                    };
                    await noUpdatesDialog.ShowAsync();
                }
            }
        }

        /// <summary>
        /// async void because it is an event handler; exceptions that escape the awaited calls are
        /// not caught here.
        /// </summary>
        private async void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            // Selections made by MainFrame_Navigated are ignored while _isSyncingMenu is set. A
            // null selection, such as the one set below, fails the pattern and is ignored as well.
            if (args.SelectedItem is NavigationViewItem item && !_isSyncingMenu)
            {
                string tag = item.Tag?.ToString();

                // Android - открываем сайт в браузере вместо навигации
                if (tag == "android")
                {
                    // If launching the browser throws, an error dialog is shown instead. The
                    // handler does not look at the result of LaunchUriAsync.
                    try
                    {
                        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://mobile-app.example"));
                    }
                    catch (Exception)
                    {
                        var errorDialog = new ContentDialog
                        {
                            Title = "Ошибка",
                            Content = "Не удалось открыть сайт",
                            CloseButtonText = "OK",
                            XamlRoot = MainFrame.XamlRoot
                        };
                        await errorDialog.ShowAsync();
                    }
                    // Снимаем выделение, чтобы не остался выбранным Android
                    NavView.SelectedItem = null;
                    // The return skips the flag below, because no frame navigation follows this
                    // item.
                    return;
                }

                // Set before navigating so MainFrame_Navigated, which runs for this navigation,
                // leaves the selection alone.
                _isNavigatingFromMenu = true;

                switch (tag)
                {
                    case "home":
                        NavigateAndClearBackStack(typeof(HomePage));
                        break;
                    case "movies":
                        // Category items all open CategoryPage and differ only in the (number,
                        // title) tuple passed as the navigation parameter.
                        NavigateAndClearBackStack(typeof(CategoryPage), (1, "Фильмы"));
                        break;
                    case "series":
                        NavigateAndClearBackStack(typeof(CategoryPage), (2, "Сериалы"));
                        break;
                    case "cartoons":
                        NavigateAndClearBackStack(typeof(CategoryPage), (3, "Мультфильмы"));
                        break;
                    case "cartoonseries":
                        NavigateAndClearBackStack(typeof(CategoryPage), (27, "Мультсериалы"));
                        break;
                    case "favorites":
                        NavigateAndClearBackStack(typeof(FavoritesPage));
                        break;
                    case "search":
                        NavigateAndClearBackStack(typeof(SearchPage));
                        break;
                    case "updates":
                        // No navigation follows, so the flag is taken back at once.
                        _isNavigatingFromMenu = false;
                        // The update check is awaited inside the handler, so its dialogs open over
                        // the current page without changing it.
                        await CheckForUpdatesManually();
                        break;
                    case "history":
                        NavigateAndClearBackStack(typeof(HistoryPage));
                        break;
                }
            }
        }

        /// <summary>
        /// Used for every menu navigation: each page picked from the menu becomes a new root, so
        /// Back cannot return to pages opened before it.
        /// </summary>
        private void NavigateAndClearBackStack(Type pageType, object parameter = null)
        {
            // Очищаем стек навигации, удаляя все страницы
            while (MainFrame.BackStack.Count > 0)
            {
                // Items are removed from the end until Count reaches zero, so the loop ends even
                // when the stack is already empty.
                MainFrame.BackStack.RemoveAt(MainFrame.BackStack.Count - 1);
            }

            // A null parameter uses the overload without a parameter, so pages such as HomePage
            // are opened with no argument.
            if (parameter != null)
            {
                MainFrame.Navigate(pageType, parameter);
            }
            else
            {
                MainFrame.Navigate(pageType);
            }
        }
    }
}
