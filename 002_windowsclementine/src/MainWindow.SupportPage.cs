/*
 * Runs the support chat in two forms: an in-window page whose controls are declared elsewhere, and
 * a ContentDialog built in code whose controls travel in a SupportDialogContext. Both follow the
 * same cycle: mark busy, get an access token, call the auth API service to fetch or post messages,
 * rebuild the message list, then clear busy in a finally block. A shared send cooldown and the
 * busy flag gate sending, and the composer-state method recomputes the counter, tooltips and
 * button enablement after each change. The page can attach one image file held in memory, while
 * the dialog posts text only and can change the notification mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using windows_clementine.Models;
using windows_clementine.Services;
using WinUiVisibility = Microsoft.UI.Xaml.Visibility;

namespace windows_clementine;

public sealed partial class MainWindow
{
    /// <summary>
    /// Fetches the conversation and redraws the page; markAsRead is passed through to the server
    /// request, and showUserErrors adds a modal error box on top of the inline InfoBar.
    /// </summary>
    private async Task LoadSupportPageAsync(bool showUserErrors, bool markAsRead = true)
    {
        if (!HasAuthenticatedSession())
        {
            return;
        }

        // Busy is raised before the token call so the composer and buttons stay disabled while the
        // session is refreshed; the early return below has to lower it by hand because it sits
        // outside the try/finally.
        SetSupportPageBusy(true);

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            SetSupportPageBusy(false);
            return;
        }

        // The outer finally also covers the awaited error message boxes, so the page stays busy
        // until the user dismisses them.
        try
        {
            try
            {
                var response = await _authApiService.GetSupportMessagesAsync(accessToken, markAsRead);
                ApplySupportPageResponse(response);
                // An empty message closes and collapses the InfoBar, so a successful reload clears
                // any earlier error.
                ShowSupportPageStatus(string.Empty, InfoBarSeverity.Informational, false);
            }
            catch (AuthApiException exception)
            {
                AppendLog("Support page load warning: " + exception.Message);
                // Server-side failures get a translated message, while any other exception falls
                // through to the generic load-failed text below.
                var errorMessage = _localization.TranslateServerError(exception);
                ShowSupportPageStatus(errorMessage, InfoBarSeverity.Error, isOpen: true);
                if (showUserErrors)
                {
                    await ShowMessageAsync(_localization["ErrorTitle"], errorMessage);
                }
            }
            catch (Exception exception)
            {
                AppendLog("Support page load error: " + exception.Message);
                ShowSupportPageStatus(_localization["SupportDialogLoadFailed"], InfoBarSeverity.Error, isOpen: true);
                if (showUserErrors)
                {
                    await ShowMessageAsync(_localization["ErrorTitle"], _localization["SupportDialogLoadFailed"]);
                }
            }
        }
        finally
        {
            SetSupportPageBusy(false);
        }
    }

    /// <summary>
    /// Enter alone sends; Ctrl+Enter or Shift+Enter inserts a line break at the caret instead.
    /// </summary>
    private void OnSupportComposerKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
        {
            return;
        }

        if (IsModifierKeyDown(Windows.System.VirtualKey.Control) || IsModifierKeyDown(Windows.System.VirtualKey.Shift))
        {
            // The newline is inserted by hand and the caret is moved past it, so Ctrl/Shift+Enter
            // add a line break whatever the box's AcceptsReturn setting; marking the event handled
            // keeps the TextBox from also processing the key.
            var textBox = (TextBox)sender;
            var selectionStart = textBox.SelectionStart;
            textBox.Text = textBox.Text.Insert(selectionStart, Environment.NewLine);
            textBox.SelectionStart = selectionStart + Environment.NewLine.Length;
            e.Handled = true;
            return;
        }

        // Handled is set before sending so the Enter key does not also reach the TextBox.
        e.Handled = true;
        OnSupportSendButtonClicked(sender, new RoutedEventArgs());
    }

    private static bool IsModifierKeyDown(Windows.System.VirtualKey key)
    {
        // Reads the key state for the UI thread at the moment of the key event; the Down flag is
        // tested because the state may also carry the Locked flag.
        return Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
    }

    /// <summary>
    /// Does nothing while a request is running, without a session, or during the cooldown; a
    /// message may be an attachment alone, since either non-blank text or an attachment is enough.
    /// </summary>
    private async void OnSupportSendButtonClicked(object sender, RoutedEventArgs e)
    {
        if (_isSupportPageBusy || !HasAuthenticatedSession() || IsSupportSendCooldownActive())
        {
            return;
        }

        // Text is trimmed before posting, so "  hi  " is sent as "hi".
        var messageBody = SupportComposerTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(messageBody) && _selectedSupportAttachment is null)
        {
            return;
        }

        SetSupportPageBusy(true);
        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            SetSupportPageBusy(false);
            return;
        }

        try
        {
            // The attachment fields are all null when nothing is attached, so the same call sends
            // text-only messages.
            await _authApiService.PostSupportMessageAsync(
                accessToken,
                messageBody,
                _selectedSupportAttachment?.FileName,
                _selectedSupportAttachment?.MimeType,
                _selectedSupportAttachment?.Bytes);

            // The cooldown starts only after the server accepts the post; a failed send leaves the
            // user free to retry at once.
            StartSupportSendCooldown();
            SupportComposerTextBox.Text = string.Empty;
            SetSelectedSupportAttachment(null);
            // The reload runs its own busy cycle and ends by lowering busy; the success notice is
            // shown after it because the reload's success path closes the InfoBar.
            await LoadSupportPageAsync(showUserErrors: false, markAsRead: true);
            ShowSupportPageStatus(_localization["SupportDialogSentMessage"], InfoBarSeverity.Success, isOpen: true);
        }
        catch (AuthApiException exception)
        {
            AppendLog("Support send warning: " + exception.Message);
            ShowSupportPageStatus(_localization.TranslateServerError(exception), InfoBarSeverity.Error, isOpen: true);
        }
        catch (Exception exception)
        {
            AppendLog("Support send error: " + exception.Message);
            ShowSupportPageStatus(_localization["SupportDialogSendFailed"], InfoBarSeverity.Error, isOpen: true);
        }
        finally
        {
            SetSupportPageBusy(false);
        }
    }

    private void OnSupportComposerTextChanging(TextBox sender, TextBoxTextChangingEventArgs args)
    {
        UpdateSupportComposerState();
    }

    /// <summary>
    /// Picking is blocked while busy so an attachment cannot change during a send.
    /// </summary>
    private async void OnSupportAttachButtonClicked(object sender, RoutedEventArgs e)
    {
        if (_isSupportPageBusy || !HasAuthenticatedSession())
        {
            return;
        }

        await PickSupportAttachmentAsync();
    }

    private void OnSupportRemoveAttachmentClicked(object sender, RoutedEventArgs e)
    {
        if (_isSupportPageBusy)
        {
            return;
        }

        SetSelectedSupportAttachment(null);
    }

    /// <summary>
    /// Two stages with separate catches: showing the picker, then reading the chosen file; a
    /// cancelled picker returns quietly, while failures in either stage show the same
    /// attachment-read error.
    /// </summary>
    private async Task PickSupportAttachmentAsync()
    {
        string filePath;
        try
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Выберите фотографию",
                Filter = "Изображения|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.heic;*.heif|Все файлы|*.*",
                Multiselect = false,
                CheckFileExists = true,
                CheckPathExists = true
            };

            // Passing the window handle as owner makes the picker modal to this window.
            var owner = new SupportAttachmentDialogOwner(_windowHandle);
            var dialogResult = dialog.ShowDialog(owner);
            if (dialogResult != System.Windows.Forms.DialogResult.OK
                || string.IsNullOrWhiteSpace(dialog.FileName))
            {
                return;
            }

            filePath = dialog.FileName;
        }
        catch (Exception exception)
        {
            AppendLog("Support attachment picker error: " + FormatSupportAttachmentReadException(exception));
            await ShowMessageAsync(_localization["ErrorTitle"], _localization["SupportDialogAttachmentReadFailed"]);
            return;
        }

        try
        {
            var fileInfo = new FileInfo(filePath);
            // A file that vanished after picking is turned into an exception so it reaches the
            // shared read-error path below.
            if (!fileInfo.Exists)
            {
                throw new FileNotFoundException("Selected attachment file does not exist.", filePath);
            }

            // The size is checked before reading so oversize files are never loaded; a file
            // exactly at the limit is accepted.
            if (fileInfo.Length > SupportAttachmentMaxBytes)
            {
                await ShowMessageAsync(_localization["ErrorTitle"], _localization["SupportDialogAttachmentTooLarge"]);
                return;
            }

            var fileBytes = await File.ReadAllBytesAsync(fileInfo.FullName);
            // The stored size comes from the bytes actually read, and the MIME type is guessed
            // from the extension alone, not the file contents.
            SetSelectedSupportAttachment(new PendingSupportAttachment(
                SanitizeSupportAttachmentFileName(fileInfo.Name),
                GuessSupportAttachmentMimeType(Path.GetExtension(fileInfo.FullName)),
                fileBytes.LongLength,
                fileBytes));
        }
        catch (Exception exception)
        {
            AppendLog("Support attachment read error: " + FormatSupportAttachmentReadException(exception));
            await ShowMessageAsync(_localization["ErrorTitle"], _localization["SupportDialogAttachmentReadFailed"]);
        }
    }

    /// <summary>
    /// Builds a log line of full type name, HResult as eight upper-case hex digits and message,
    /// with "&lt;empty&gt;" standing in for a blank message.
    /// </summary>
    private static string FormatSupportAttachmentReadException(Exception exception)
    {
        var exceptionType = exception.GetType().FullName ?? exception.GetType().Name;
        var message = string.IsNullOrWhiteSpace(exception.Message) ? "<empty>" : exception.Message;
        return $"{exceptionType} (0x{exception.HResult:X8}): {message}";
    }

    /// <summary>
    /// Reduces a name to its last path segment and replaces every character invalid in file names
    /// with '_', e.g. "a|b.png" becomes "a_b.png"; blank input or a result that is blank falls back
    /// to "attachment".
    /// </summary>
    private static string SanitizeSupportAttachmentFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return "attachment";
        }

        var sanitized = Path.GetFileName(fileName.Trim());
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
        {
            sanitized = sanitized.Replace(invalidCharacter, '_');
        }

        return string.IsNullOrWhiteSpace(sanitized) ? "attachment" : sanitized;
    }

    /// <summary>
    /// Accepts the extension with or without a leading dot and in any case, so ".JPG" maps to
    /// image/jpeg; unknown or empty extensions map to application/octet-stream.
    /// </summary>
    private static string GuessSupportAttachmentMimeType(string fileExtension)
    {
        var normalizedExtension = (fileExtension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
        return normalizedExtension switch
        {
            "png" => "image/png",
            "jpg" or "jpeg" => "image/jpeg",
            "webp" => "image/webp",
            "bmp" => "image/bmp",
            "gif" => "image/gif",
            "heic" => "image/heic",
            "heif" => "image/heif",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Uses 1024 steps and at most one decimal, e.g. 500 gives "500 B", 1536 gives "1.5 KB" and
    /// 2621440 gives "2.5 MB"; the decimal separator follows the current culture.
    /// </summary>
    private static string FormatSupportAttachmentSize(long sizeBytes)
    {
        if (sizeBytes < 1024)
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} B", sizeBytes);
        }

        var sizeKb = sizeBytes / 1024d;
        if (sizeKb < 1024)
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.#} KB", sizeKb);
        }

        var sizeMb = sizeKb / 1024d;
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.#} MB", sizeMb);
    }

    /// <summary>
    /// Single setter for the attachment so the preview strip and the send/remove buttons never
    /// disagree with the stored value.
    /// </summary>
    private void SetSelectedSupportAttachment(PendingSupportAttachment? attachment)
    {
        _selectedSupportAttachment = attachment;
        UpdateSelectedSupportAttachmentUi();
        UpdateSupportComposerState();
    }

    private void UpdateSelectedSupportAttachmentUi()
    {
        // With no attachment the strip is collapsed and its texts cleared, so a later attachment
        // never briefly shows stale values.
        if (_selectedSupportAttachment is null)
        {
            SupportSelectedAttachmentBorder.Visibility = WinUiVisibility.Collapsed;
            SupportSelectedAttachmentNameTextBlock.Text = string.Empty;
            SupportSelectedAttachmentMetaTextBlock.Text = string.Empty;
            return;
        }

        SupportSelectedAttachmentNameTextBlock.Text = _selectedSupportAttachment.FileName;
        SupportSelectedAttachmentMetaTextBlock.Text = FormatSupportAttachmentSize(_selectedSupportAttachment.SizeBytes);
        SupportSelectedAttachmentBorder.Visibility = WinUiVisibility.Visible;
    }

    /// <summary>
    /// The send button is not set here; UpdateSupportComposerState decides it from busy, cooldown
    /// and content together.
    /// </summary>
    private void SetSupportPageBusy(bool isBusy)
    {
        _isSupportPageBusy = isBusy;
        SupportComposerTextBox.IsEnabled = !isBusy;
        SupportAttachButton.IsEnabled = !isBusy;
        SupportRemoveAttachmentButton.IsEnabled = !isBusy && _selectedSupportAttachment is not null;
        UpdateSupportComposerState();
    }

    /// <summary>
    /// Called on each text change, attachment change and busy change, so all composer controls are
    /// recomputed from current state each time.
    /// </summary>
    private void UpdateSupportComposerState()
    {
        var messageLength = SupportComposerTextBox.Text?.Length ?? 0;
        var remainingCooldown = GetSupportSendCooldownRemaining();
        // The counter shows the raw, untrimmed length against 1000, e.g. "42/1000", and during a
        // cooldown "42/1000 • 00:37".
        var counterText = $"{messageLength}/1000";
        if (remainingCooldown > TimeSpan.Zero)
        {
            counterText = $"{messageLength}/1000 • {remainingCooldown:mm\\:ss}";
        }

        SupportComposerCounterTextBlock.Text = counterText;
        // Whitespace-only text counts as empty unless an attachment is present, matching the
        // checks in the send handler.
        var hasAnyContent = !string.IsNullOrWhiteSpace(SupportComposerTextBox.Text) || _selectedSupportAttachment is not null;
        SupportSendButton.IsEnabled = !_isSupportPageBusy && remainingCooldown <= TimeSpan.Zero && hasAnyContent;
        SupportAttachButton.IsEnabled = !_isSupportPageBusy;
        SupportRemoveAttachmentButton.IsEnabled = !_isSupportPageBusy && _selectedSupportAttachment is not null;
        ToolTipService.SetToolTip(
            SupportSendButton,
            remainingCooldown > TimeSpan.Zero
                ? $"{_localization["SupportDialogSendButton"]} ({remainingCooldown:mm\\:ss})"
                : _localization["SupportDialogSendButton"]);
        ToolTipService.SetToolTip(SupportAttachButton, _localization["SupportDialogAttachButton"]);
        ToolTipService.SetToolTip(SupportRemoveAttachmentButton, _localization["SupportDialogRemoveAttachment"]);
    }

    /// <summary>
    /// A request to open with a blank message still closes and collapses the bar, so callers can
    /// pass an empty string to hide it.
    /// </summary>
    private void ShowSupportPageStatus(string message, InfoBarSeverity severity, bool isOpen)
    {
        SupportStatusInfoBar.Message = message;
        SupportStatusInfoBar.Severity = severity;
        SupportStatusInfoBar.IsOpen = isOpen && !string.IsNullOrWhiteSpace(message);
        SupportStatusInfoBar.Visibility = SupportStatusInfoBar.IsOpen ? WinUiVisibility.Visible : WinUiVisibility.Collapsed;
    }

    private void ApplySupportPageResponse(SupportMessagesResponse response)
    {
        // The scroll position is captured before the list is cleared and restored after refilling,
        // so reloads after sending do not jump the view.
        var scrollState = CaptureListViewScrollState(SupportMessagesListView);
        SupportMessagesListView.Items.Clear();
        SupportPageDescriptionTextBlock.Text = _localization["SupportPageDescription"];
        SupportPageDescriptionTextBlock.Visibility = WinUiVisibility.Collapsed;

        // With no messages the method returns before restoring scroll, since there is nothing left
        // to scroll.
        if (response.Messages.Count == 0)
        {
            SupportEmptyStatePanel.Visibility = WinUiVisibility.Visible;
            return;
        }

        SupportEmptyStatePanel.Visibility = WinUiVisibility.Collapsed;
        AddSupportMessageItems(SupportMessagesListView.Items, response.Messages);
        RestoreListViewScrollState(SupportMessagesListView, scrollState);
    }

    /// <summary>The messages in time order under their day dividers; the replies among them count as seen.</summary>
    private void AddSupportMessageItems(ItemCollection items, IReadOnlyList<SupportMessageItem> messages)
    {
        DateTimeOffset? lastRenderedDay = null;

        // Messages without a timestamp sort first and are placed under today's local date.
        foreach (var message in messages.OrderBy(item => item.CreatedAt))
        {
            var localCreatedAt = message.CreatedAt?.ToLocalTime() ?? DateTimeOffset.Now;
            // Dividers are decided by local calendar date, so messages at 23:50 and 00:10 the next
            // day get two dividers even though they are minutes apart.
            if (!lastRenderedDay.HasValue || lastRenderedDay.Value.Date != localCreatedAt.Date)
            {
                lastRenderedDay = localCreatedAt;
                items.Add(CreateSupportDayDivider(localCreatedAt));
            }

            // Only messages whose author type is "admin", in any case, are recorded as shown; the
            // user's own messages are not tracked.
            if (string.Equals(message.AuthorType, "admin", StringComparison.OrdinalIgnoreCase))
            {
                _shownSupportMessageIds.Add(message.Id);
            }

            items.Add(CreateSupportMessageBubble(message));
        }
    }

    /// <summary>
    /// A second open request only brings the window forward, because _activeSupportDialog is set
    /// while a dialog is being loaded or shown.
    /// </summary>
    private async Task ShowSupportDialogAsync()
    {
        if (_activeSupportDialog is not null)
        {
            RestoreWindow();
            return;
        }

        RestoreWindow();

        var statusInfoBar = new InfoBar
        {
            IsClosable = false,
            IsOpen = false,
            Severity = InfoBarSeverity.Informational
        };

        var loadingRing = new ProgressRing
        {
            Width = 20,
            Height = 20,
            IsActive = false,
            Visibility = WinUiVisibility.Collapsed
        };

        var emailTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords
        };

        var deviceTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords
        };

        var notificationModeComboBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DisplayMemberPath = nameof(SupportModeOption.Label)
        };

        var messagesListView = new ListView
        {
            Height = 360,
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = false
        };

        var composerTextBox = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 108,
            TextWrapping = TextWrapping.Wrap,
            PlaceholderText = _localization["SupportDialogComposePlaceholder"]
        };

        var sendButton = new Button
        {
            Content = _localization["SupportDialogSendButton"],
            Style = (Style)Application.Current.Resources["CapsulePrimaryButtonStyle"]
        };

        // The context bundles the dialog's controls and flags so the handlers below, captured in
        // lambdas, all act on this one dialog instance.
        var context = new SupportDialogContext
        {
            StatusInfoBar = statusInfoBar,
            LoadingRing = loadingRing,
            EmailTextBlock = emailTextBlock,
            DeviceTextBlock = deviceTextBlock,
            NotificationModeComboBox = notificationModeComboBox,
            MessagesListView = messagesListView,
            ComposerTextBox = composerTextBox,
            SendButton = sendButton
        };

        notificationModeComboBox.ItemsSource = BuildSupportModeOptions();
        // Selection changes made while the context's applying flag is set are ignored by the
        // handler, which lets code set the selection without sending a new preference.
        notificationModeComboBox.SelectionChanged += async (_, _) => await OnSupportNotificationModeSelectionChangedAsync(context);
        composerTextBox.TextChanging += (_, _) => UpdateSupportDialogComposerState(context, context.IsBusy);
        sendButton.Click += async (_, _) => await SendSupportMessageAsync(context);

        var contentPanel = new StackPanel
        {
            Spacing = 14
        };

        contentPanel.Children.Add(new TextBlock
        {
            Text = _localization["SupportDialogDescription"],
            TextWrapping = TextWrapping.WrapWholeWords
        });
        contentPanel.Children.Add(statusInfoBar);

        var accountDetailsPanel = new Grid
        {
            ColumnSpacing = 14
        };
        accountDetailsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        accountDetailsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        accountDetailsPanel.Children.Add(loadingRing);

        var textPanel = new StackPanel
        {
            Spacing = 6
        };
        Grid.SetColumn(textPanel, 1);
        textPanel.Children.Add(emailTextBlock);
        textPanel.Children.Add(deviceTextBlock);
        accountDetailsPanel.Children.Add(textPanel);
        contentPanel.Children.Add(accountDetailsPanel);

        contentPanel.Children.Add(new TextBlock
        {
            Text = _localization["SupportDialogNotificationsLabel"],
            Style = (Style)Application.Current.Resources["SettingsItemLabelTextStyle"]
        });
        contentPanel.Children.Add(notificationModeComboBox);

        contentPanel.Children.Add(new TextBlock
        {
            Text = _localization["SupportDialogMessagesLabel"],
            Style = (Style)Application.Current.Resources["SettingsItemLabelTextStyle"]
        });
        contentPanel.Children.Add(messagesListView);

        contentPanel.Children.Add(new TextBlock
        {
            Text = _localization["SupportDialogComposeLabel"],
            Style = (Style)Application.Current.Resources["SettingsItemLabelTextStyle"]
        });
        contentPanel.Children.Add(composerTextBox);

        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        actionPanel.Children.Add(sendButton);
        contentPanel.Children.Add(actionPanel);

        var dialog = new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            Title = _localization["SupportDialogTitle"],
            Content = contentPanel,
            CloseButtonText = _localization["DialogOk"],
            DefaultButton = ContentDialogButton.Close
        };
        context.Dialog = dialog;

        // The active marker is set before the initial load, so a repeat request during loading is
        // also caught, and the finally clears it whether loading, showing or closing ends the
        // dialog.
        _activeSupportDialog = context;
        try
        {
            // The conversation is loaded before the dialog opens, and load errors are shown to the
            // user as separate message boxes.
            await LoadSupportDialogAsync(context, showUserErrors: true, markAsRead: true);
            await ShowDialogAsync(dialog);
        }
        finally
        {
            _activeSupportDialog = null;
        }
    }

    /// <summary>
    /// Mirrors LoadSupportPageAsync but writes into the dialog's own controls; busy is cleared by
    /// hand on a missing token and by the finally otherwise.
    /// </summary>
    private async Task LoadSupportDialogAsync(SupportDialogContext context, bool showUserErrors, bool markAsRead = true)
    {
        if (!HasAuthenticatedSession())
        {
            return;
        }

        SetSupportDialogBusy(context, true);

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            SetSupportDialogBusy(context, false);
            return;
        }

        try
        {
            try
            {
                var response = await _authApiService.GetSupportMessagesAsync(accessToken, markAsRead);
                ApplySupportDialogResponse(context, response);
                ShowSupportDialogStatus(context, string.Empty, InfoBarSeverity.Informational, isOpen: false);
            }
            catch (AuthApiException exception)
            {
                AppendLog("Support dialog load warning: " + exception.Message);
                var errorMessage = _localization.TranslateServerError(exception);
                ShowSupportDialogStatus(context, errorMessage, InfoBarSeverity.Error, isOpen: true);
                if (showUserErrors)
                {
                    await ShowMessageAsync(_localization["ErrorTitle"], errorMessage);
                }
            }
            catch (Exception exception)
            {
                AppendLog("Support dialog load error: " + exception.Message);
                ShowSupportDialogStatus(context, _localization["SupportDialogLoadFailed"], InfoBarSeverity.Error, isOpen: true);
                if (showUserErrors)
                {
                    await ShowMessageAsync(_localization["ErrorTitle"], _localization["SupportDialogLoadFailed"]);
                }
            }
        }
        finally
        {
            SetSupportDialogBusy(context, false);
        }
    }

    /// <summary>
    /// Unlike the page, this path has no attachment and no busy check; blank or whitespace-only
    /// text is ignored.
    /// </summary>
    private async Task SendSupportMessageAsync(SupportDialogContext context)
    {
        if (!HasAuthenticatedSession() || IsSupportSendCooldownActive())
        {
            return;
        }

        var messageBody = context.ComposerTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(messageBody))
        {
            return;
        }

        SetSupportDialogBusy(context, true);

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            SetSupportDialogBusy(context, false);
            return;
        }

        try
        {
            await _authApiService.PostSupportMessageAsync(accessToken, messageBody);
            // The cooldown is shared with the page composer, so sending from either form delays
            // the other.
            StartSupportSendCooldown();
            context.ComposerTextBox.Text = string.Empty;
            // The success notice comes after the reload because a successful reload closes the
            // status bar.
            await LoadSupportDialogAsync(context, showUserErrors: false, markAsRead: true);
            ShowSupportDialogStatus(context, _localization["SupportDialogSentMessage"], InfoBarSeverity.Success, isOpen: true);
        }
        catch (AuthApiException exception)
        {
            AppendLog("Support send warning: " + exception.Message);
            ShowSupportDialogStatus(context, _localization.TranslateServerError(exception), InfoBarSeverity.Error, isOpen: true);
        }
        catch (Exception exception)
        {
            AppendLog("Support send error: " + exception.Message);
            ShowSupportDialogStatus(context, _localization["SupportDialogSendFailed"], InfoBarSeverity.Error, isOpen: true);
        }
        finally
        {
            SetSupportDialogBusy(context, false);
        }
    }

    /// <summary>
    /// Sends the chosen mode to the server and then shows whatever mode the server returns, e.g. if
    /// it answers with a different mode the combo box switches to that one.
    /// </summary>
    private async Task OnSupportNotificationModeSelectionChangedAsync(SupportDialogContext context)
    {
        if (context.IsApplyingNotificationMode || context.NotificationModeComboBox.SelectedItem is not SupportModeOption option)
        {
            return;
        }

        if (!HasAuthenticatedSession())
        {
            return;
        }

        var accessToken = await EnsureValidAccountSessionAsync();
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            var updated = await _authApiService.UpdateSupportPreferencesAsync(
                accessToken,
                option.Mode);

            _supportNotificationMode = updated.Mode;
            // The flag brackets the programmatic selection so the SelectionChanged it raises
            // returns early instead of posting the preference again; if no option matches,
            // FirstOrDefault clears the selection.
            context.IsApplyingNotificationMode = true;
            context.NotificationModeComboBox.SelectedItem = BuildSupportModeOptions()
                .FirstOrDefault(item => item.Mode == updated.Mode);
            context.IsApplyingNotificationMode = false;

            ApplyNotificationPreferencesToUi();
        }
        catch (AuthApiException exception)
        {
            AppendLog("Support notification preference warning: " + exception.Message);
            // A rejected change is reported as a warning in the dialog's status bar, and the combo
            // box keeps the option the user picked.
            ShowSupportDialogStatus(context, _localization.TranslateServerError(exception), InfoBarSeverity.Warning, isOpen: true);
        }
    }
}
