/*
 * Shows a web player for a string id received on navigation, with the main window switched to full
 * screen while the page is open. The player loads in WebView2. An exit button fades out after 3
 * seconds, and a 200 ms poll of the global cursor position and key state brings it back on any
 * activity. That poll uses user32 calls rather than page pointer events. Cleanup runs once, from
 * the exit button or from Unloaded. It restores the earlier presenter, stops both timers and
 * closes the web view.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;
using GeekMovies.Services;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using WinRT.Interop;

namespace GeekMovies.Views.Pages;

/// <summary>
/// Страница для показа плеера с iframe
/// </summary>
public sealed partial class IframePlayerPage : Page
{
    private AppWindow? _appWindow;
    /// <summary>
    /// Saved just before the switch to full screen, and used by CleanupPlayer only when _appWindow
    /// was set.
    /// </summary>
    private AppWindowPresenterKind _previousPresenterKind;
    private DispatcherTimer? _hideTimer;
    private DispatcherTimer? _activityTimer;
    /// <summary>
    /// Both GoBack and Unloaded call CleanupPlayer, so this flag keeps its body to a single run.
    /// </summary>
    private bool _isExiting = false;
    /// <summary>
    /// Holds screen coordinates from GetCursorPos, not page coordinates.
    /// </summary>
    private Point _lastMousePosition;
    private bool _lastKeyState;

    /// <summary>
    /// Sequential layout matches the Win32 POINT of two 32-bit ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// When the high bit (0x8000) of the result is set, the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    private string _kinopoiskId = "";

    public IframePlayerPage()
    {
        InitializeComponent();
        
        Loaded += IframePlayerPage_Loaded;
        Unloaded += IframePlayerPage_Unloaded;
        
        // Таймер для скрытия кнопки (3 секунды)
        _hideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _hideTimer.Tick += HideTimer_Tick;

        // Таймер для отслеживания активности мыши и клавиатуры (200 мс)
        _activityTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _activityTimer.Tick += ActivityTimer_Tick;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter leaves the id empty, and then no player page is loaded.
        if (e.Parameter is string id)
        {
            _kinopoiskId = id;
        }
    }

    private async void IframePlayerPage_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Переходим в полноэкранный режим
            var appWindow = GetAppWindow();
            if (appWindow != null)
            {
                _appWindow = appWindow;
                _previousPresenterKind = appWindow.Presenter.Kind;
                appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            }

            // Инициализируем WebView2
            await PlayerWebView.EnsureCoreWebView2Async();

            // Загружаем плеер
            if (!string.IsNullOrEmpty(_kinopoiskId))
            {
                var playerUrl = $"https://player.example/test.php?kinopoisk_id={_kinopoiskId}";
                // CoreWebView2 exists only after the EnsureCoreWebView2Async await above.
                PlayerWebView.CoreWebView2.Navigate(playerUrl);
            }

            // Запускаем таймер отслеживания активности
            GetCursorPos(out POINT point);
            // Seeding the position keeps the first tick from counting the starting position as
            // movement.
            _lastMousePosition = new Point(point.X, point.Y);
            _activityTimer?.Start();
            ShowExitButton();
        }
        catch (Exception)
        {
            // Игнорируем ошибки, так как может быть закрыта страница быстро
            // If the page is still open, activity keeps bringing the exit button back, so full
            // screen can still be left.
            if (!_isExiting) _activityTimer?.Start();
        }
    }

    private void IframePlayerPage_Unloaded(object sender, RoutedEventArgs e)
    {
        CleanupPlayer();
    }

    private void ActivityTimer_Tick(object? sender, object? e)
    {
        bool hasActivity = false;

        // Проверяем мышь
        if (GetCursorPos(out POINT point))
        {
            // The threshold is more than 2 pixels on either axis. The stored position changes only
            // when movement counts, so slow drift adds up. For example, three ticks of 1 pixel
            // each reach a difference of 3 and count as activity.
            if (Math.Abs(point.X - _lastMousePosition.X) > 2 || Math.Abs(point.Y - _lastMousePosition.Y) > 2)
            {
                hasActivity = true;
                _lastMousePosition = new Point(point.X, point.Y);
            }
        }

        // Проверяем клавиатуру (любую из 255 клавиш)
        if (!hasActivity)
        {
            // Any virtual-key code from 1 to 255 counts, mouse buttons included. A held key counts
            // again on every tick.
            for (int i = 1; i <= 255; i++)
            {
                if ((GetAsyncKeyState(i) & 0x8000) != 0)
                {
                    hasActivity = true;
                    break;
                }
            }
        }

        if (hasActivity)
        {
            // Each activity restarts the full 3 second hide countdown through ShowExitButton.
            DispatcherQueue.TryEnqueue(() => ShowExitButton());
        }
    }

    private void CleanupPlayer()
    {
        if (_isExiting) return;
        // The flag is set before any teardown, so a later Unloaded after GoBack returns at once.
        _isExiting = true;

        // Выходим из полноэкранного режима
        if (_appWindow != null)
        {
            _appWindow.SetPresenter(_previousPresenterKind);
        }

        _activityTimer?.Stop();
        _hideTimer?.Stop();

        // Останавливаем и освобождаем WebView2
        if (PlayerWebView.CoreWebView2 != null)
        {
            PlayerWebView.CoreWebView2.Stop();
            // Loads a blank page in place of the player before the web view is closed.
            PlayerWebView.CoreWebView2.Navigate("about:blank");
        }
        PlayerWebView.Source = null;
        PlayerWebView.Close();
    }

    private void ExitButtonPanel_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // While the pointer stays over the panel it stays visible. Leaving the panel starts the
        // countdown again.
        _hideTimer?.Stop();
        ExitButtonPanel.Opacity = 1;
    }

    private void ExitButtonPanel_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        StartHideTimer();
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        GoBack();
    }

    private void HideTimer_Tick(object? sender, object? e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Only opacity changes, so the panel stays in layout and can still get pointer input.
            // Entering it while hidden shows it again.
            ExitButtonPanel.Opacity = 0;
        });
        // Stopping the timer here makes each countdown fire once.
        _hideTimer?.Stop();
    }

    private void ShowExitButton()
    {
        ExitButtonPanel.Opacity = 1;
        StartHideTimer();
    }

    private void StartHideTimer()
    {
        // Stop before Start restarts the full interval instead of keeping the time already run.
        _hideTimer?.Stop();
        _hideTimer?.Start();
    }

    private void GoBack()
    {
        CleanupPlayer();

        // Cleanup has already run even when there is no page to go back to.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
    }

    private AppWindow? GetAppWindow()
    {
        // With no main window, Loaded skips full screen and cleanup skips the presenter restore.
        if (App.MainWindow == null)
            return null;

        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(
            WindowNative.GetWindowHandle(App.MainWindow));
        return AppWindow.GetFromWindowId(windowId);
    }
}
