/*
 * Runs an app update from a dialog and shows UpdateService's download progress and errors. The
 * constructor subscribes to three service events and Dispose removes them. _isDisposed is checked
 * both when an event arrives and when its queued UI work runs, since Dispose can fall between the
 * two. A download starts from Loaded when the update is required, or from the primary button, and
 * _isDownloading blocks a second start until a failure path clears it. UI changes go through the
 * dialog's DispatcherQueue so the handlers can be raised from any thread.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GeekMovies.Models;
using GeekMovies.Services;

namespace GeekMovies.Views.Dialogs
{
    public sealed partial class UpdateDialog : ContentDialog, IDisposable
    {
        private readonly UpdateService _updateService;
        private UpdateInfo _updateInfo;
        private bool _isDownloading = false;
        private bool _isDisposed = false;
        private System.Threading.CancellationTokenSource? _cts;

        public UpdateDialog(UpdateService updateService, UpdateInfo updateInfo)
        {
            this.InitializeComponent();
            _updateService = updateService;
            _updateInfo = updateInfo;

            // These subscriptions let the service reach this dialog until Dispose detaches them.
            _updateService.ProgressChanged += OnProgressChanged;
            _updateService.ErrorOccurred += OnErrorOccurred;
            _updateService.DownloadCompleted += OnDownloadCompleted;

            UpdateUI();

            this.Loaded += UpdateDialog_Loaded;
            this.Closing += UpdateDialog_Closing;
            this.PrimaryButtonClick += ContentDialog_PrimaryButtonClick;
        }

        private void UpdateUI()
        {
            VersionInfo.Text =
                $"Текущая версия: v{_updateInfo.CurrentVersion}\n" +
                $"Новая версия: v{_updateInfo.LatestVersion}\n\n" +
                $"В процессе установки приложение автоматически перезапустится";

            // Only a required update shows the notice and forces the primary button on; otherwise
            // the button keeps the state it already had.
            if (_updateInfo.IsUpdateRequired)
            {
                UpdateRequiredText.Visibility = Visibility.Visible;
                IsPrimaryButtonEnabled = true;
            }

            // Before the control template is applied these lookups return null, and the style step
            // is skipped.
            var primaryButton = this.GetTemplateChild("PrimaryButton") as Button;
            var closeButton = this.GetTemplateChild("CloseButton") as Button;

            if (primaryButton != null)
            {
                primaryButton.Style = Resources["DialogButtonStyle"] as Style;
            }

            if (closeButton != null)
            {
                closeButton.Style = Resources["DialogButtonStyle"] as Style;
            }

            ProgressGrid.Visibility = Visibility.Collapsed;
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private async void UpdateDialog_Loaded(object sender, RoutedEventArgs e)
        {
            if (_updateInfo.IsUpdateRequired)
            {
                await StartUpdateAsync();
            }
        }

        private async void ContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (_isDownloading)
            {
                args.Cancel = true;
                return;
            }

            // Cancelling the click keeps the dialog open in both branches; without it, pressing
            // the primary button would close the dialog as the download starts.
            args.Cancel = true;
            await StartUpdateAsync();
        }

        private async Task StartUpdateAsync()
        {
            // Guards against Loaded and a button click both starting a download.
            if (_isDownloading)
                return;

            _isDownloading = true;
            _cts = new System.Threading.CancellationTokenSource();

            ErrorText.Visibility = Visibility.Collapsed;

            this.DispatcherQueue.TryEnqueue(() =>
            {
                IsPrimaryButtonEnabled = false;
                CloseButtonText = "Закрыть";
                ProgressGrid.Visibility = Visibility.Visible;
                DownloadProgressBar.Value = 0;
                ProgressText.Text = "0%";
                SpeedText.Text = "";
            });

            try
            {
                var success = await _updateService.DownloadAndInstallUpdateAsync();
                // A false result without an exception re-enables the primary button for a retry,
                // unless the dialog was already disposed.
                if (!success && !_isDisposed)
                {
                    this.DispatcherQueue.TryEnqueue(() =>
                    {
                        IsPrimaryButtonEnabled = true;
                        // _isDownloading is cleared only when this queued lambda runs, so a retry
                        // is possible once the UI has been restored.
                        _isDownloading = false;
                        CloseButtonText = "Позже";
                    });
                }
            }
            catch (Exception ex)
            {
                this.DispatcherQueue.TryEnqueue(() =>
                {
                    ErrorText.Text = $"Ошибка: {ex.Message}";
                    ErrorText.Visibility = Visibility.Visible;
                    IsPrimaryButtonEnabled = true;
                    _isDownloading = false;
                    ProgressGrid.Visibility = Visibility.Collapsed;
                    CloseButtonText = "Позже";
                });
            }
        }

        private void OnProgressChanged(object? sender, DownloadProgress e)
        {
            if (_isDisposed) return;

            this.DispatcherQueue.TryEnqueue(() =>
            {
                // Rechecked because Dispose may run between queuing and execution.
                if (_isDisposed) return;

                DownloadProgressBar.Value = e.ProgressPercentage;
                // Converts bytes to megabytes, so 5,242,880 bytes gives 5.0. A non-positive total
                // means the size is unknown, and the text falls back to the percentage, or to a
                // preparing message at 0%.
                var receivedMb = e.BytesReceived / 1024.0 / 1024.0;
                var totalMb = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive / 1024.0 / 1024.0 : 0;

                if (totalMb > 0)
                {
                    ProgressText.Text = $"{e.ProgressPercentage}% ({receivedMb:F1} / {totalMb:F1} МБ)";
                }
                else if (e.ProgressPercentage > 0)
                {
                    ProgressText.Text = $"{e.ProgressPercentage}%";
                }
                else
                {
                    ProgressText.Text = "Подготовка к загрузке...";
                }

                // With no measured speed, a placeholder appears only strictly between 0 and 100
                // percent; at 0 or 100 the previous speed text stays.
                if (e.SpeedMbps > 0)
                {
                    SpeedText.Text = $"{e.SpeedMbps:F1} Мбит/с";
                }
                else if (e.ProgressPercentage > 0 && e.ProgressPercentage < 100)
                {
                    SpeedText.Text = "Подключение...";
                }
            });
        }

        private void OnErrorOccurred(object? sender, string error)
        {
            if (_isDisposed) return;

            this.DispatcherQueue.TryEnqueue(() =>
            {
                if (_isDisposed) return;

                ErrorText.Text = error;
                ErrorText.Visibility = Visibility.Visible;
                IsPrimaryButtonEnabled = true;
                _isDownloading = false;
                ProgressGrid.Visibility = Visibility.Collapsed;
            });
        }

        private void OnDownloadCompleted(object? sender, bool success)
        {
            if (_isDisposed) return;

            this.DispatcherQueue.TryEnqueue(() =>
            {
                if (_isDisposed) return;

                // Success hides the dialog; failure restores the same retry state as the catch
                // block in StartUpdateAsync.
                if (success)
                {
                    this.Hide();
                }
                else
                {
                    ErrorText.Text = "Не удалось завершить обновление. Попробуйте позже.";
                    ErrorText.Visibility = Visibility.Visible;
                    IsPrimaryButtonEnabled = true;
                    _isDownloading = false;
                    ProgressGrid.Visibility = Visibility.Collapsed;
                    CloseButtonText = "Позже";
                }
            });
        }

        private void UpdateDialog_Closing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            // _cts is null until the first StartUpdateAsync call, hence the null-conditional call.
            _cts?.Cancel();
        }

        /// <summary>
        /// Compares only the first dot-separated component: "2.9" to "3.0" is true, "2.9" to "2.10"
        /// is false, and a non-numeric major part gives false.
        /// </summary>
        private bool IsLargeUpdate(string current, string latest)
        {
            var currentParts = current.Split('.');
            var latestParts = latest.Split('.');

            if (currentParts.Length == 0 || latestParts.Length == 0)
                return false;

            if (int.TryParse(currentParts[0], out int curMajor) && int.TryParse(latestParts[0], out int latMajor))
            {
                return latMajor > curMajor;
            }

            return false;
        }

        public void Dispose()
        {
            // Set first so that handlers and lambdas already queued stop touching the UI.
            _isDisposed = true;
            _cts?.Dispose();
            if (_updateService != null)
            {
                _updateService.ProgressChanged -= OnProgressChanged;
                _updateService.ErrorOccurred -= OnErrorOccurred;
                _updateService.DownloadCompleted -= OnDownloadCompleted;
            }

            this.Loaded -= UpdateDialog_Loaded;
            this.Closing -= UpdateDialog_Closing;
        }
    }
}
