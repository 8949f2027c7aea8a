/*
 * Keeps the main window's log list scrolled, debounces reconnect work after network changes,
 * system resume and manual server selection, refreshes the core's memory and traffic figures, and
 * turns PNG bytes or a QR payload into a XAML image. Each scheduler cancels the token source
 * stored in its field before storing a new one, so a burst of calls leaves only the latest one to
 * act after its delay. Delays run on the thread pool, and the real work is handed back to the UI
 * thread through EnqueueOnUiAsync or DispatcherQueue, where window state such as _isConnected,
 * _isBusy and the selected profile is read. Failures in these paths are logged or swallowed, not
 * rethrown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using windows_clementine.Models;
using windows_clementine.Services;
using UiColors = Microsoft.UI.Colors;
using UiRect = Windows.Foundation.Rect;

using WinRT.Interop;
using Windows.Graphics;
using Windows.Storage.Streams;

using UiBrush = Microsoft.UI.Xaml.Media.Brush;
using UiSolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using Windows.UI;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Input;
using Windows.UI.Input;
using Microsoft.UI.Xaml.Input;
using QRCoder;

namespace windows_clementine
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Scrolls the log view either to its bottom or back to the offset kept in
        /// _logScrollOffset, clamped to what the list can scroll now.
        /// </summary>
        private void ScrollLogToEnd(bool forceToBottom = false)
        {
            if (LogListView.Items.Count == 0)
            {
                return;
            }

            var listView = LogListView;
            // Captures the flag and saved offset at call time, so the deferred callback uses these
            // values even if _logScrollOffset changes before it runs.
            var scrollState = (forceToBottom, _logScrollOffset);

            // Low priority lets layout for newly added items run first, so ScrollableHeight
            // already counts them.
            _ = DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                listView.UpdateLayout();

                var scrollViewer = FindDescendant<ScrollViewer>(listView);

                if (scrollViewer is not null)
                {
                    // With a saved offset of 900 and a ScrollableHeight of 600 the target is 600;
                    // a null saved offset gives 0, the top.
                    var targetOffset = scrollState.forceToBottom
                        ? scrollViewer.ScrollableHeight
                        : Math.Min(scrollState._logScrollOffset ?? 0, scrollViewer.ScrollableHeight);

                    // Do not animate: a new log line must not scroll with a curve.
                    _ = scrollViewer.ChangeView(null, targetOffset, null, disableAnimation: true);
                    return;
                }

                // Fallback when no ScrollViewer is found: only a scroll-to-bottom request can be
                // honoured, by bringing the last item into view.
                if (scrollState.forceToBottom && listView.Items.Count > 0)
                {
                    listView.ScrollIntoView(listView.Items[listView.Items.Count - 1], ScrollIntoViewAlignment.Leading);
                }
            });
        }

        /// <summary>
        /// Debounces route refreshes: each call cancels the pending one, so a burst of network
        /// changes leads to a single refresh with the last reason, NetworkReconnectDebounce after
        /// the final change.
        /// </summary>
        private void QueueRouteRefreshAfterNetworkChange(string reason)
        {
            _networkChangeReconnectCts?.Cancel();

            var reconnectCancellationSource = new CancellationTokenSource();
            var cancellationToken = reconnectCancellationSource.Token;
            // _isNetworkReconnectPending stays true until the finally block of the current run
            // clears it on the UI thread.
            _networkChangeReconnectCts = reconnectCancellationSource;
            _isNetworkReconnectPending = true;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(NetworkReconnectDebounce, cancellationToken);

                    // Covers a cancel that lands just as the delay completes without throwing.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    await EnqueueOnUiAsync(() => TryRefreshRoutesAfterNetworkChangeAsync(reason));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    AppendLog($"Network-change reconnect scheduler error: {ex.Message}");
                }
                finally
                {
                    // Cleanup runs on the UI thread, where the field is written. Only the run
                    // whose source is still current clears the field and pending flag; a
                    // superseded run just disposes its own source and leaves the newer run's state
                    // alone.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        if (ReferenceEquals(_networkChangeReconnectCts, reconnectCancellationSource))
                        {
                            reconnectCancellationSource.Dispose();
                            _networkChangeReconnectCts = null;
                            _isNetworkReconnectPending = false;
                        }
                        else
                        {
                            reconnectCancellationSource.Dispose();
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Waits ResumeReconnectInitialDelay, then runs RestoreConnectionAfterResumeAsync on the UI
        /// thread, passing the same token on so a later call can cancel both the wait and the
        /// restore.
        /// </summary>
        private void ScheduleResumeReconnect()
        {
            _resumeReconnectCts?.Cancel();
            _resumeReconnectCts = new CancellationTokenSource();
            _resumeReconnectPending = true;

            var cancellationToken = _resumeReconnectCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(ResumeReconnectInitialDelay, cancellationToken);

                    await EnqueueOnUiAsync(() => RestoreConnectionAfterResumeAsync(cancellationToken));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    AppendLog($"Resume reconnect scheduler error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Fetches the core's working set and traffic stats in parallel; only the stats query gets
        /// the token that fires after DelayActionTimeoutMs. Results are applied on the UI thread,
        /// and any exception is swallowed.
        /// </summary>
        private async Task QueryCoreAdvancedInfoSnapshotAsync()
        {
            if (!_isConnected || !_xrayService.IsRunning)
            {
                return;
            }

            using var cancellation = new CancellationTokenSource(DelayActionTimeoutMs);

            try
            {
                var workingSetTask = _xrayService.GetXrayWorkingSetBytesAsync();
                var statsTask = Task.Run(() => _xrayService.QueryTrafficStatsAsync(cancellation.Token));

                await Task.WhenAll(workingSetTask, statsTask);

                var workingSet = await workingSetTask;
                var stats = await statsTask;

                _ = DispatcherQueue.TryEnqueue(() =>
                {
                    // Discards the results if the timeout fired or the connection dropped while
                    // the queries ran.
                    if (cancellation.IsCancellationRequested || !_isConnected)
                    {
                        return;
                    }

                    _coreWorkingSetBytes = workingSet;

                    // A null stats result keeps the previous _coreTrafficStats, while the working
                    // set is replaced on every applied result.
                    if (stats is not null)
                    {
                        _coreTrafficStats = stats;
                    }

                    UpdateAdvancedConnectionInfo();
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Debounces a manual server switch. After ServerSwitchDebounce it proceeds only if the
        /// window is still in manual mode, connected and not busy, the selected profile is still
        /// the node in targetProfile, and the running tunnel pool differs from that profile's
        /// candidates.
        /// </summary>
        private void ScheduleServerSwitchReconnect(VlessProfile targetProfile)
        {
            _serverSwitchCts?.Cancel();
            _serverSwitchCts?.Dispose();
            _serverSwitchCts = new CancellationTokenSource();

            // The local copy ties this run to its own source, so the checks below see its
            // cancellation even after the field is replaced.
            var cancellationSource = _serverSwitchCts;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(ServerSwitchDebounce, cancellationSource.Token);

                    await EnqueueOnUiAsync(async () =>
                    {
                        if (cancellationSource.IsCancellationRequested ||
                            _settings.ConnectionMode != ConnectionMode.Manual ||
                            !_isConnected ||
                            _isBusy)
                        {
                            return;
                        }

                        var selectedProfile = GetSelectedProfile();
                        // If another node was picked during the debounce, this run stops and
                        // leaves the switch to the newer call.
                        if (selectedProfile is null ||
                            !NodeLinkIdentity.SameNode(selectedProfile.OriginalLink, targetProfile.OriginalLink))
                        {
                            return;
                        }

                        var candidates = BuildManualModeCandidates(selectedProfile);
                        // Skips the switch when the running pool already matches, so no needless
                        // restart happens.
                        if (IsRunningTunnelPoolSameAs(candidates))
                        {
                            return;
                        }

                        await RunBusyActionAsync(
                            _localization["StatusSwitchingServer"],
                            () => SwitchServerAsync(selectedProfile));
                    });
                }
                catch (OperationCanceledException)
                {
                }
            });
        }

        /// <summary>
        /// Loads encoded image bytes into a BitmapImage through an in-memory stream; any failure
        /// yields null.
        /// </summary>
        private static async Task<ImageSource> CreateImageSourceFromPngBytesAsync(byte[] pngBytes)
        {
            try
            {
                var bitmap = new BitmapImage();
                using var stream = new InMemoryRandomAccessStream();

                using (var outputStream = stream.GetOutputStreamAt(0))
                {
                    using (var writer = new DataWriter(outputStream))
                    {
                        writer.WriteBytes(pngBytes);
                        await writer.StoreAsync();
                        // Detaching before the writer is disposed keeps that disposal from closing
                        // the underlying stream, which is read back below.
                        writer.DetachStream();
                        await outputStream.FlushAsync();
                    }
                }

                // Rewinds so the bitmap decodes from the first byte.
                stream.Seek(0);
                await bitmap.SetSourceAsync(stream);
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Encodes the payload as a QR code with error-correction level Q and renders it to PNG at
        /// 20 pixels per module. It then loads it through the same stream steps as
        /// CreateImageSourceFromPngBytesAsync. Blank or whitespace payloads and any failure return
        /// null.
        /// </summary>
        private static async Task<ImageSource?> CreateQrCodeImageAsync(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return null;
            }

            try
            {
                using var generator = new QRCodeGenerator();
                using var qrCodeData = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);

                var pngBytes = new PngByteQRCode(qrCodeData).GetGraphic(20);
                var bitmap = new BitmapImage();
                using var stream = new InMemoryRandomAccessStream();

                using (var outputStream = stream.GetOutputStreamAt(0))
                {
                    using (var writer = new DataWriter(outputStream))
                    {
                        writer.WriteBytes(pngBytes);
                        await writer.StoreAsync();
                        writer.DetachStream();
                        await outputStream.FlushAsync();
                    }
                }

                stream.Seek(0);
                await bitmap.SetSourceAsync(stream);
                return bitmap;
            }
            catch
            {
                return null;
            }
        }
    }
}
