/*
 * Hosts one remote-desktop session on a MAUI page. It builds the canvas, a hidden text entry, the
 * status lines, the toolbar, the file panel and the desktop-switch overlay, then wires
 * eViewClientService events to them, posting each UI update to the main thread. Canvas touches
 * become relative touchpad moves, taps, double taps, hold-left drags and long-press right clicks,
 * while the hidden entry and Android hardware keys become remote keystrokes. A 700 ms timer pushes
 * changed local clipboard text. Page appearance connects or reconnects, disappearance suspends,
 * and a Windows desktop switch starts a bounded background reconnect loop.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using pl.elmetix.eViewCore;
using System.Text.Json;

namespace pl.elmetix.MyDeskViewerA;

public sealed partial class SessionPage : ContentPage
{
    /// <summary>
    /// Passed as the first argument of every log call in this page, so each entry is tagged with
    /// this source name.
    /// </summary>
    private const string elogPrefix = "SessionPage.xaml.cs";

    /// <summary>
    /// One client service per page: every network action and event here goes through it, and the
    /// file panel is handed the same instance.
    /// </summary>
    private readonly eViewClientService _svc;
    private readonly string _host;
    private readonly int _port;
    private readonly string _clientName;
    private readonly int _targetId;
    private readonly string _targetDeviceId;
    private readonly string _targetName;
    /// <summary>
    /// When not blank, the status line shows this in preference to _host (see GetShortRemoteIp).
    /// </summary>
    private readonly string _targetRemote;
    /// <summary>
    /// Sent with machine-password verification, and used as the starting value of
    /// _lastObservedTargetLogin.
    /// </summary>
    private readonly string _targetLogin;
    /// <summary>
    /// Starts as the constructor's password. HandleMachinePasswordRequiredAsync tries it first,
    /// clears it when it is rejected or out of range, and stores the accepted one.
    /// </summary>
    private string _accessPassword;
    /// <summary>
    /// A 0/1 flag set with Interlocked.Exchange, so only one password prompt-and-verify loop runs
    /// when the service raises its request repeatedly.
    /// </summary>
    private int _machinePasswordBusy;

    private readonly SessionCanvas _canvas;
    private readonly AbsoluteLayout _rootAbs;
    private readonly AbsoluteLayout _viewLayer;
    /// <summary>
    /// Single-slot semaphore that makes touch events run one at a time. The gesture fields below
    /// are therefore updated in event order, even though each handler awaits network sends.
    /// </summary>
    private readonly SemaphoreSlim _inputLock;
    /// <summary>
    /// Both timers come from the page's dispatcher, so their ticks run on the UI thread. The
    /// watchdog is started only by resume or reconnect, and the clipboard timer only after a
    /// session is accepted.
    /// </summary>
    private readonly IDispatcherTimer _frameWatchdog;
    private readonly IDispatcherTimer _clipboardTimer;

    /// <summary>
    /// Second status line, placed just under _status. UpdateBottomStatus writes the combined
    /// capture, encryption, transport, IP and ID text into it.
    /// </summary>
    private readonly Label _captureStatus;
    private readonly Label _status;
    private readonly GraphicsView _cursor;
    private readonly Entry _kbEntry;
    private readonly Button _keyboardButton;
    private readonly Button _refreshButton;
    private readonly Button _qualityButton;
    private readonly Button _blockInputButton;
    private readonly Grid _toolbar;
    private readonly SessionFileTransferPanel _fileTransferPanel;
    private readonly Grid _desktopSwitchOverlay;
    private readonly Label _desktopSwitchOverlayText;

    /// <summary>
    /// Latest login reported by desktop-switch notifications. While it looks like a lock-screen or
    /// machine identity, every disconnect is treated as a desktop switch (see
    /// IsMachineLoginIdentity).
    /// </summary>
    private string _lastObservedTargetLogin;
    /// <summary>
    /// The int fields here and below that are accessed with Interlocked act as 0/1 flags shared
    /// between the UI thread and thread-pool tasks.
    /// </summary>
    private int _desktopSwitchReconnectArmed;
    private int _desktopSwitchReconnectBusy;
    private int _desktopSwitchOverlayVisible;
    /// <summary>
    /// Set by CloseSessionAsync; while it is 1, every desktop-switch path is refused. OnAppearing
    /// clears it only when no close is in progress.
    /// </summary>
    private int _manualDisconnectRequested;
    /// <summary>
    /// Owned by BeginDesktopSwitchReconnectAsync. It is replaced for each new loop and cancelled by
    /// CancelDesktopSwitchReconnect.
    /// </summary>
    private CancellationTokenSource _desktopSwitchReconnectCts;
    private readonly object _desktopSwitchSessionSignalLock = new();
    /// <summary>
    /// Replaced before each reconnect attempt and completed from OnSessionAccepted with the new
    /// session id. The loop therefore awaits acceptance of its own attempt rather than an earlier
    /// one.
    /// </summary>
    private TaskCompletionSource<int> _desktopSwitchSessionAcceptedSignal;

    /// <summary>
    /// Last text of the hidden entry, used as the previous value when TextChanged supplies no old
    /// text.
    /// </summary>
    private string _kbPrev = "";
    /// <summary>
    /// True only while OnKbTextChanged clears the entry itself, so that reset is not sent to the
    /// remote side.
    /// </summary>
    private bool _kbInternalSet = false;
    private bool _remoteInputBlocked = false;
    private int _keyboardViewportVisible;

    private int _started;
    private int _stopped;
    /// <summary>
    /// Held by ReconnectSessionAsync for the whole disconnect-and-connect sequence.
    /// EnsureInteractiveSessionAsync skips its log while it is set.
    /// </summary>
    private int _connectBusy;
    /// <summary>
    /// Stays 1 after a successful close, so a repeated close does nothing and OnAppearing does not
    /// clear _manualDisconnectRequested. Only a failed close resets it.
    /// </summary>
    private int _closeBusy;
    /// <summary>
    /// Set by a background suspend; the next resume then reconnects no matter how short the absence
    /// was.
    /// </summary>
    private int _forceReconnectBeforeInput;
    private int _backgroundSuspendBusy;
    private int _resumeBusy;
    /// <summary>
    /// TickCount64 of the last suspend; ResumeSessionFromBackgroundAsync measures the hidden time
    /// from it.
    /// </summary>
    private long _lastDisappearingMs = 0;
    private long _lastReconnectStartMs = 0;
    private long _lastReconnectLogMs = 0;
    private int _reconnectLogSuppressed;
    private int _inputMissingSessionLogSuppressed;
    private long _lastInputMissingSessionLogMs = 0;

    /// <summary>
    /// Remote cursor position in remote pixels. The touchpad moves it relatively, and OnCursor
    /// overwrites it with the position the remote side reports.
    /// </summary>
    private int _curRx;
    private int _curRy;
    private long _lastMoveMs;
    private long _lastRemoteClipboardRequestMs;
    private long _lastClipboardSendMs;
    /// <summary>
    /// 1 while remote clipboard text is being written locally and for 200 ms afterwards. During
    /// that time the clipboard timer neither reads nor sends.
    /// </summary>
    private int _clipboardApplyBusy;
    /// <summary>
    /// Allows one automatic full refresh per connection; ReconnectSessionAsync and each
    /// desktop-switch reconnect attempt reset it to 0.
    /// </summary>
    private int _fullRefreshKickStarted;
    private int _jpegQuality = 20;
    private int _qualityDialogBusy;
    private int _frameRefreshBusy;
    private string _lastLocalClipboardHash = "";
    private string _lastRemoteClipboardHash = "";
    /// <summary>
    /// TickCount64 deadline set 4 s after a manual pull. Until then the timer sends nothing, so the
    /// local clipboard is not pushed over the text being fetched.
    /// </summary>
    private long _remoteClipboardPullUntilMs;
    /// <summary>
    /// 1 after a manual pull: the next remote text to arrive is written even if its hash matches
    /// the local clipboard.
    /// </summary>
    private int _forceNextRemoteClipboardApply;

    /// <summary>
    /// Per-gesture touch state. It is reset on every Pressed event and read by the hold and
    /// long-press watchers running on the thread pool.
    /// </summary>
    private bool _tpDown;
    private bool _tpMoved;
    private bool _tpLongRightSent;
    private CancellationTokenSource _tpLongPressCts;

    // Hold left = zatrzymaj palec na ekranie, potem przesuwaj bez puszczania myszy.
    private CancellationTokenSource _tpLeftHoldCts;
    /// <summary>
    /// Set by the hold watcher once the finger has stayed still for HoldLeftReadyMs. A later move
    /// beyond HoldLeftDragStartSlopPx then presses the left button and sets _tpLeftDragActive until
    /// release.
    /// </summary>
    private bool _tpLeftHoldReady;
    private bool _tpLeftDragActive;
    private long _tpLeftHoldReadyMs;
    private long _lastHoldLeftStatusMs;

    /// <summary>
    /// Time and view position of the last single tap, used to recognise the next tap as a double
    /// tap.
    /// </summary>
    private long _lastTapTick;
    private float _lastTapVx;
    private float _lastTapVy;
    /// <summary>
    /// Previous move position, gesture start position and total absolute movement, all in view
    /// pixels.
    /// </summary>
    private float _tpLastVx;
    private float _tpLastVy;
    private float _tpStartVx;
    private float _tpStartVy;
    private float _tpSumAbsMove;
    private long _tpDownMs;

    /// <summary>
    /// Canvas size copied on every SizeChanged. Touch handling drops events until both values
    /// exceed 1, and uses them to scale moves to remote pixels.
    /// </summary>
    private double _viewW;
    private double _viewH;

    private string _lastCaptureStatus = "WAIT";
    private string _lastTransportStatus = "P2P waiting";
    /// <summary>
    /// Time of the last EcoDX capture report; 0 means none has been seen since the last hello or
    /// accept.
    /// </summary>
    private long _lastEcoDxStatusTick = 0;
    private const int TransientFullStatusSuppressMs = 2500;

    /// <summary>
    /// Gesture thresholds. A tap must end within 260 ms and 14 px of its start. A second tap within
    /// 420 ms and 28 px of the first counts as a double tap. More than 18 px of total movement
    /// cancels tap and hold handling.
    /// </summary>
    private const int TapMaxMs = 260;
    private const int DoubleTapMaxMs = 420;
    /// <summary>
    /// A stationary press becomes hold-left ready at 360 ms and turns into a right click at 650 ms.
    /// Moving more than 10 px in between starts a left-button drag; that slop is below the 14 px
    /// tap slop, so the drag normally starts before the move would cancel the hold.
    /// </summary>
    private const int LongPressRightClickMs = 650;
    private const int HoldLeftReadyMs = 360;
    private const int HoldLeftStatusDebounceMs = 350;
    private const float HoldLeftDragStartSlopPx = 10f;
    private const float TapSlopPx = 14f;
    private const float DoubleTapSlopPx = 28f;
    private const float CancelTapMovePx = 18f;

    // Delikatniejszy touchpad dla Windows/RDP. Wyższa precyzja klikania:
    // mniejszy gain = mysz jedzie wolniej i precyzyjniej. Wartości minimalne: nie puszczać tego poniżej 0.18.
    private const float TouchpadGainX = 0.45f;
    private const float TouchpadGainY = 0.78f;

    /// <summary>
    /// A scaled step below one remote pixel on both axes is not sent.
    /// </summary>
    private const int MoveMinPx = 1;
    private const int ClipboardIntervalMs = 700;
    // Nie spamujemy clipboard na każdy timer tick. Wysyłamy tylko
    // po zmianie, z minimalnym odstępem, żeby nie blokować someidle/hello.
    private const int ClipboardMinSendIntervalMs = 500;
    // Pulling Windows clipboard on every file picker can
    // falsely look like "clipboard successfully transferred" even when the selected file was not copied.
    private const int RemoteClipboardRequestIntervalMs = 30000;
    private const bool EnableRemoteClipboardPolling = false;
    private const bool EnableAutoFullRefreshAfterInput = false;
    private const bool EnableAutoFullRefreshWatchdog = false;

    private const int FrameRefreshAfterMs = 12000; // No stale-frame poll; only real hard timeout disconnect/reconnect.
    /// <summary>
    /// 180 s without a frame disconnects, or reconnects when a desktop switch is expected. The
    /// watchdog's separate activity limit is 90 s.
    /// </summary>
    private const int FrameHardTimeoutMs = 180000;
    private const int InputRefreshDelayMs = 180;
    /// <summary>
    /// A page hidden for 5 s or more reconnects when it returns.
    /// </summary>
    private const int ResumeReconnectAfterMs = 5000;
    /// <summary>
    /// Minimum gap between starts of ReconnectSessionAsync; suppressed starts are logged at most
    /// every 5 s.
    /// </summary>
    private const int ReconnectMinIntervalMs = 2500;
    private const int ReconnectLogSuppressMs = 5000;
    /// <summary>
    /// Desktop-switch loop timing: attempts may start for 120 s, and each waits up to 22 s for
    /// acceptance. The first attempt starts after 1.2 s, and each retry after a 1.8 s pause.
    /// </summary>
    private const int DesktopSwitchReconnectWindowMs = 120000;
    private const int DesktopSwitchReconnectAttemptTimeoutMs = 22000;
    private const int DesktopSwitchReconnectInitialDelayMs = 1200;
    private const int DesktopSwitchReconnectRetryDelayMs = 1800;
    private const bool EnableReconnectFromInput = false;
    private const bool EnableWindowLifecycleReconnect = false;
    private const bool DisconnectOnDisappearing = true;
    private const bool DisconnectOnWindowDeactivated = false;

    /// <summary>
    /// Preferences key for the last chosen JPEG quality, read in the constructor and written by the
    /// quality dialog.
    /// </summary>
    private const string JpegQualityPreferenceKey = "mydeskviewer-jpeg-quality-v1";

    /// <summary>
    /// Overload without device id, login or password; the main constructor turns those nulls into
    /// empty strings.
    /// </summary>
    public SessionPage(string host, int port, string clientName, int targetId, string targetName = null, string targetRemote = null)
        : this(host, port, clientName, targetId, null, targetName, targetRemote, null, null)
    {
    }

    /// <summary>
    /// Each session page has its own connection. The page shows the canvas with the cursor overlay,
    /// the status lines on top, the toolbar at the bottom, and the file panel and desktop-switch
    /// overlay above them; the session starts in OnAppearing.
    /// </summary>
    public SessionPage(string host, int port, string clientName, int targetId, string targetDeviceId, string targetName, string targetRemote, string targetLogin, string accessPassword)
    {
        InitializeComponent();

        // Null arguments become empty strings, so later string checks need no null tests.
        _host = (host ?? "").Trim();
        _port = port;
        _clientName = clientName ?? "";
        _targetId = targetId;
        _targetDeviceId = (targetDeviceId ?? "").Trim();
        // The display name falls back to the device id and then to "id-" plus the numeric id, e.g.
        // "id-42" for target 42 with neither a name nor a device id.
        _targetName = string.IsNullOrWhiteSpace(targetName) ? (_targetDeviceId.Length > 0 ? _targetDeviceId : "id-" + targetId) : targetName.Trim();
        _targetRemote = targetRemote ?? "";
        _targetLogin = targetLogin ?? "";
        _accessPassword = accessPassword ?? "";
        _lastObservedTargetLogin = _targetLogin;
        // Creates the first acceptance signal, so SignalDesktopSwitchSessionAccepted always has
        // one to complete.
        ResetDesktopSwitchSessionAcceptedSignal();

        _svc = new eViewClientService();
        _inputLock = new SemaphoreSlim(1, 1);
        // Loaded before the UI is built, so the Q button shows the saved quality.
        _jpegQuality = LoadJpegQuality();

        _canvas = new SessionCanvas();
        _canvas.SizeChanged += Canvas_SizeChanged;
        // The cursor overlay ignores input, so touches reach the canvas beneath it. It stays
        // hidden until the first cursor report.
        _cursor = new GraphicsView { Drawable = new MouseCursorDrawable(), IsVisible = false, InputTransparent = true };
        _viewLayer = new AbsoluteLayout();
        AbsoluteLayout.SetLayoutFlags(_canvas, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
        AbsoluteLayout.SetLayoutBounds(_canvas, new Rect(0, 0, 1, 1));
        _viewLayer.Children.Add(_canvas);
        _viewLayer.Children.Add(_cursor);

        // Nearly invisible 1x1 entry that exists to take focus and so raise the on-screen
        // keyboard. Its text changes are turned into remote keystrokes.
        _kbEntry = new Entry { Opacity = 0.01, HeightRequest = 1, WidthRequest = 1, Keyboard = Microsoft.Maui.Keyboard.Text, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
        _kbEntry.TextChanged += OnKbTextChanged;
        _kbEntry.Completed += OnKbCompleted;
        _kbEntry.Focused += KbEntry_Focused;
        _kbEntry.Unfocused += KbEntry_Unfocused;

        _status = new Label { FontSize = 11, TextColor = Colors.White, BackgroundColor = Color.FromArgb("#88000000"), Padding = new Thickness(6, 2), Text = "Connecting to " + _targetName };
        _captureStatus = new Label { FontSize = 9, TextColor = Colors.LightGray, BackgroundColor = Color.FromArgb("#88000000"), Padding = new Thickness(6, 1) };

        _keyboardButton = CreateToolbarButton("Keyboard");
        _keyboardButton.Clicked += KeyboardButton_Clicked;
        var clipboardButton = CreateToolbarButton("Get clipboard");
        clipboardButton.Clicked += ClipboardButton_Clicked;
        _refreshButton = CreateToolbarButton("Refresh screen");
        _refreshButton.Clicked += RefreshButton_Clicked;
        var enterButton = CreateToolbarButton("Enter");
        enterButton.Clicked += EnterButton_Clicked;
        _qualityButton = CreateToolbarButton("Q");
        _qualityButton.Clicked += QualityButton_Clicked;
        var filesButton = CreateToolbarButton("Files");
        filesButton.Clicked += FilesButton_Clicked;
        var closeButton = CreateToolbarButton("X");
        closeButton.Clicked += CloseButton_Clicked;

        var rebootButton = CreateAdminToolbarButton(RemoteAdminProtocol.RebootLabel);
        rebootButton.Clicked += RebootButton_Clicked;
        _blockInputButton = CreateAdminToolbarButton(RemoteAdminProtocol.BlockLabel);
        _blockInputButton.Clicked += BlockInputButton_Clicked;
        var consoleButton = CreateAdminToolbarButton(RemoteAdminProtocol.ConsoleAdminLabel);
        consoleButton.Clicked += ConsoleButton_Clicked;
        var toolsButton = CreateAdminToolbarButton(RemoteAdminProtocol.ToolsLabel);
        toolsButton.Clicked += ToolsButton_Clicked;

        _toolbar = new Grid { RowSpacing = 2, BackgroundColor = Color.FromArgb("#CC101010"), Padding = new Thickness(2) };
        _toolbar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _toolbar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // The seven main buttons fill the first row, one star-sized column each.
        var mainButtons = new[] { _keyboardButton, clipboardButton, _refreshButton, enterButton, _qualityButton, filesButton, closeButton };
        for (int i = 0; i < mainButtons.Length; i++)
        {
            _toolbar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            AddToolbarButton(_toolbar, mainButtons[i], i);
        }
        // The admin buttons sit in a nested grid in the second row that spans all seven columns,
        // so their widths do not depend on the main row.
        var adminRow = new Grid { ColumnSpacing = 2 };
        var adminButtons = new[] { rebootButton, _blockInputButton, consoleButton, toolsButton };
        for (int i = 0; i < adminButtons.Length; i++)
        {
            adminRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            AddCompactToolbarButton(adminRow, adminButtons[i], i);
        }
        Grid.SetRow(adminRow, 1);
        Grid.SetColumnSpan(adminRow, mainButtons.Length);
        _toolbar.Children.Add(adminRow);
        // A toolbar size change re-applies the keyboard viewport, whose height is based on the
        // toolbar.
        _toolbar.SizeChanged += KeyboardViewport_SizeChanged;

        _fileTransferPanel = new SessionFileTransferPanel(_svc);

        _desktopSwitchOverlayText = new Label { TextColor = Colors.White, FontSize = 16, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center };
        _desktopSwitchOverlay = new Grid { IsVisible = false, BackgroundColor = Color.FromArgb("#CC000000"), Children = { _desktopSwitchOverlayText } };

        _rootAbs = new AbsoluteLayout { BackgroundColor = Colors.Black };
        // Children added later are drawn above earlier ones. The order below therefore puts the
        // canvas at the bottom and the desktop-switch overlay on top of everything.
        void Place(View view, Rect bounds, Microsoft.Maui.Layouts.AbsoluteLayoutFlags flags)
        {
            AbsoluteLayout.SetLayoutFlags(view, flags);
            AbsoluteLayout.SetLayoutBounds(view, bounds);
            _rootAbs.Children.Add(view);
        }
        Place(_viewLayer, new Rect(0, 0, 1, 1), Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
        Place(_kbEntry, new Rect(0, 0, 1, 1), Microsoft.Maui.Layouts.AbsoluteLayoutFlags.None);
        Place(_status, new Rect(0, 0, 1, AbsoluteLayout.AutoSize), Microsoft.Maui.Layouts.AbsoluteLayoutFlags.WidthProportional);
        // The capture line sits 22 units from the top, just under the main status label.
        Place(_captureStatus, new Rect(0, 22, 1, AbsoluteLayout.AutoSize), Microsoft.Maui.Layouts.AbsoluteLayoutFlags.WidthProportional);
        // A Y of 1 with proportional position anchors the toolbar to the bottom edge.
        Place(_toolbar, new Rect(0, 1, 1, AbsoluteLayout.AutoSize), Microsoft.Maui.Layouts.AbsoluteLayoutFlags.PositionProportional | Microsoft.Maui.Layouts.AbsoluteLayoutFlags.WidthProportional);
        // When shown, the file panel covers the top 80% of the page.
        Place(_fileTransferPanel, new Rect(0, 0, 1, 0.8), Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
        Place(_desktopSwitchOverlay, new Rect(0, 0, 1, 1), Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
        Content = _rootAbs;

        _frameWatchdog = Dispatcher.CreateTimer();
        _frameWatchdog.Interval = TimeSpan.FromSeconds(2);
        _frameWatchdog.Tick += FrameWatchdog_Tick;
        _clipboardTimer = Dispatcher.CreateTimer();
        _clipboardTimer.Interval = TimeSpan.FromMilliseconds(ClipboardIntervalMs);
        _clipboardTimer.Tick += ClipboardTimer_Tick;

        UpdateQualityUi();
        UpdateBlockInputButton();
        UpdateBottomStatus();
        WireEvents();
    }

    /// <summary>
    /// Single-character labels (Q and X) get a bold 11-point font and a width of 42. Other labels
    /// get 7.5-point text, fixed widths for the four long labels and 52 otherwise. The Q button
    /// keeps its width of 42 after UpdateQualityUi renames it, e.g. to "Q20".
    /// </summary>
    private static Button CreateToolbarButton(string text)
    {
        return new Button
        {
            Text = text,
            FontSize = text.Length <= 1 ? 11 : 7.5,
            FontAttributes = text.Length <= 1 ? FontAttributes.Bold : FontAttributes.None,
            Padding = new Thickness(3, 1),
            Margin = new Thickness(3, 0, 0, 0),
            WidthRequest = text switch
            {
                "Keyboard" => 58,
                "Get clipboard" => 68,
                "Refresh screen" => 68,
                "Enter" => 46,
                _ => text.Length > 1 ? 52 : 42
            },
            HeightRequest = 32,
            MinimumHeightRequest = 32,
            BackgroundColor = Color.FromArgb("#AA303030"),
            TextColor = Colors.White,
            BorderColor = Colors.Gray,
            BorderWidth = 1,
            InputTransparent = false
        };
    }

    private static void AddToolbarButton(Grid toolbar, Button button, int column, int row = 0)
    {
        Grid.SetColumn(button, column);
        Grid.SetRow(button, row);
        toolbar.Children.Add(button);
    }

    /// <summary>
    /// Admin buttons fill their star column with no minimum width, so the four share the row
    /// equally.
    /// </summary>
    private static Button CreateAdminToolbarButton(string text)
    {
        return new Button
        {
            Text = text,
            FontSize = 7.0,
            FontAttributes = FontAttributes.Bold,
            Padding = new Thickness(2, 0),
            Margin = 0,
            HeightRequest = 25,
            MinimumHeightRequest = 25,
            MinimumWidthRequest = 0,
            HorizontalOptions = LayoutOptions.Fill,
            BackgroundColor = Color.FromArgb("#AA303030"),
            TextColor = Colors.White,
            BorderColor = Colors.Gray,
            BorderWidth = 1,
            InputTransparent = false
        };
    }

    private static void AddCompactToolbarButton(Grid toolbar, Button button, int column)
    {
        Grid.SetColumn(button, column);
        toolbar.Children.Add(button);
    }


    /// <summary>
    /// Loops until a password is verified or the user gives up. The stored password is tried first
    /// without prompting, and each rejection clears it so the next pass prompts. A cancelled or
    /// empty prompt ends the loop without contacting the API.
    /// </summary>
    private async Task HandleMachinePasswordRequiredAsync()
    {
        // Only one loop runs at a time; concurrent requests return at once.
        if (Interlocked.Exchange(ref _machinePasswordBusy, 1) != 0)
            return;

        try
        {
            string password = _accessPassword;
            bool passwordWasPrompted = false;

            while (true)
            {
                if (string.IsNullOrEmpty(password))
                {
                    // The prompt runs on the main thread and limits input to 128 characters.
                    var promptTask = MainThread.InvokeOnMainThreadAsync(() =>
                        DisplayPromptAsync(
                            "Machine password",
                            $"Enter password for {_targetName}",
                            "Connect",
                            "Cancel",
                            null,
                            128,
                            global::Microsoft.Maui.Keyboard.Text,
                            ""));

                    // A cancelled prompt yields null, which becomes an empty password and ends the
                    // loop below.
                    password = await promptTask ?? "";
                    passwordWasPrompted = true;
                }

                if (password.Length == 0)
                    return;

                // Out-of-range passwords, e.g. 3 characters, are never sent to the API. The status
                // says why, and the next pass prompts again.
                if (password.Length < 4 || password.Length > 128)
                {
                    _accessPassword = "";
                    password = "";

                    MainThread.BeginInvokeOnMainThread(() =>
                        SetStatus("Machine password must contain 4 to 128 characters"));

                    continue;
                }

                // A fresh authenticated API client for each pass. Its using scope is the loop
                // body, so it is disposed before the next prompt.
                using var apiClient = await ApiSessionService.CreateAuthenticatedApiAsync();

                // Verification sends this client's id with the target's numeric id, device id and
                // login.
                var verifyResult = await apiClient.VerifyMachinePasswordAsync(
                    _svc.MyId,
                    _targetId,
                    _targetDeviceId,
                    _targetLogin,
                    password);

                if (!verifyResult.Granted)
                {
                    _accessPassword = "";
                    password = "";

                    MainThread.BeginInvokeOnMainThread(() =>
                        SetStatus("Wrong machine password"));

                    continue;
                }

                // Kept so that a later password request tries it first.
                _accessPassword = password;

                // Only a newly typed password is saved to the account; a stored password that
                // verified is not written again.
                if (passwordWasPrompted)
                {
                    try
                    {
                        await apiClient.SetPeerAccessPasswordAsync(
                            _targetDeviceId,
                            _targetLogin,
                            password);
                    }
                    catch (Exception ex)
                    {
                        // Local engine accepted it already; failing to mirror to the account
                        // cache should not block the session.
                        await global::elmetix.elog.log(elogPrefix, "HandleMachinePasswordRequiredAsync",
                            $"Password verified but account save failed: {ex.Message}",
                            false, nameof(HandleMachinePasswordRequiredAsync));
                    }
                }

                MainThread.BeginInvokeOnMainThread(() =>
                    SetStatus("Machine password accepted"));

                // Asks the service to repeat the connection attempt that required the password.
                await _svc.RetryCurrentConnectAsync("MachinePasswordVerified");
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure of the prompt, an API call or the retry ends the loop; the stored
            // password stays as it was at that point.
            MainThread.BeginInvokeOnMainThread(() =>
                SetStatus("Machine password verification failed"));

            await global::elmetix.elog.log(elogPrefix, "HandleMachinePasswordRequiredAsync", ex.ToString(), false, nameof(HandleMachinePasswordRequiredAsync));
        }
        finally
        {
            // Cleared in finally, so a later password request can start a new loop.
            Interlocked.Exchange(ref _machinePasswordBusy, 0);
        }
    }

    /// <summary>
    /// Service events arrive off the UI thread, so each handler posts its UI work with
    /// BeginInvokeOnMainThread. Completing the session-accepted signal is the only step done before
    /// posting.
    /// </summary>
    private void WireEvents()
    {
        _svc.OnStatus += text =>
            MainThread.BeginInvokeOnMainThread(() => SetStatus(text));

        // A drop during an expected desktop switch starts the reconnect loop instead of showing
        // the disconnect text.
        _svc.OnDisconnected += text =>
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (IsDesktopSwitchReconnectExpected())
                {
                    await BeginDesktopSwitchReconnectAsync(
                        $"control connection ended: {text}",
                        nameof(WireEvents));
                    return;
                }

                SetStatus(text);
            });

        _svc.OnMachinePasswordRequired += HandleMachinePasswordRequiredAsync;

        // A desktop-switch notice records the new login, arms reconnect and covers the screen. The
        // loop starts at once only when there is no session; otherwise it waits for the disconnect
        // or close event.
        _svc.OnDesktopSwitchState += login =>
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (!string.IsNullOrWhiteSpace(login))
                    _lastObservedTargetLogin = login.Trim();

                ArmDesktopSwitchReconnect(
                    "sender desktop-switch notification",
                    nameof(WireEvents));

                ShowDesktopSwitchOverlay("WAIT...\nWindows desktop is switching");
                SetStatus("WAIT - desktop switching");

                if (_svc.CurrentSid <= 0)
                {
                    await BeginDesktopSwitchReconnectAsync(
                        "sender desktop-switch notification",
                        nameof(WireEvents));
                }
            });

        // Normalizes the text, drops a brief FULL DX report that follows an EcoDX one, and updates
        // the line only on a real change. The EcoDX time is recorded after the suppression check,
        // so each EcoDX report extends the 2.5 s window.
        _svc.OnCaptureStatus += text =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var normalized = NormalizeCaptureStatus(text);

                if (ShouldSuppressTransientFullStatus(normalized))
                    return;

                if (normalized.StartsWith("EcoDX", StringComparison.OrdinalIgnoreCase))
                    _lastEcoDxStatusTick = Environment.TickCount64;

                if (string.Equals(_lastCaptureStatus, normalized, StringComparison.OrdinalIgnoreCase))
                    return;

                _lastCaptureStatus = normalized;
                UpdateBottomStatus();
            });

        _svc.OnTransportStatus += text =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _lastTransportStatus = NormalizeTransportStatus(text);
                UpdateBottomStatus();
            });

        // Hello carries the remote screen size. The canvas is sized to it, and the capture state
        // returns to WAIT.
        _svc.OnHello += (w, h) =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _canvas.EnsureFrame(w, h);
                _lastCaptureStatus = "WAIT";
                _lastEcoDxStatusTick = 0;
                UpdateBottomStatus();
                HideKeyboard();
            });

        // Completes the reconnect loop's signal directly on the event's thread, so a loop waiting
        // on the thread pool is released without a main-thread hop.
        _svc.OnSessionAccepted += sid =>
        {
            SignalDesktopSwitchSessionAccepted(sid);

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                _lastCaptureStatus = "WAIT";
                _lastEcoDxStatusTick = 0;
                UpdateBottomStatus();

                // Baselines the local clipboard hash, so text already on this device is not sent
                // just because a session started. The send time is set to now, so the timer's 500
                // ms gap applies from here.
                _lastLocalClipboardHash = await GetCurrentClipboardTextHashSafe();
                _lastRemoteClipboardHash = "";
                _lastClipboardSendMs = Environment.TickCount64;
                _lastRemoteClipboardRequestMs = 0;
                Interlocked.Exchange(ref _remoteClipboardPullUntilMs, 0);
                Interlocked.Exchange(ref _forceNextRemoteClipboardApply, 0);
                _clipboardTimer.Start();

                // A new session starts with remote input unblocked on this side.
                _remoteInputBlocked = false;
                UpdateBlockInputButton();

                HideKeyboard();
                // Requests the one automatic full refresh allowed for this connection.
                StartFullRefreshKick(nameof(WireEvents));
            });
        };

        // Every image event (tile, encoded frame or raw BGRA frame) also ends a pending
        // desktop-switch wait if its overlay is visible.
        _svc.OnTileImage += (x, y, w, h, img) =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _canvas.BlitTile(x, y, w, h, img);
                CompleteDesktopSwitchReconnectAfterFrame();
            });

        _svc.OnFrameImage += img =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _canvas.SetImageFrame(img);
                CompleteDesktopSwitchReconnectAfterFrame();
            });

        _svc.OnRawBgraFrame += (w, h, bgra) =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _canvas.SetRawBgraFrame(w, h, bgra);
                CompleteDesktopSwitchReconnectAfterFrame();
            });

        // Cursor reports are ignored until the remote size is known. After that they set the
        // touchpad's starting point.
        _svc.OnCursor += (x, y, visible) =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_svc.RemoteW <= 0 || _svc.RemoteH <= 0)
                    return;
                _curRx = x;
                _curRy = y;
                UpdateCursorLocalPosition(x, y, visible);
            });

        _svc.OnClipboardText += text =>
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await ApplyRemoteClipboardTextAsync(text);
            });

        // Every result is logged with line breaks flattened. A dialog appears only for the
        // temp-cleanup action or for any failure.
        _svc.OnRemoteSystemActionResult += (action, success, message) =>
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await global::elmetix.elog.log(elogPrefix, nameof(WireEvents),
                    $"Remote system action result action={action}, success={success}, message={message.Replace(Environment.NewLine, " | ")}",
                    false, nameof(WireEvents));

                if (action == RemoteSystemAction.CleanTempAdmin || !success)
                {
                    string text = action == RemoteSystemAction.CleanTempAdmin
                        ? (success ? "Temporary files cleanup completed." : "Temporary files cleanup failed.")
                        : "Remote action failed.";

                    await DisplayAlert(action == RemoteSystemAction.CleanTempAdmin ? "Clean TMP result" : "Remote action failed", text, "OK");
                }
            });

        // A session close always resets the file panel, the block state and the clipboard timer.
        // Then it either starts the desktop-switch loop or disconnects the service.
        _svc.OnSessionClosed += reason =>
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                _fileTransferPanel.ResetForSessionClose();
                _remoteInputBlocked = false;
                UpdateBlockInputButton();
                _clipboardTimer.Stop();

                if (IsDesktopSwitchReconnectExpected())
                {
                    SetStatus("WAIT - reconnecting after desktop switch");

                    await BeginDesktopSwitchReconnectAsync(
                        $"session closed: {reason}",
                        nameof(WireEvents));
                    return;
                }

                SetStatus("Session closed");
                await _svc.DisconnectAsync("SessionClosed");
            });

        // Touch events go through HandleCanvasTouchAsync, which serialises them with _inputLock.
        _canvas.OnTouch += async (vx, vy, kind) =>
        {
            await HandleCanvasTouchAsync(vx, vy, kind);
        };
    }

    /// <summary>
    /// Runs every 2 s while a session exists. The frame check wins over the activity check, and
    /// each needs a tick above 0, so nothing happens before the first frame or activity. Example: a
    /// last frame 181 s ago disconnects with FrameHardTimeout even if activity is recent; a frame
    /// 100 s ago with activity 95 s ago hits the 90 s activity limit.
    /// </summary>
    private async void FrameWatchdog_Tick(object sender, EventArgs e)
    {
        try
        {
            if (_svc.CurrentSid <= 0)
                return;

            long now = Environment.TickCount64;
            long lastActivity = _svc.LastActivityTick;
            long lastFrame = _svc.LastFrameTick;

            if (lastFrame > 0 && now - lastFrame > FrameHardTimeoutMs)
            {
                if (IsDesktopSwitchReconnectExpected())
                {
                    await BeginDesktopSwitchReconnectAsync(
                        "frame hard timeout during desktop switch",
                        nameof(FrameWatchdog_Tick));
                }
                else
                {
                    SetStatus("Remote screen stopped updating, disconnecting");
                    await _svc.DisconnectAsync("FrameHardTimeout");
                }
            }
            else if (lastActivity > 0 && now - lastActivity > 90000)
            {
                if (IsDesktopSwitchReconnectExpected())
                {
                    await BeginDesktopSwitchReconnectAsync(
                        "no activity during desktop switch",
                        nameof(FrameWatchdog_Tick));
                }
                else
                {
                    SetStatus("No activity for 90 seconds, disconnecting");
                    await _svc.DisconnectAsync("FrameWatchdog");
                }
            }
        }
        catch (Exception ex)
        {
            await global::elmetix.elog.log(elogPrefix, nameof(FrameWatchdog_Tick), ex.Message, false, nameof(FrameWatchdog_Tick));
        }
    }

    /// <summary>
    /// Sends local clipboard text only when it changed since the last send or remote write, and
    /// only when no session gap, apply, pull window or 500 ms spacing blocks it. Empty text is
    /// never sent.
    /// </summary>
    private async void ClipboardTimer_Tick(object sender, EventArgs e)
    {
        try
        {
            if (_svc.CurrentSid <= 0)
                return;

            if (Interlocked.CompareExchange(ref _clipboardApplyBusy, 0, 0) != 0)
                return;

            long now = Environment.TickCount64;
            if (now < Interlocked.Read(ref _remoteClipboardPullUntilMs))
                return;

            if (now - _lastClipboardSendMs < ClipboardMinSendIntervalMs)
                return;

            var textValue = await Clipboard.Default.GetTextAsync();
            if (string.IsNullOrEmpty(textValue))
                return;

            string hash = MakeHash(textValue);
            if (hash == _lastLocalClipboardHash)
                return;

            if (hash == _lastRemoteClipboardHash)
            {
                // This is the text that was just written from Windows.
                // Do not send it back immediately; accept it as resolved.
                _lastLocalClipboardHash = hash;
                return;
            }

            // The baseline and send time are updated only after a successful send. A failed send
            // is logged, and because the hash stays old, the next tick tries again.
            await _svc.SendClipboardTextAsync(textValue, "ClipboardTimer_SendLocal");
            _lastLocalClipboardHash = hash;
            _lastClipboardSendMs = now;
            UpdateBottomStatus();
        }
        catch (Exception ex)
        {
            await global::elmetix.elog.log(elogPrefix, nameof(ClipboardTimer_Tick), ex.Message, false, nameof(ClipboardTimer_Tick));
        }
    }

    /// <summary>
    /// Manual pull from the clipboard button; repeated presses within 1 s do nothing.
    /// </summary>
    private async Task RequestRemoteClipboardOnceAsync([System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        try
        {
            if (_svc.CurrentSid <= 0)
            {
                SetStatus("Clipboard: no session");
                return;
            }

            long now = Environment.TickCount64;
            if (now - _lastRemoteClipboardRequestMs < 1000)
                return;

            _lastRemoteClipboardRequestMs = now;

            // Short window after a Windows=>Android clipboard push. This avoids
            // immediately sending an Android=>Windows clipboard copy back to Windows.
            Interlocked.Exchange(ref _remoteClipboardPullUntilMs, now + 4000);

            // Explicit user action: accept the next Windows clipboard even if the
            // text hash matches the local Android clipboard.
            Interlocked.Exchange(ref _forceNextRemoteClipboardApply, 1);

            SetStatus("Clipboard: pulling from Windows");
            await _svc.RequestRemoteClipboardTextAsync(from);
            UpdateBottomStatus();
        }
        catch (Exception ex)
        {
            // On failure both flags are cleared, so the timer and the next remote text behave
            // normally again.
            Interlocked.Exchange(ref _remoteClipboardPullUntilMs, 0);
            Interlocked.Exchange(ref _forceNextRemoteClipboardApply, 0);
            await global::elmetix.elog.log(elogPrefix, from, ex.Message, false, nameof(RequestRemoteClipboardOnceAsync));
        }
    }

    /// <summary>
    /// Writes remote clipboard text locally unless it equals what is already there. Its hash is
    /// recorded as both remote and local, so the timer neither sends it back nor treats it as new.
    /// </summary>
    private async Task ApplyRemoteClipboardTextAsync(string text, [System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        try
        {
            // Empty remote text ends a pull without touching the local clipboard.
            if (string.IsNullOrEmpty(text))
            {
                Interlocked.Exchange(ref _remoteClipboardPullUntilMs, 0);
                Interlocked.Exchange(ref _forceNextRemoteClipboardApply, 0);
                return;
            }

            string hash = MakeHash(text);

            // The force flag is consumed by every non-empty text, whether or not that text is
            // applied.
            bool force = Interlocked.Exchange(ref _forceNextRemoteClipboardApply, 0) == 1;

            // Without a manual pull, text whose hash matches the local clipboard is skipped and
            // the pull window closes early.
            if (!force && hash == _lastLocalClipboardHash)
            {
                Interlocked.Exchange(ref _remoteClipboardPullUntilMs, 0);
                return;
            }

            Interlocked.Exchange(ref _clipboardApplyBusy, 1);
            await Clipboard.Default.SetTextAsync(text);
            _lastRemoteClipboardHash = hash;
            _lastLocalClipboardHash = hash;
            // Counts as a send for the 500 ms gap, so the timer waits before reading the clipboard
            // again.
            _lastClipboardSendMs = Environment.TickCount64;
            Interlocked.Exchange(ref _remoteClipboardPullUntilMs, 0);
            SetStatus($"Clipboard: copied from Windows, chars={text.Length}");
            UpdateBottomStatus();
        }
        catch (Exception ex)
        {
            Interlocked.Exchange(ref _remoteClipboardPullUntilMs, 0);
            Interlocked.Exchange(ref _forceNextRemoteClipboardApply, 0);
            await global::elmetix.elog.log(elogPrefix, from, ex.Message, false, nameof(ApplyRemoteClipboardTextAsync));
        }
        finally
        {
            // The busy flag stays set for 200 ms after the write, even after a failure, which
            // keeps the timer off the clipboard meanwhile.
            await Task.Delay(200);
            Interlocked.Exchange(ref _clipboardApplyBusy, 0);
        }
    }

    /// <summary>
    /// Returns the clipboard hash, or an empty string for empty text or any read error. An empty
    /// string never equals a real hash, since every hash contains a colon.
    /// </summary>
    private static async Task<string> GetCurrentClipboardTextHashSafe()
    {
        try
        {
            string value = await Clipboard.Default.GetTextAsync();
            return string.IsNullOrEmpty(value) ? "" : MakeHash(value);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Length-prefixed 64-bit hash that xors each UTF-16 code unit into the value and then
    /// multiplies, in unchecked arithmetic so the product wraps. A five-character text gives "5:"
    /// followed by 16 upper-case hex digits; the prefix separates texts of different lengths whose
    /// hashes happen to agree.
    /// </summary>
    private static string MakeHash(string text)
    {
        unchecked
        {
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= 1099511628211UL;
            }
            return text.Length + ":" + hash.ToString("X16");
        }
    }

    /// <summary>
    /// Turns canvas touches, given in view coordinates, into relative touchpad input. Pressed
    /// resets the gesture and starts the hold and long-press watchers; Moved sends scaled cursor
    /// moves or starts a hold-left drag; Released ends a drag or sends a click. The lock is taken
    /// before the session check, so every touch waits for the previous one to finish.
    /// </summary>
    private async Task HandleCanvasTouchAsync(float vx, float vy, CanvasTouchKind kind, [System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        await _inputLock.WaitAsync();
        try
        {
            // Never connects; with no live session it only writes a throttled log entry.
            await EnsureInteractiveSessionAsync(from);

            // Without a session, remote size or a laid-out view, touches are dropped, including
            // Pressed, so no gesture state is kept for them.
            if (_svc.CurrentSid <= 0)
                return;

            if (_svc.RemoteW <= 0 || _svc.RemoteH <= 0)
                return;

            if (_viewW <= 1 || _viewH <= 1)
                return;

            if (kind == CanvasTouchKind.Pressed)
            {
                _tpDown = true;
                _tpMoved = false;
                _tpLongRightSent = false;
                _tpDownMs = Environment.TickCount64;
                _tpStartVx = vx;
                _tpStartVy = vy;
                _tpLastVx = vx;
                _tpLastVy = vy;
                _tpSumAbsMove = 0;
                _tpLeftHoldReady = false;
                _tpLeftDragActive = false;
                _tpLeftHoldReadyMs = 0;

                // Both watchers run on the thread pool and read the gesture fields set just above.
                StartHoldLeftWatcher(vx, vy, nameof(HandleCanvasTouchAsync));
                StartLongPressRightClickWatcher(vx, vy, nameof(HandleCanvasTouchAsync));
                return;
            }

            if (kind == CanvasTouchKind.Moved)
            {
                if (!_tpDown)
                    return;

                // Step since the previous move, in view pixels.
                float dvx = vx - _tpLastVx;
                float dvy = vy - _tpLastVy;

                _tpLastVx = vx;
                _tpLastVy = vy;
                _tpSumAbsMove += Math.Abs(dvx) + Math.Abs(dvy);

                float totalX = vx - _tpStartVx;
                float totalY = vy - _tpStartVy;
                float distFromStart = MathF.Sqrt(totalX * totalX + totalY * totalY);

                // Hold-left drag: once the hold watcher has marked ready, leaving the 10 px slop
                // presses the left button at the current remote cursor and stops the right-click
                // watcher.
                if (_tpLeftHoldReady && distFromStart > HoldLeftDragStartSlopPx && !_tpLeftDragActive)
                {
                    _tpLeftDragActive = true;
                    _tpMoved = true;

                    CancelLongPressRightClickWatcher();

                    await _svc.SendMouseButtonAsync(_curRx, _curRy, 1, true, "HoldLeftDown");

                    MainThread.BeginInvokeOnMainThread(() => SetStatus("Hold left"));
                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        $"Hold left down at {_curRx},{_curRy}",
                        false,
                        nameof(HandleCanvasTouchAsync));
                }

                // Moving past the tap slop, or jittering more than 18 px in total, marks the
                // gesture as moved. Outside a drag this stops both watchers and clears hold
                // readiness, so e.g. a 15 px slide before 360 ms is just a cursor move.
                if (distFromStart > TapSlopPx || _tpSumAbsMove > CancelTapMovePx)
                {
                    _tpMoved = true;

                    if (!_tpLeftDragActive)
                    {
                        CancelHoldLeftWatcher();
                        CancelLongPressRightClickWatcher();
                    }
                }

                long now = Environment.TickCount64;
                // Moves are throttled to about one every 16 ms. A skipped step takes back its update
                // of _tpLastVx/_tpLastVy and of the move sum above, so its distance is added to the
                // next move instead of being lost.
                if (now - _lastMoveMs < 16)
                {
                    _tpLastVx -= dvx;
                    _tpLastVy -= dvy;
                    _tpSumAbsMove -= Math.Abs(dvx) + Math.Abs(dvy);
                    return;
                }

                _lastMoveMs = now;

                // Scales the view step to remote pixels and applies the gain. Example: a 1920x1080
                // remote screen on a 960x540 view with a step of (10,10) gives dx =
                // round(10*2*0.45) = 9 and dy = round(10*2*0.78) = 16.
                int dx = (int)MathF.Round(dvx * (_svc.RemoteW / (float)_viewW) * TouchpadGainX);
                int dy = (int)MathF.Round(dvy * (_svc.RemoteH / (float)_viewH) * TouchpadGainY);

                if (Math.Abs(dx) < MoveMinPx && Math.Abs(dy) < MoveMinPx)
                    return;

                // Clamped to the remote screen, e.g. x 1915 plus 9 on a 1920-wide screen stops at
                // 1919.
                _curRx = Math.Clamp(_curRx + dx, 0, _svc.RemoteW - 1);
                _curRy = Math.Clamp(_curRy + dy, 0, _svc.RemoteH - 1);

                await _svc.SendMouseMoveAsync(_curRx, _curRy, true, nameof(HandleCanvasTouchAsync));

                // The local cursor follows at once, without waiting for the remote cursor report.
                MainThread.BeginInvokeOnMainThread(() =>
                    UpdateCursorLocalPosition(_curRx, _curRy, true));

                // The drag status text is refreshed at most every 350 ms.
                if (_tpLeftDragActive && now - _lastHoldLeftStatusMs > HoldLeftStatusDebounceMs)
                {
                    _lastHoldLeftStatusMs = now;
                    MainThread.BeginInvokeOnMainThread(() => SetStatus("Hold left drag"));
                }

                return;
            }

            if (kind == CanvasTouchKind.Released ||
                kind == CanvasTouchKind.Cancelled)
            {
                bool released = kind == CanvasTouchKind.Released;

                // Release and cancel both stop the watchers. A drag in progress ends with a
                // left-button up in either case, so the remote button is not left down.
                _tpDown = false;
                CancelHoldLeftWatcher();
                CancelLongPressRightClickWatcher();

                // Hold left / drag
                if (_tpLeftDragActive)
                {
                    _tpLeftDragActive = false;

                    try
                    {
                        await _svc.SendMouseButtonAsync(_curRx, _curRy, 1, false, "HoldLeftUp");

                        RequestInputRefresh("HoldLeftDrag");

                        MainThread.BeginInvokeOnMainThread(() => UpdateBottomStatus());

                        await global::elmetix.elog.log(
                            elogPrefix,
                            from,
                            $"Hold left up at {_curRx},{_curRy}",
                            false,
                            nameof(HandleCanvasTouchAsync));
                    }
                    catch (Exception ex)
                    {
                        await global::elmetix.elog.log(
                            elogPrefix,
                            from,
                            "HoldLeftUp ex: " + ex.Message,
                            false,
                            nameof(HandleCanvasTouchAsync));
                    }

                    return;
                }

                // A cancelled touch never clicks, and neither does a press that already sent the
                // long-press right click.
                if (!released)
                    return;

                if (_tpLongRightSent)
                    return;

                long upMs = Environment.TickCount64;
                long heldMs = upMs - _tpDownMs;
                float totalX = vx - _tpStartVx;
                float totalY = vy - _tpStartVy;
                float totalDist = MathF.Sqrt(totalX * totalX + totalY * totalY);

                // Example: released after 200 ms, 5 px from the start and never marked moved is a
                // tap; after 300 ms, or 20 px away, it is not.
                bool tapLike =
                    !_tpMoved && heldMs <= TapMaxMs && totalDist <= TapSlopPx;

                if (!tapLike)
                    return;

                // Double tap means up within 420 ms and 28 px of the previous tap. Each tap still
                // sends its own full left click, so the remote side receives two clicks.
                bool isDoubleTap =
                    upMs - _lastTapTick <= DoubleTapMaxMs &&
                    Distance(vx, vy, _lastTapVx, _lastTapVy) <= DoubleTapSlopPx;

                _lastTapTick = upMs;
                _lastTapVx = vx;
                _lastTapVy = vy;

                await SendLeftClickAsync(isDoubleTap ? "DoubleTap" : "Tap");
                RequestInputRefresh(isDoubleTap ? "DoubleTap" : "Tap");

                if (isDoubleTap)
                    SetStatus("Double click");
            }
        }
        catch (Exception ex)
        {
            // A failed send ends this touch's handling; the touch handler that awaits this is
            // async void.
            await global::elmetix.elog.log(elogPrefix, from, ex.Message, false, nameof(HandleCanvasTouchAsync));
        }
        finally
        {
            _inputLock.Release();
        }
    }

    private static float Distance(float ax, float ay, float bx, float by)
    {
        float dx = ax - bx;
        float dy = ay - by;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Replaces any earlier watcher, waits 360 ms on the thread pool, then marks hold-left ready if
    /// the finger is still down and unmoved. The start comparison drops a stale watcher whose
    /// gesture was replaced by a press more than 14 px away.
    /// </summary>
    private void StartHoldLeftWatcher(float startVx, float startVy, [System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        CancelHoldLeftWatcher();

        var cts = new CancellationTokenSource();
        _tpLeftHoldCts = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(HoldLeftReadyMs, cts.Token);

                if (cts.IsCancellationRequested)
                    return;

                if (!_tpDown || _tpMoved || _tpLongRightSent || _tpLeftDragActive)
                    return;

                if (Distance(_tpStartVx, _tpStartVy, startVx, startVy) > TapSlopPx)
                    return;

                _tpLeftHoldReady = true;
                _tpLeftHoldReadyMs = Environment.TickCount64;

                MainThread.BeginInvokeOnMainThread(() => SetStatus("Hold left ready"));
            }
            catch (OperationCanceledException)
            {
                // expected
            }
            catch (Exception ex)
            {
                await global::elmetix.elog.log(elogPrefix, from, ex.Message, false, nameof(StartHoldLeftWatcher));
            }
        });
    }

    /// <summary>
    /// Cancelling also clears readiness, so any move, release or new press makes the hold start
    /// from scratch. Exceptions from Cancel are swallowed, so cleanup paths can call this freely.
    /// </summary>
    private void CancelHoldLeftWatcher()
    {
        try
        {
            _tpLeftHoldCts?.Cancel();
        }
        catch
        {
        }

        _tpLeftHoldCts = null;
        _tpLeftHoldReady = false;
        _tpLeftHoldReadyMs = 0;
    }

    /// <summary>
    /// After 650 ms of an unmoved press, sends right button (2) down and up at the current remote
    /// cursor and sets _tpLongRightSent, so the release sends no tap. It still fires when hold-left
    /// became ready at 360 ms, because readiness does not set _tpMoved, and it then cancels the
    /// hold watcher.
    /// </summary>
    private void StartLongPressRightClickWatcher(float startVx, float startVy, [System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        CancelLongPressRightClickWatcher();

        var cts = new CancellationTokenSource();
        _tpLongPressCts = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(LongPressRightClickMs, cts.Token);

                if (cts.IsCancellationRequested)
                    return;

                if (!_tpDown || _tpMoved || _tpLongRightSent || _tpLeftDragActive)
                    return;

                if (Distance(_tpStartVx, _tpStartVy, startVx, startVy) > TapSlopPx)
                    return;

                _tpLongRightSent = true;

                CancelHoldLeftWatcher();

                await _svc.SendMouseButtonAsync(_curRx, _curRy, 2, true, "LongPressRightDown");
                await _svc.SendMouseButtonAsync(_curRx, _curRy, 2, false, "LongPressRightUp");

                RequestInputRefresh("LongPressRightClick");
                MainThread.BeginInvokeOnMainThread(() => SetStatus("Right click"));

                await global::elmetix.elog.log(
                    elogPrefix,
                    from,
                    $"Right click at {_curRx},{_curRy}",
                    false,
                    nameof(StartLongPressRightClickWatcher));
            }
            catch (OperationCanceledException)
            {
                // expected
            }
            catch (Exception ex)
            {
                await global::elmetix.elog.log(elogPrefix, from, ex.Message, false, nameof(StartLongPressRightClickWatcher));
            }
        });
    }

    private void CancelLongPressRightClickWatcher()
    {
        try
        {
            _tpLongPressCts?.Cancel();
        }
        catch
        {
        }

        _tpLongPressCts = null;
    }

    /// <summary>
    /// Left button (1) down then up at the current remote cursor, tagged with the caller's name
    /// plus Down or Up.
    /// </summary>
    private async Task SendLeftClickAsync(string from)
    {
        await _svc.SendMouseButtonAsync(_curRx, _curRy, 1, true, from + "Down");
        await _svc.SendMouseButtonAsync(_curRx, _curRy, 1, false, from + "Up");
    }

    /// <summary>
    /// Sends one full-screen refresh request 350 ms after session accept, at most once per
    /// connection. The flag is reset by ReconnectSessionAsync and the desktop-switch reconnect.
    /// </summary>
    private void StartFullRefreshKick([System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        // Exchange makes the check-and-set atomic, so two accept events for one connection cannot
        // both schedule a refresh.
        if (Interlocked.Exchange(ref _fullRefreshKickStarted, 1) == 1)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                // The delay reuses HoldLeftStatusDebounceMs (350 ms), and the request uses the
                // quality current when the delay ends.
                await Task.Delay(HoldLeftStatusDebounceMs);
                await _svc.RequestFullRefreshAsync(_jpegQuality, "FullRefreshKick");
                await global::elmetix.elog.log(elogPrefix, from,
                    $"Single full refresh kick sent, quality={_jpegQuality}",
                    false, nameof(StartFullRefreshKick));
            }
            catch (Exception ex)
            {
                await global::elmetix.elog.log(elogPrefix, from, ex.Message, false, nameof(StartFullRefreshKick));
            }
        });
    }

    /// <summary>
    /// Places the 12x16 cursor glyph one unit up and to the left of the mapped point. Nothing
    /// changes when the canvas cannot map the remote point.
    /// </summary>
    private void UpdateCursorLocalPosition(int rx, int ry, bool visible)
    {
        if (_cursor is null)
            return;

        if (_svc.RemoteW <= 0 || _svc.RemoteH <= 0)
            return;

        if (!_canvas.TryMapRemoteToView(rx, ry, _svc.RemoteW, _svc.RemoteH, out float vx, out float vy))
            return;

        _cursor.IsVisible = visible;
        AbsoluteLayout.SetLayoutBounds(_cursor, new Rect(vx - 1, vy - 1, 12, 16));
    }

    /// <summary>
    /// Refresh button handler. Unlike RequestFrameRefreshAsync it has no session or busy check, and
    /// always tries the request.
    /// </summary>
    private async Task KickFullRefreshOnceAsync(string from)
    {
        try
        {
            await _svc.RequestFullRefreshAsync(_jpegQuality, from + "_full");
            SetStatus($"Refresh requested, quality {_jpegQuality}");
        }
        catch (Exception ex)
        {
            await global::elmetix.elog.log(elogPrefix, from, ex.Message, false, nameof(KickFullRefreshOnceAsync));
        }
    }

    /// <summary>
    /// Only writes a "Started" log entry tagged with the caller; no refresh request is sent.
    /// </summary>
    private static void RequestInputRefresh(string from)
    {
        _ = global::elmetix.elog.log(elogPrefix, from, "Started", false, nameof(RequestInputRefresh));
    }

    /// <summary>
    /// Session-gated refresh with a busy flag, so overlapping calls send a single request.
    /// </summary>
    private async Task RequestFrameRefreshAsync([System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        if (_svc.CurrentSid <= 0)
            return;

        if (Interlocked.Exchange(ref _frameRefreshBusy, 1) != 0)
            return;

        try
        {
            await _svc.RequestFullRefreshAsync(_jpegQuality, from + "_frameRefresh");
            SetStatus("Frame refresh requested");
        }
        catch (Exception ex)
        {
            await global::elmetix.elog.log(elogPrefix, from, "ex: " + ex.Message, false, nameof(RequestFrameRefreshAsync));
        }
        finally
        {
            Interlocked.Exchange(ref _frameRefreshBusy, 0);
        }
    }

    /// <summary>
    /// Virtual key 13 (Enter) down then up; nothing is sent without a session.
    /// </summary>
    private async Task SendEnterAsync([System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        try
        {
            await EnsureInteractiveSessionAsync(from);

            if (_svc.CurrentSid <= 0)
                return;

            await _svc.SendKeyAsync(13, true, from + "_Down");
            await _svc.SendKeyAsync(13, false, from + "_Up");
            RequestInputRefresh(from);
            SetStatus("ENTER sent");
        }
        catch (Exception ex)
        {
            await global::elmetix.elog.log(elogPrefix, from, ex.Message, false, nameof(SendEnterAsync));
        }
    }

    private async void OnKbCompleted(object sender, EventArgs e)
    {
        await SendEnterAsync("OnKbCompleted");
    }

    /// <summary>
    /// Diffs the hidden entry's text. An appended suffix is sent as text, a shortened prefix as one
    /// Backspace (0x08) down/up per removed character, and any other edit clears the entry without
    /// sending. Example: "hel" to "hello" sends "lo"; "hello" to "he" sends three Backspaces;
    /// "hello" to "help" clears the entry.
    /// </summary>
    private async void OnKbTextChanged(object sender, TextChangedEventArgs e)
    {
        // Without a session nothing is sent and _kbPrev is not updated.
        if (_svc.CurrentSid <= 0)
            return;

        if (_kbInternalSet)
            return;

        string newText = e.NewTextValue ?? "";
        string oldText = e.OldTextValue ?? _kbPrev;

        _kbPrev = newText;

        try
        {
            if (newText.Length > oldText.Length && newText.StartsWith(oldText, StringComparison.Ordinal))
            {
                string added = newText[oldText.Length..];
                if (!string.IsNullOrEmpty(added))
                    await _svc.SendTextAsync(added, nameof(OnKbTextChanged));
                return;
            }

            if (newText.Length < oldText.Length && oldText.StartsWith(newText, StringComparison.Ordinal))
            {
                int backs = oldText.Length - newText.Length;
                for (int i = 0; i < backs; i++)
                {
                    await _svc.SendKeyAsync(0x08, true, nameof(OnKbTextChanged));
                    await _svc.SendKeyAsync(0x08, false, nameof(OnKbTextChanged));
                }
                return;
            }
        }
        catch (Exception ex)
        {
            await global::elmetix.elog.log(elogPrefix, nameof(OnKbTextChanged), ex.Message, false, nameof(OnKbTextChanged));
            return;
        }

        // Reached only for edits that are neither a pure append nor a pure delete. The flag makes
        // the TextChanged raised by this reset return early.
        try
        {
            _kbInternalSet = true;
            if (_kbEntry is not null)
                _kbEntry.Text = "";
            _kbPrev = "";
        }
        finally
        {
            _kbInternalSet = false;
        }
    }

    /// <summary>
    /// Asks for confirmation before sending RebootNow; the session check runs before the dialog.
    /// </summary>
    private async void RebootButton_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (!HasActiveSession("Reboot"))
                return;

            bool ok = await DisplayAlert(
                "Reboot remote computer",
                "Restart the remote computer now?",
                "Reboot",
                "Cancel");

            if (!ok)
                return;

            await SendRemoteSystemActionAsync(RemoteSystemAction.RebootNow, nameof(RebootButton_Clicked));
        }
        catch (Exception ex)
        {
            SetStatus("Reboot failed");
            await global::elmetix.elog.log(elogPrefix, nameof(RebootButton_Clicked), ex.ToString(), false, nameof(RebootButton_Clicked));
        }
    }

    /// <summary>
    /// Toggles remote local-input blocking. The local flag and the button change only after the
    /// send succeeds, so a failure leaves them showing the old state.
    /// </summary>
    private async void BlockInputButton_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (!HasActiveSession("Block input"))
                return;

            bool nextState = !_remoteInputBlocked;

            await _svc.SendInputBlockAsync(nextState, nameof(BlockInputButton_Clicked));

            _remoteInputBlocked = nextState;
            UpdateBlockInputButton();

            SetStatus(nextState ? "Remote local input blocked" : "Remote local input unblocked");
        }
        catch (Exception ex)
        {
            SetStatus("Could not change remote input state");
            await global::elmetix.elog.log(elogPrefix, nameof(BlockInputButton_Clicked), ex.ToString(), false, nameof(BlockInputButton_Clicked));
        }
    }

    /// <summary>
    /// Saved quality (default 20), rounded to a step of 5 within 5..100. A Preferences failure also
    /// gives 20.
    /// </summary>
    private static int LoadJpegQuality()
    {
        try
        {
            return NormalizeJpegQuality(Preferences.Default.Get(JpegQualityPreferenceKey, 20));
        }
        catch
        {
            return 20;
        }
    }

    /// <summary>
    /// Action sheet with the quality entry first, followed by tool actions and admin-script
    /// actions. The chosen label is matched back with an ordinal comparison, so with duplicate
    /// labels the first wins.
    /// </summary>
    private async void ToolsButton_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (!HasActiveSession("Tools"))
                return;

            string qualityTitle = $"Quality / speed: {_jpegQuality}";

            var toolActions = RemoteAdminProtocol.GetToolActions();
            var scriptActions = RemoteAdminProtocol.GetAdminScriptActions();
            var actions = toolActions.Concat(scriptActions).ToArray();

            string[] buttons = new[] { qualityTitle }
                .Concat(actions.Select(x => x.Label))
                .ToArray();

            string selected = await DisplayActionSheet(
                "Remote tools",
                "Cancel",
                null,
                buttons);

            if (string.IsNullOrWhiteSpace(selected) || selected == "Cancel")
                return;

            // The quality entry's text includes the current value, so it is matched by prefix.
            if (selected.StartsWith("Quality / speed: ", StringComparison.Ordinal))
            {
                await ShowQualitySelectionAsync(nameof(ToolsButton_Clicked));
                return;
            }

            int index = Array.FindIndex(actions, x =>
                string.Equals(x.Label, selected, StringComparison.Ordinal));

            if (index < 0 || index >= actions.Length)
                return;

            await SendRemoteSystemActionAsync(actions[index].Action, nameof(ToolsButton_Clicked));
        }
        catch (Exception ex)
        {
            SetStatus("Remote tool action failed");
            await global::elmetix.elog.log(elogPrefix, nameof(ToolsButton_Clicked), ex.ToString(), false, nameof(ToolsButton_Clicked));
        }
    }


    /// <summary>
    /// CompareExchange allows one dialog at a time. The choices are 5, 20, 40 and 100; Cancel or a
    /// dismissed sheet fails int.TryParse and changes nothing.
    /// </summary>
    private async Task ShowQualitySelectionAsync([System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        if (Interlocked.CompareExchange(ref _qualityDialogBusy, 1, 0) != 0)
            return;

        try
        {
            string[] values = { "5", "20", "40", "100" };
            string selected = await DisplayActionSheet(
                $"Quality: {_jpegQuality}",
                "Cancel",
                null,
                values);

            if (!int.TryParse(selected, out int newQuality))
                return;

            newQuality = NormalizeJpegQuality(newQuality);
            _jpegQuality = newQuality;
            // A failed save is ignored; the value still applies to this page.
            try { Preferences.Default.Set(JpegQualityPreferenceKey, _jpegQuality); } catch { }
            UpdateQualityUi();

            // If we are already connected, do not request a manual full refresh here.
            // A quality change only affects future frames and must not create a
            // second/third image-recovery path.
            if (_svc.CurrentSid > 0 && _svc.IsConnected)
            {
                await _svc.SendJpegQualityAsync(_jpegQuality, from);
                SetStatus($"JPEG quality set to {_jpegQuality}");
            }
            else
            {
                SetStatus($"JPEG quality {_jpegQuality} selected; it will be used after connect");
            }

            await global::elmetix.elog.log(elogPrefix, from, $"JPEG quality selected={_jpegQuality}", false, nameof(ShowQualitySelectionAsync));
        }
        catch (Exception ex)
        {
            SetStatus("Could not change image quality");
            await global::elmetix.elog.log(elogPrefix, from, ex.ToString(), false, nameof(ShowQualitySelectionAsync));
        }
        finally
        {
            Interlocked.Exchange(ref _qualityDialogBusy, 0);
        }
    }

    /// <summary>
    /// Clamps to 5..100 and rounds to the nearest multiple of 5, with remainders 1-2 going down and
    /// 3-4 going up: 22 gives 20, 23 gives 25, 3 gives 5 and 150 gives 100.
    /// </summary>
    private static int NormalizeJpegQuality(int quality)
    {
        quality = Math.Clamp(quality, 5, 100);
        int remainder = quality % 5;
        if (remainder == 0)
            return quality;
        if (remainder < 3)
            return quality - remainder;
        return quality + (5 - remainder);
    }

    /// <summary>
    /// Shows the current quality on the Q button, e.g. "Q40".
    /// </summary>
    private void UpdateQualityUi()
    {
        if (_qualityButton is not null)
            _qualityButton.Text = $"Q{_jpegQuality}";
        if (_refreshButton is not null)
            _refreshButton.Text = "Refresh screen";
    }


    /// <summary>
    /// Every remote system action passes the same session check first; the status then names the
    /// enum value sent.
    /// </summary>
    private async Task SendRemoteSystemActionAsync(RemoteSystemAction action, [System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        if (!HasActiveSession(action.ToString()))
            return;

        await _svc.SendRemoteSystemActionAsync(action, from);
        SetStatus("Remote action sent: " + action.ToString());
    }

    /// <summary>
    /// An active session means a positive session id and a connected service; otherwise the status
    /// names the action that lacked one.
    /// </summary>
    private bool HasActiveSession(string actionName)
    {
        if (_svc.CurrentSid > 0 && _svc.IsConnected)
            return true;

        SetStatus(actionName + ": no active remote session");
        return false;
    }

    private void UpdateBlockInputButton()
    {
        if (_blockInputButton is null)
            return;

        _blockInputButton.Text = _remoteInputBlocked ? RemoteAdminProtocol.UnblockLabel : RemoteAdminProtocol.BlockLabel;
        _blockInputButton.BackgroundColor = _remoteInputBlocked
            ? Color.FromArgb("#AA7A2020")
            : Color.FromArgb("#AA303030");
    }

    /// <summary>
    /// Sends an unblock only if this side set the block and a session id exists. The local flag is
    /// cleared whether the send worked or not.
    /// </summary>
    private async Task UnblockRemoteInputBeforeDisconnectAsync(string from)
    {
        if (!_remoteInputBlocked || _svc.CurrentSid <= 0)
            return;

        try
        {
            await _svc.SendInputBlockAsync(false, from);
        }
        catch (Exception ex)
        {
            await global::elmetix.elog.log(elogPrefix, from, "Remote input unblock before disconnect failed: " + ex.Message, false, nameof(UnblockRemoteInputBeforeDisconnectAsync));
        }
        finally
        {
            _remoteInputBlocked = false;
            UpdateBlockInputButton();
        }
    }


    /// <summary>
    /// Toggles by the entry's focus: a focused entry hides the keyboard, otherwise it is shown.
    /// </summary>
    private void KeyboardButton_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_kbEntry is null)
                return;

            if (_kbEntry.IsFocused)
                HideKeyboard();
            else
                ShowKeyboardFromButton();
        }
        catch
        {
        }
    }

    private void ShowKeyboardFromButton()
    {
        try
        {
            if (_kbEntry is null)
                return;

            ApplyKeyboardViewport(true);
            _kbEntry.Focus();

            // Niektore systemowe klawiatury Android/MAUI potrzebuja ponownego Focus() po animacji.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await Task.Delay(150);
                    ApplyKeyboardViewport(true);
                    _kbEntry.Focus();
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unfocusing lowers the soft keyboard, and the viewport is reset directly rather than waiting
    /// for the Unfocused event.
    /// </summary>
    private void HideKeyboard()
    {
        try
        {
            _kbEntry?.Unfocus();
            ApplyKeyboardViewport(false);
        }
        catch
        {
        }
    }


    /// <summary>
    /// Tells the canvas to leave room for the keyboard, sized as the toolbar height plus 4 with a
    /// floor of 72. A toolbar not yet laid out (NaN, infinite or not positive) counts as 72.
    /// Examples: toolbar 61 gives 72, toolbar 80 gives 84, and hidden gives 0.
    /// </summary>
    private void ApplyKeyboardViewport(bool visible)
    {
        Interlocked.Exchange(ref _keyboardViewportVisible, visible ? 1 : 0);
        double keyboardHeight = _toolbar?.Height ?? 0;
        if (double.IsNaN(keyboardHeight) || double.IsInfinity(keyboardHeight) || keyboardHeight <= 0)
            keyboardHeight = 72;
        double normalizedHeight = visible ? Math.Max(72, keyboardHeight + 4) : 0;
        _canvas.SetKeyboardViewport(visible, normalizedHeight);
    }

    /// <summary>
    /// Trims spaces and single or double quotes from both ends, then lower-cases; e.g. " 'Bob' "
    /// becomes "bob".
    /// </summary>
    private static string NormalizeLoginIdentityPart(string value)
    {
        value = (value ?? "").Trim().Trim('\'', '"').Trim();
        return value.ToLowerInvariant();
    }

    private static bool IsMachineLoginIdentity(string login)
    {
        var value = (login ?? "").Trim();
        var at = value.LastIndexOf('@');
        if (at <= 0 || at >= value.Length - 1)
            return false;

        var user = NormalizeLoginIdentityPart(value[..at]).TrimEnd('$');
        var machine = NormalizeLoginIdentityPart(value[(at + 1)..]).TrimEnd('$');

        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(machine))
            return false;

        // Lock-screen/sender login states after Switch User, for example:
        //   NO-USER@MACHINE
        //   USER@MACHINE$
        // These differ from the stable Remote ID strings resolved by the API.
        return user.Equals("no-user", StringComparison.OrdinalIgnoreCase) ||
               user.Equals(machine, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the armed flag and logs the reason with the last seen login. The flag stays set until a
    /// frame ends the switch, the loop gives up, or the reconnect is cancelled.
    /// </summary>
    private void ArmDesktopSwitchReconnect(string reason, [System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        Interlocked.Exchange(ref _desktopSwitchReconnectArmed, 1);

        _ = global::elmetix.elog.log(
            elogPrefix,
            from,
            "Desktop-switch reconnect armed reason=" +
            reason +
            ", login=" +
            _lastObservedTargetLogin,
            false,
            nameof(ArmDesktopSwitchReconnect));
    }

    /// <summary>
    /// A manual close always wins. Otherwise a switch is expected while the last login looks like a
    /// machine identity or the flag is armed.
    /// </summary>
    private bool IsDesktopSwitchReconnectExpected()
    {
        if (Interlocked.CompareExchange(ref _manualDisconnectRequested, 0, 0) != 0)
            return false;

        return IsMachineLoginIdentity(_lastObservedTargetLogin) ||
               Interlocked.CompareExchange(ref _desktopSwitchReconnectArmed, 0, 0) != 0;
    }

    /// <summary>
    /// Also hides the cursor overlay. The flag tells image events that a switch wait is on screen.
    /// </summary>
    private void ShowDesktopSwitchOverlay(string text)
    {
        _desktopSwitchOverlayText.Text = string.IsNullOrWhiteSpace(text)
            ? "WAIT..."
            : text;

        _desktopSwitchOverlay.IsVisible = true;

        if (_cursor is not null)
            _cursor.IsVisible = false;

        Interlocked.Exchange(ref _desktopSwitchOverlayVisible, 1);
    }

    private void HideDesktopSwitchOverlay()
    {
        _desktopSwitchOverlay.IsVisible = false;
        Interlocked.Exchange(ref _desktopSwitchOverlayVisible, 0);
        UpdateBottomStatus();
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps the loop's continuation off the thread that completes
    /// the signal inside the lock.
    /// </summary>
    private void ResetDesktopSwitchSessionAcceptedSignal()
    {
        lock (_desktopSwitchSessionSignalLock)
        {
            _desktopSwitchSessionAcceptedSignal =
                new TaskCompletionSource<int>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// Read under the same lock as the reset, so the loop gets the source created for its current
    /// attempt.
    /// </summary>
    private Task<int> GetDesktopSwitchSessionAcceptedTask()
    {
        lock (_desktopSwitchSessionSignalLock)
        {
            return _desktopSwitchSessionAcceptedSignal.Task;
        }
    }

    /// <summary>
    /// TrySetResult ignores a second acceptance for the same attempt.
    /// </summary>
    private void SignalDesktopSwitchSessionAccepted(int sid)
    {
        lock (_desktopSwitchSessionSignalLock)
        {
            _desktopSwitchSessionAcceptedSignal.TrySetResult(sid);
        }
    }

    /// <summary>
    /// Every caller re-arms and re-shows the overlay, but the busy flag lets only one loop run. The
    /// previous token source is cancelled and disposed before a new one is made. The loop runs on
    /// the thread pool, and the returned task is already complete.
    /// </summary>
    private Task BeginDesktopSwitchReconnectAsync(
        string reason,
        [System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        if (Interlocked.CompareExchange(ref _manualDisconnectRequested, 0, 0) != 0)
            return Task.CompletedTask;

        ArmDesktopSwitchReconnect(reason, from);

        ShowDesktopSwitchOverlay("WAIT...\nReconnecting after Windows login");
        SetStatus("WAIT - reconnecting");

        if (Interlocked.CompareExchange(ref _desktopSwitchReconnectBusy, 1, 0) != 0)
            return Task.CompletedTask;

        try
        {
            _desktopSwitchReconnectCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _desktopSwitchReconnectCts?.Dispose();
        }
        catch
        {
        }

        _desktopSwitchReconnectCts = new CancellationTokenSource();
        var token = _desktopSwitchReconnectCts.Token;

        _ = Task.Run(
            () => DesktopSwitchReconnectLoopAsync(reason, token, from),
            CancellationToken.None);

        return Task.CompletedTask;
    }

    /// <summary>
    /// The deadline is fixed on entry. Example with instant connects that are never accepted:
    /// attempts start near 1.2, 25.0, 48.8, 72.6 and 96.4 s (each a 22 s wait plus a 1.8 s pause).
    /// The next check, at about 120.2 s, is past 120 s, so five attempts run.
    /// </summary>
    private async Task DesktopSwitchReconnectLoopAsync(
        string reason,
        CancellationToken ct,
        [System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        int attempt = 0;
        long deadline = Environment.TickCount64 + DesktopSwitchReconnectWindowMs;

        try
        {
            // The sender could already have lost its control connection while
            // WinLogon was taking over the desktop. Clean the stale client
            // object first instead of waiting for a socket/network exception.
            try
            {
                await _svc.DisconnectAsync("DesktopSwitchReconnectLoopAsync");
            }
            catch
            {
            }

            await Task.Delay(DesktopSwitchReconnectInitialDelayMs, ct);

            while (!ct.IsCancellationRequested && Environment.TickCount64 <= deadline)
            {
                // A close in progress stops the loop before the next attempt.
                if (Interlocked.CompareExchange(ref _manualDisconnectRequested, 0, 0) != 0)
                    return;

                attempt++;

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ShowDesktopSwitchOverlay(
                        $"WAIT...\nReconnecting... attempt {attempt}");

                    SetStatus($"WAIT - reconnect attempt {attempt}");
                });

                // Wait for the sender-accepted event, not just a connected
                // transport or an old someIdle/HELLO timestamp. This prevents a
                // stream that was still warming up on the lock screen from being
                // treated as already successful.
                ResetDesktopSwitchSessionAcceptedSignal();
                // Each attempt is a new connection, which gets its own full refresh once accepted.
                Interlocked.Exchange(ref _fullRefreshKickStarted, 0);

                bool connectionStarted = false;

                try
                {
                    await _svc.ConnectAndStartAsync(
                        _host,
                        _port,
                        _clientName,
                        _targetId,
                        _targetDeviceId,
                        from);

                    connectionStarted = true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        $"Desktop-switch reconnect connect attempt={attempt} failed: {ex.Message}",
                        false,
                        nameof(DesktopSwitchReconnectLoopAsync));
                }

                // A close during the connect call cancels ct; the connection it opened is dropped
                // too, and the delay below then ends the loop.
                if (!connectionStarted || ct.IsCancellationRequested)
                {
                    try
                    {
                        await _svc.DisconnectAsync("DesktopSwitchReconnectLoopAsync");
                    }
                    catch
                    {
                    }

                    await Task.Delay(DesktopSwitchReconnectRetryDelayMs, ct);
                    continue;
                }

                try
                {
                    // Waits up to 22 s for this attempt's acceptance. Cancellation of ct ends the
                    // loop through the outer catch.
                    int sid = await GetDesktopSwitchSessionAcceptedTask()
                        .WaitAsync(
                            TimeSpan.FromMilliseconds(
                                DesktopSwitchReconnectAttemptTimeoutMs),
                            ct);

                    // Acceptance ends the loop, but the overlay stays up until the first frame
                    // reaches CompleteDesktopSwitchReconnectAfterFrame.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        ShowDesktopSwitchOverlay(
                            "WAIT...\nWaiting for the remote desktop");

                        SetStatus("WAIT - connected, waiting for screen");
                    });

                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        $"Desktop-switch reconnect accepted attempt={attempt}, sid={sid}",
                        false,
                        nameof(DesktopSwitchReconnectLoopAsync));

                    return;
                }
                catch (TimeoutException)
                {
                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        $"Desktop-switch reconnect attempt={attempt} timed out",
                        false,
                        nameof(DesktopSwitchReconnectLoopAsync));
                }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                {
                    await global::elmetix.elog.log(
                        elogPrefix,
                        from,
                        $"Desktop-switch reconnect attempt={attempt} ended before acceptance",
                        false,
                        nameof(DesktopSwitchReconnectLoopAsync));
                }

                // After a timeout the attempt's connection is dropped before the next try.
                try
                {
                    await _svc.DisconnectAsync("DesktopSwitchReconnectLoopAsync");
                }
                catch
                {
                }

                await Task.Delay(DesktopSwitchReconnectRetryDelayMs, ct);
            }

            // Reached when the 120 s window runs out without acceptance: the loop disarms, hides
            // the overlay and tells the user how many attempts ran.
            if (!ct.IsCancellationRequested)
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    Interlocked.Exchange(ref _desktopSwitchReconnectArmed, 0);
                    HideDesktopSwitchOverlay();

                    SetStatus(
                        $"Remote desktop did not return after switching ({attempt} attempts)");

                    await DisplayAlert(
                        "MyDeskViewer",
                        $"The remote desktop did not return after switching.\nAttempts: {attempt}.",
                        "OK");
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await global::elmetix.elog.log(
                elogPrefix,
                from,
                "Desktop-switch reconnect loop error: " + ex,
                false,
                nameof(DesktopSwitchReconnectLoopAsync));
        }
        finally
        {
            // Lets a later desktop-switch event start a new loop.
            Interlocked.Exchange(ref _desktopSwitchReconnectBusy, 0);
        }
    }


    /// <summary>
    /// Called for every image event, but acts only while the overlay is shown, so in normal
    /// operation it costs one flag read.
    /// </summary>
    private void CompleteDesktopSwitchReconnectAfterFrame()
    {
        if (Interlocked.CompareExchange(ref _desktopSwitchOverlayVisible, 0, 0) == 0)
            return;

        Interlocked.Exchange(ref _desktopSwitchReconnectArmed, 0);
        HideDesktopSwitchOverlay();
        SetStatus("Connected");
    }

    /// <summary>
    /// Used by close. It cancels the loop, drops its token source, and clears the busy and armed
    /// flags and the overlay at once, without waiting for the loop to end.
    /// </summary>
    private void CancelDesktopSwitchReconnect()
    {
        try
        {
            _desktopSwitchReconnectCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _desktopSwitchReconnectCts?.Dispose();
        }
        catch
        {
        }

        _desktopSwitchReconnectCts = null;
        Interlocked.Exchange(ref _desktopSwitchReconnectBusy, 0);
        Interlocked.Exchange(ref _desktopSwitchReconnectArmed, 0);
        HideDesktopSwitchOverlay();
    }

    /// <summary>
    /// X-button close. The disconnect is marked manual before the desktop-switch loop is cancelled,
    /// so nothing restarts it. Then timers and watchers stop, a held left button is released,
    /// remote input is unblocked while the session is still up, the service disconnects, and the
    /// page is popped unless it is the root.
    /// </summary>
    private async Task CloseSessionAsync([System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        if (Interlocked.Exchange(ref _closeBusy, 1) != 0)
            return;

        try
        {
            SetStatus("Closing connection");

            Interlocked.Exchange(ref _manualDisconnectRequested, 1);
            CancelDesktopSwitchReconnect();

            DetachAndroidHardwareKeyboard();

            Interlocked.Exchange(ref _stopped, 1);
            Interlocked.Exchange(ref _forceReconnectBeforeInput, 0);

            try { _frameWatchdog.Stop(); } catch { }
            try { _clipboardTimer.Stop(); } catch { }
            try { CancelHoldLeftWatcher(); } catch { }
            try { CancelLongPressRightClickWatcher(); } catch { }
            try { HideKeyboard(); } catch { }

            try
            {
                if (_tpLeftDragActive)
                {
                    _tpLeftDragActive = false;
                    await _svc.SendMouseButtonAsync(_curRx, _curRy, 1, false, from + "_LeftUp");
                }
            }
            catch
            {
                // ignore
            }

            // The unblock must come before DisconnectAsync, because it needs a session id to send.
            await UnblockRemoteInputBeforeDisconnectAsync(from + "_Unblock");
            await _svc.DisconnectAsync(from);
            await global::elmetix.elog.log(elogPrefix, from, "Connection closed by X button", false, nameof(CloseSessionAsync));

            if (Navigation.NavigationStack.Count > 1)
                await Navigation.PopAsync(false);
        }
        catch (Exception ex)
        {
            // Only a failure resets the busy flag, which allows another close attempt.
            Interlocked.Exchange(ref _closeBusy, 0);
            SetStatus("Could not close the session cleanly");
            await global::elmetix.elog.log(elogPrefix, from, ex.Message, false, nameof(CloseSessionAsync));
        }
    }

    private static void WireWindowLifecycleEvents()
    {
        // Lifecycle/reconnect tego widoku:
        // przełączenie aplikacji tylko zawiesza UI, nie zrywa ręcznie sesji.
    }

    /// <summary>
    /// Acts only for OnDisappearing, and not while the file picker is open. It stops timers and
    /// watchers, unblocks remote input, releases a drag, and sets _forceReconnectBeforeInput so the
    /// next appearance reconnects. The connection is not closed here; the later
    /// ReconnectSessionAsync disconnects before it connects.
    /// </summary>
    private async Task SuspendSessionForBackgroundAsync([System.Runtime.CompilerServices.CallerMemberName] string from = "")
    {
        if (Interlocked.Exchange(ref _backgroundSuspendBusy, 1) != 0)
            return;

        try
        {
            try
            {
                bool isDisappearingEvent = string.Equals(from, "OnDisappearing", StringComparison.Ordinal);

                // The Android file picker may move this MAUI page away temporarily.
                // It must not drop the live remote session.
                if (isDisappearingEvent && DeviceFileStorage.IsPickerOpen)
                    return;

                bool allowDisconnect = DisconnectOnDisappearing && isDisappearingEvent;
                if (!allowDisconnect)
                    return;

                Interlocked.Exchange(ref _stopped, 1);
                Interlocked.Exchange(ref _forceReconnectBeforeInput, 1);
                _lastDisappearingMs = Environment.TickCount64;

                try { _frameWatchdog.Stop(); } catch { }
                try { _clipboardTimer.Stop(); } catch { }
                try { CancelHoldLeftWatcher(); } catch { }
                try { CancelLongPressRightClickWatcher(); } catch { }

                await UnblockRemoteInputBeforeDisconnectAsync(from + "_Unblock");

                try
                {
                    if (_tpLeftDragActive)
                    {
                        _tpLeftDragActive = false;
                        await _svc.SendMouseButtonAsync(_curRx, _curRy, 1, false, from + "_LeftUp");
                    }
                }
                catch
                {
                    // ignore
                }
            }
            catch (Exception ex)
            {
                await global::elmetix.elog.log(elogPrefix, from, "SuspendSessionForBackgroundAsync ex: " + ex.Message, false, nameof(SuspendSessionForBackgroundAsync));
            }
        }
        finally
        {
            Interlocked.Exchange(ref _backgroundSuspendBusy, 0);
        }
    }

    /// <summary>
    /// Restarts the watchdog, then reconnects if a reconnect was forced, there is no session, the
    /// service is not connected, or the page was hidden 5 s or more. Hidden 3 s with a live session
    /// only refreshes the status line. A page never suspended counts as hidden for 0 ms.
    /// </summary>
    private async Task ResumeSessionFromBackgroundAsync(string from)
    {
        if (Interlocked.Exchange(ref _resumeBusy, 1) != 0)
            return;

        try
        {
            try
            {
                long now = Environment.TickCount64;
                long hiddenMs = _lastDisappearingMs <= 0 ? 0 : now - _lastDisappearingMs;
                // A negative span is treated as 0.
                if (hiddenMs < 0) hiddenMs = 0;

                Interlocked.Exchange(ref _stopped, 0);

                try { _frameWatchdog.Start(); } catch { }

                if (Interlocked.CompareExchange(ref _forceReconnectBeforeInput, 0, 0) != 0 ||
                    _svc.CurrentSid <= 0 ||
                    !_svc.IsConnected ||
                    hiddenMs >= ResumeReconnectAfterMs)
                {
                    await ReconnectSessionAsync($"{from} hiddenForMs={hiddenMs}");
                }
                else
                {
                    UpdateBottomStatus();
                }
            }
            catch (Exception ex)
            {
                await global::elmetix.elog.log(elogPrefix, from, "ResumeSessionFromBackgroundAsync ex: " + ex.Message, false, nameof(ResumeSessionFromBackgroundAsync));
            }
        }
        finally
        {
            Interlocked.Exchange(ref _resumeBusy, 0);
        }
    }

    private async Task EnsureInteractiveSessionAsync(string from)
    {
        // RDP-like mode: never reconnect automatically from input.
        // Reconnect is the operator's choice via the Connect button or by
        // re-opening the session. Input sent while the session is unavailable is silently dropped.
        if (_svc.CurrentSid > 0 && _svc.IsConnected)
        {
            Interlocked.Exchange(ref _forceReconnectBeforeInput, 0);
            return;
        }

        // Dropped input is not logged while a reconnect is in progress.
        if (Interlocked.CompareExchange(ref _connectBusy, 0, 0) != 0)
            return;

        await LogInputMissingSessionThrottledAsync(from);
    }

    /// <summary>
    /// Registers this page with MainActivity as the receiver of hardware key events; the handler is
    /// a single slot, so the last page to attach holds it.
    /// </summary>
    private void AttachAndroidHardwareKeyboard()
    {
        MainActivity.RemoteHardwareKeyHandler = HandleAndroidHardwareKey;
    }

    private void DetachAndroidHardwareKeyboard()
    {
        MainActivity.RemoteHardwareKeyHandler = null;
    }

    /// <summary>
    /// Consumes a hardware key only while the hidden entry is focused, a session is live and the
    /// key has a mapping; returning false leaves the key unhandled here. The send is not awaited,
    /// so key events are not held up by the network.
    /// </summary>
    private bool HandleAndroidHardwareKey(int androidKeyCode, bool isDown)
    {
        if (_kbEntry?.IsFocused != true)
            return false;

        if (_svc.CurrentSid <= 0 || !_svc.IsConnected)
            return false;

        int vk = AndroidKeyCodeToWindowsVirtualKey(androidKeyCode);
        if (vk <= 0)
            return false;

        _ = _svc.SendKeyAsync(vk, isDown, isDown ? "AndroidKeyDown" : "AndroidKeyUp");
        return true;
    }

    /// <summary>
    /// Digits and letters map by range offset: code 29 (A) gives 0x41 and code 7 (0) gives 0x30.
    /// F-keys and numpad digits map the same way, and the rest come from the table. Unknown codes
    /// give 0 and are not consumed.
    /// </summary>
    private static int AndroidKeyCodeToWindowsVirtualKey(int keyCode)
    {
        // A-Z and 0-9 map almost directly to Windows virtual keys.
        if (keyCode >= 7 && keyCode <= 16)
            return 0x30 + (keyCode - 7);

        if (keyCode >= 29 && keyCode <= 54)
            return 0x41 + (keyCode - 29);

        // F1-F12.
        if (keyCode >= 131 && keyCode <= 142)
            return 0x70 + (keyCode - 131);

        // Numpad 0-9.
        if (keyCode >= 144 && keyCode <= 153)
            return 0x60 + (keyCode - 144);

        return keyCode switch
        {
            19 => 0x26, // DPAD_UP
            20 => 0x28, // DPAD_DOWN
            21 => 0x25, // DPAD_LEFT
            22 => 0x27, // DPAD_RIGHT
            55 => 0xBC, // COMMA
            56 => 0xBE, // PERIOD
            57 => 0x12, // ALT_LEFT
            58 => 0x12, // ALT_RIGHT
            59 => 0x10, // SHIFT_LEFT
            60 => 0x10, // SHIFT_RIGHT
            61 => 0x09, // TAB
            62 => 0x20, // SPACE
            66 => 0x0D, // ENTER
            67 => 0x08, // BACKSPACE
            68 => 0xC0, // GRAVE
            69 => 0xBD, // MINUS
            70 => 0xBB, // EQUALS
            71 => 0xDB, // [
            72 => 0xDD, // ]
            73 => 0xDC, // BACKSLASH
            74 => 0xBA, // ;
            75 => 0xDE, // '
            76 => 0xBF, // /
            92 => 0x21, // PAGE_UP
            93 => 0x22, // PAGE_DOWN
            111 => 0x1B, // ESCAPE
            112 => 0x2E, // FORWARD_DEL
            113 => 0x11, // CTRL_LEFT
            114 => 0x11, // CTRL_RIGHT
            115 => 0x14, // CAPS_LOCK
            116 => 0x91, // SCROLL_LOCK
            117 => 0x5B, // WIN/META_LEFT
            118 => 0x5C, // WIN/META_RIGHT
            122 => 0x24, // MOVE_HOME
            123 => 0x23, // MOVE_END
            124 => 0x2D, // INSERT
            143 => 0x90, // NUM_LOCK
            154 => 0x6F, // NUMPAD_DIVIDE
            155 => 0x6A, // NUMPAD_MULTIPLY
            156 => 0x6D, // NUMPAD_SUBTRACT
            157 => 0x6B, // NUMPAD_ADD
            158 => 0x6E, // NUMPAD_DOT
            160 => 0x0D, // NUMPAD_ENTER
            _ => 0
        };
    }

    /// <summary>
    /// Attaches the hardware key handler, re-allows desktop-switch reconnects unless a close is
    /// running, and resumes; the resume makes the first connection when the service has no session
    /// yet.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        WireWindowLifecycleEvents();
        AttachAndroidHardwareKeyboard();
        if (Interlocked.CompareExchange(ref _closeBusy, 0, 0) == 0)
            Interlocked.Exchange(ref _manualDisconnectRequested, 0);
        Interlocked.Exchange(ref _started, 1);

        // OnAppearing remains the safe resume point after a real page return.
        await ResumeSessionFromBackgroundAsync(nameof(OnAppearing));
    }


    /// <summary>
    /// The handler is detached before suspending, so keys no longer reach a page that is going
    /// away.
    /// </summary>
    protected override async void OnDisappearing()
    {
        DetachAndroidHardwareKeyboard();
        base.OnDisappearing();
        await SuspendSessionForBackgroundAsync(nameof(OnDisappearing));
    }

    /// <summary>
    /// Hard reconnect: disconnect, then connect. Starts are at least 2.5 s apart, and failed starts
    /// count too, because the start time is recorded before connecting; a second call 1 s later is
    /// only logged as suppressed. The clipboard timer stays stopped until OnSessionAccepted
    /// restarts it.
    /// </summary>
    private async Task ReconnectSessionAsync(string from)
    {
        long now = Environment.TickCount64;
        long lastStart = Interlocked.Read(ref _lastReconnectStartMs);

        if (lastStart > 0 && now - lastStart < ReconnectMinIntervalMs)
        {
            await LogReconnectSuppressedAsync(from, now - lastStart);
            return;
        }

        // A reconnect already running makes this call return.
        if (Interlocked.Exchange(ref _connectBusy, 1) != 0)
            return;

        Interlocked.Exchange(ref _lastReconnectStartMs, now);

        try
        {
            try { _clipboardTimer.Stop(); } catch { }
            try { CancelHoldLeftWatcher(); } catch { }
            try { CancelLongPressRightClickWatcher(); } catch { }

            SetStatus("Reconnecting to " + _targetName);
            _lastCaptureStatus = "WAIT";
            _lastTransportStatus = "P2P waiting";
            // Re-allows the automatic full refresh for the new connection.
            Interlocked.Exchange(ref _fullRefreshKickStarted, 0);
            UpdateBottomStatus();

            await global::elmetix.elog.log(
                elogPrefix,
                from,
                $"{from}; hard reconnect to {_host}:{_port}, target={_targetId}, deviceId={_targetDeviceId}, name={_clientName}",
                false,
                nameof(ReconnectSessionAsync));

            await _svc.DisconnectAsync("ReconnectBeforeResume");
            await _svc.ConnectAndStartAsync(_host, _port, _clientName, _targetId, _targetDeviceId);

            // Re-baselines clipboard state as on session accept, so text already on this device is
            // not sent on reconnect.
            _lastLocalClipboardHash = await GetCurrentClipboardTextHashSafe();
            _lastRemoteClipboardHash = "";
            _lastClipboardSendMs = Environment.TickCount64;
            _lastRemoteClipboardRequestMs = 0;
            Interlocked.Exchange(ref _remoteClipboardPullUntilMs, 0);
            Interlocked.Exchange(ref _forceNextRemoteClipboardApply, 0);
            Interlocked.Exchange(ref _forceReconnectBeforeInput, 0);

            try { _frameWatchdog.Start(); } catch { }

            SetStatus("Connected, waiting frames");
            HideKeyboard();
        }
        catch (Exception ex)
        {
            SetStatus("Connection error");
            await global::elmetix.elog.log(elogPrefix, from, ex.Message, false, nameof(ReconnectSessionAsync));
        }
        finally
        {
            Interlocked.Exchange(ref _connectBusy, 0);
        }
    }

    /// <summary>
    /// Logs at most once per 5 s and reports how many calls were skipped: e.g. one log, 11 skipped
    /// calls within 5 s, and the next log after 5 s carries "suppressed=11".
    /// </summary>
    private async Task LogInputMissingSessionThrottledAsync(string from)
    {
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastInputMissingSessionLogMs);

        if (last > 0 && now - last < 5000)
        {
            Interlocked.Increment(ref _inputMissingSessionLogSuppressed);
            return;
        }

        int suppressed = Interlocked.Exchange(ref _inputMissingSessionLogSuppressed, 0);
        Interlocked.Exchange(ref _lastInputMissingSessionLogMs, now);

        string suffix = suppressed > 0 ? $"; suppressed={suppressed}" : "";
        await global::elmetix.elog.log(
            elogPrefix,
            from,
            $"Input ignored while session is reconnecting/not ready, sid={_svc.CurrentSid}, connected={_svc.IsConnected}{suffix}",
            false,
            nameof(LogInputMissingSessionThrottledAsync));
    }

    /// <summary>
    /// Same throttling pattern, using the 5 s ReconnectLogSuppressMs window.
    /// </summary>
    private async Task LogReconnectSuppressedAsync(string from, long sinceMs)
    {
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastReconnectLogMs);

        if (last > 0 && now - last < ReconnectLogSuppressMs)
        {
            Interlocked.Increment(ref _reconnectLogSuppressed);
            return;
        }

        int suppressed = Interlocked.Exchange(ref _reconnectLogSuppressed, 0);
        Interlocked.Exchange(ref _lastReconnectLogMs, now);

        string suffix = suppressed > 0 ? $"; suppressed={suppressed}" : "";
        await global::elmetix.elog.log(
            elogPrefix,
            from,
            $"Reconnect suppressed, sinceLast={sinceMs}ms, min={ReconnectMinIntervalMs}ms{suffix}",
            false,
            nameof(LogReconnectSuppressedAsync));
    }


    /// <summary>
    /// Maps capture reports to short names, ignoring case. Empty gives WAIT, anything starting with
    /// EcoDX gives EcoDX, and "dx full" or "full dx" gives FULL DX; unknown text keeps its original
    /// case.
    /// </summary>
    private static string NormalizeCaptureStatus(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0)
            return "WAIT";

        string upper = text.ToUpperInvariant();
        if (upper.StartsWith("ECODX", StringComparison.OrdinalIgnoreCase))
            return "EcoDX";

        return upper switch
        {
            "DX" => "DX",
            "DX FULL" => "FULL DX",
            "FULL DX" => "FULL DX",
            "GDI" => "GDI",
            "MAG" => "MAG",
            _ => text
        };
    }

    /// <summary>
    /// Drops a FULL DX report that arrives within 2.5 s of the last EcoDX report while EcoDX is
    /// still shown, so the line keeps showing EcoDX.
    /// </summary>
    private bool ShouldSuppressTransientFullStatus(string normalized)
    {
        if (!normalized.Equals("FULL DX", StringComparison.OrdinalIgnoreCase))
            return false;

        if (_lastEcoDxStatusTick <= 0)
            return false;

        long age = Environment.TickCount64 - _lastEcoDxStatusTick;
        if (age < 0)
            age = 0;

        return age <= TransientFullStatusSuppressMs &&
               _lastCaptureStatus.StartsWith("EcoDX", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeTransportStatus(string text)
    {
        text = (text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text))
            return "P2P waiting";

        return text;
    }

    /// <summary>
    /// Writes the combined line into the capture label, which sits under the main status at the
    /// top.
    /// </summary>
    private void UpdateBottomStatus()
    {
        if (_captureStatus is not null)
            _captureStatus.Text = BuildTopStatusText();
    }

    /// <summary>
    /// Format is capture | ENC:security | transport | IP:address | ID:device id. WAIT, P2P waiting
    /// and "-" fill in for missing parts.
    /// </summary>
    private string BuildTopStatusText()
    {
        string capture = string.IsNullOrWhiteSpace(_lastCaptureStatus) ? "WAIT" : _lastCaptureStatus;
        string transport = string.IsNullOrWhiteSpace(_lastTransportStatus) ? "P2P waiting" : _lastTransportStatus;
        transport = NormalizeTransportForBottomStatus(transport);
        string encStatus = _svc.SecurityStatusShort;
        string remoteIp = GetShortRemoteIp();
        string targetId = string.IsNullOrWhiteSpace(_targetDeviceId) ? "-" : _targetDeviceId;

        return $"{capture} | ENC:{encStatus} | {transport} | IP:{remoteIp} | ID:{targetId}";
    }

    /// <summary>
    /// Collapses transport descriptions to direct, relay, control or fallback, so endpoints and
    /// ports are not shown; unknown text passes through.
    /// </summary>
    private static string NormalizeTransportForBottomStatus(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0)
            return "P2P waiting";

        // Do not expose endpoint/port in the compact bottom bar.
        if (text.StartsWith("TLS + P2P AES-GCM", StringComparison.OrdinalIgnoreCase))
            return "P2P direct";

        if (text.StartsWith("TLS + P2P PLAIN", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("PLAIN + P2P PLAIN", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("P2P ", StringComparison.OrdinalIgnoreCase))
            return "P2P direct";

        if (text.StartsWith("TLS / RELAY", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("PLAIN / RELAY", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("RELAY server", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("RELAY requested", StringComparison.OrdinalIgnoreCase))
            return "RELAY";

        if (text.Equals("TLS control", StringComparison.OrdinalIgnoreCase))
            return "control";

        if (text.Equals("PLAIN fallback", StringComparison.OrdinalIgnoreCase))
            return "fallback";

        return text;
    }

    /// <summary>
    /// Uses the target's remote address, otherwise the host. A bracketed IPv6 form is returned as
    /// is; otherwise everything from the first colon on is cut, so host:port shows as host. A blank
    /// result falls back to _host.
    /// </summary>
    private string GetShortRemoteIp()
    {
        string value = !string.IsNullOrWhiteSpace(_targetRemote)
            ? _targetRemote
            : _host;

        value = value.Trim();

        // IPv6 section of TLS transport: [2001::1]
        if (value.StartsWith('[') && value.Contains(']'))
            return value;

        // Remove TCP port from IPv4: 203.0.113.10:40195
        int colon = value.IndexOf(':');
        if (colon > 0)
            value = value[..colon];

        return string.IsNullOrWhiteSpace(value) ? _host : value;
    }

    private void SetStatus(string text)
    {
        text = SanitizeUserStatus(text);

        if (_status is not null)
            _status.Text = text;
    }

    /// <summary>
    /// Replaces raw protocol messages with user text by prefix: "Session accepted sid=7" becomes
    /// "Session connected" and "Disconnected: timeout" becomes "Disconnected". Other text is only
    /// trimmed.
    /// </summary>
    private static string SanitizeUserStatus(string text)
    {
        text = (text ?? "").Trim();

        if (text.Length == 0)
            return "";

        if (text.StartsWith("CONNECT_DEVICEID ", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("CONNECT ", StringComparison.OrdinalIgnoreCase))
            return "Connecting to computer";

        if (text.StartsWith("Connected id=", StringComparison.OrdinalIgnoreCase))
            return "Connected";

        if (text.StartsWith("Session accepted sid=", StringComparison.OrdinalIgnoreCase))
            return "Session connected";

        if (text.StartsWith("Session sid=", StringComparison.OrdinalIgnoreCase))
            return "Session connected, waiting frames";

        if (text.StartsWith("Disconnected:", StringComparison.OrdinalIgnoreCase))
            return "Disconnected";

        return text;
    }

    /// <summary>
    /// Focus changes keep the canvas viewport in step with the keyboard, whichever way focus moved.
    /// </summary>
    private void KbEntry_Focused(object sender, FocusEventArgs e) { ApplyKeyboardViewport(true); }

    private void KbEntry_Unfocused(object sender, FocusEventArgs e) { ApplyKeyboardViewport(false); }

    private async void RefreshButton_Clicked(object sender, EventArgs e) { await KickFullRefreshOnceAsync("RefreshButton"); }

    private async void ClipboardButton_Clicked(object sender, EventArgs e) { await RequestRemoteClipboardOnceAsync("ClipboardButton"); }

    private async void EnterButton_Clicked(object sender, EventArgs e) { await SendEnterAsync("EnterButton"); }

    private async void ConsoleButton_Clicked(object sender, EventArgs e)
    {
        try
        {
            await SendRemoteSystemActionAsync(RemoteSystemAction.ConsoleAdmin, "ConsoleButton");
        }
        catch (Exception ex)
        {
            SetStatus("Remote tool action failed");
            await global::elmetix.elog.log(elogPrefix, nameof(ConsoleButton_Clicked), ex.ToString(), false, nameof(ConsoleButton_Clicked));
        }
    }

    private async void QualityButton_Clicked(object sender, EventArgs e) { await ShowQualitySelectionAsync("QualityButton"); }

    /// <summary>
    /// Toggles the file panel: it is hidden if shown, otherwise the panel is asked to show itself.
    /// </summary>
    private async void FilesButton_Clicked(object sender, EventArgs e)
    {
        if (_fileTransferPanel.IsVisible)
            _fileTransferPanel.IsVisible = false;
        else
            await _fileTransferPanel.ShowAsync();
    }

    private async void CloseButton_Clicked(object sender, EventArgs e) { await CloseSessionAsync("CloseButton"); }

    /// <summary>
    /// Re-applies the viewport with the toolbar's new height, but only while the viewport is marked
    /// visible.
    /// </summary>
    private void KeyboardViewport_SizeChanged(object sender, EventArgs e)
    {
        if (Volatile.Read(ref _keyboardViewportVisible) == 1) ApplyKeyboardViewport(true);
    }

    /// <summary>
    /// Touch scaling reads these copies rather than the canvas size directly.
    /// </summary>
    private void Canvas_SizeChanged(object sender, EventArgs e)
    {
        _viewW = _canvas.Width;
        _viewH = _canvas.Height;
    }

}
