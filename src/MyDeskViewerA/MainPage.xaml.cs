/*
 * Lists the computers the phone can open remote sessions to, handles sign-in and sign-out, and
 * switches the phone's own remote-access sender on and off. On each appearance the page restores
 * the stored session. EnsureConnectedAndRefreshAsync then connects the control channel through
 * eViewClientService, requests the live peer list and removes duplicates from it. It merges that
 * list with the account's saved groups and computers from the API, or falls back to a single
 * "Online" group, and rebuilds PeerGroups and Peers for the grouped list view. Interlocked 0/1
 * flags stop overlapping starts, refreshes and remote toggles. Events from the service and the
 * remote controller are moved to the main thread before they set StatusText.
 */
using elmetix;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using pl.elmetix.eViewCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static elmetix.tools;

namespace pl.elmetix.MyDeskViewerA
{
    public sealed partial class MainPage : ContentPage, INotifyPropertyChanged
    {
        private const string LogPrefix = "MainPage.xaml.cs";
        /// <summary>
        /// Group id 1.0 is the "All" group. It is sorted first among the saved groups and created
        /// if the API does not return it. Saved peers with a group id not above it are placed in
        /// it, and the online fallback uses it as its only group.
        /// </summary>
        private const double DefaultGroupId = 1.0;

        private readonly eViewClientService _svc;
        /// <summary>
        /// A 0/1 flag that OnAppearing sets through Interlocked.Exchange, so the start-up connect
        /// runs once per appearance cycle. OnDisappearing puts it back to 0.
        /// </summary>
        private int _started;
        /// <summary>
        /// Guards EnsureConnectedAndRefreshAsync. A call that arrives while a refresh is running
        /// returns at once and is not queued.
        /// </summary>
        private int _busy;
        /// <summary>
        /// Guards RemoteControl_Clicked the same way, so a second tap during a toggle is ignored.
        /// </summary>
        private int _remoteControlBusy;
        /// <summary>
        /// Collapsed group ids survive list rebuilds because ApplyGroups reads this set back into
        /// each new PeerGroup instance. The set is keyed by the exact double id.
        /// </summary>
        private readonly HashSet<double> _collapsedGroupIds = new();
        /// <summary>
        /// 0 means signed out. Both refresh methods derive IsLoggedIn as this value being above 0,
        /// and LogoutAsync resets it to 0.
        /// </summary>
        private long _authenticatedUserId;
        private string _authenticatedEmail = "";
        private string _authenticatedDisplayName = "";
        private bool _isLoggedIn;

        /// <summary>
        /// Flat copy of every peer held in PeerGroups, rebuilt in the same pass. It feeds the
        /// online/offline counts and the lookup by machine id in ConnectMachineIdAsync.
        /// </summary>
        public ObservableCollection<PeerInfo> Peers { get; } = new();
        public ObservableCollection<PeerGroup> PeerGroups { get; } = new();
        private string _ownMachineId = "";
        private bool _isPortrait = true;
        private string _machineIdToConnect = "";
        /// <summary>
        /// Starts from secData.serverIP when the page is constructed. The background task in the
        /// constructor later assigns the refreshed value through Host.
        /// </summary>
        private string _host { get; set; } = secData.serverIP;
        private int _port = 35901;
        private string _clientName = "phone1";
        private string _statusText = "Idle";

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            // Raises the derived properties as well, because bindings to them only update when
            // their names are announced.
            private set
            {
                if (_isLoggedIn == value) return;
                _isLoggedIn = value;
                RaisePropertyChanged(nameof(IsLoggedIn));
                RaisePropertyChanged(nameof(IsLoggedOut));
                RaisePropertyChanged(nameof(AppTitleText));
                RaisePropertyChanged(nameof(AuthenticatedEmailText));
            }
        }

        public bool IsLoggedOut => !IsLoggedIn;

        public string OwnMachineId
        {
            get => _ownMachineId;
            // The equality test runs before null is mapped to "", so assigning null while the
            // field already holds "" still raises the notifications, with no change of value.
            private set
            {
                if (_ownMachineId == value) return;
                _ownMachineId = value ?? "";
                RaisePropertyChanged(nameof(OwnMachineId));
                RaisePropertyChanged(nameof(CanCopyOwnMachineId));
                RaisePropertyChanged(nameof(AppTitleText));
            }
        }

        public bool CanCopyOwnMachineId => !string.IsNullOrWhiteSpace(OwnMachineId);

        public bool IsPortrait
        {
            get => _isPortrait;
            private set
            {
                if (_isPortrait == value) return;
                _isPortrait = value;
                RaisePropertyChanged(nameof(IsPortrait));
                RaisePropertyChanged(nameof(IsLandscape));
            }
        }

        public bool IsLandscape => !IsPortrait;
        public string MachineIdToConnect
        {
            get => _machineIdToConnect;
            set
            {
                // Null is normalized before the comparison, so the bound entry never makes the
                // field hold null.
                var v = value ?? "";
                if (_machineIdToConnect == v) return;
                _machineIdToConnect = v;
                RaisePropertyChanged(nameof(MachineIdToConnect));
            }
        }

        public string AppTitleText
        {
            get
            {
                var versionText = string.IsNullOrWhiteSpace(version2)
                    ? ""
                    : $" {version2}";

                if (!string.IsNullOrWhiteSpace(OwnMachineId))
                    return $"MyDeskViewer ({OwnMachineId}){versionText}";

                return $"MyDeskViewer{versionText}";
            }
        }

        public string AuthenticatedEmailText
        {
            get
            {
                if (!IsLoggedIn) return "";
                return (_authenticatedEmail ?? "").Trim();
            }
        }

        private const string DebugPreferenceKey = "mydeskviewer_debug_enabled";

        public string DebugButtonText
        {
            // Reads the preference on every get, with false when it was never set. After the
            // preference changes, the property must be raised by hand or the button keeps its old
            // text.
            get
            {
                var isEnabled = Microsoft.Maui.Storage.Preferences.Default.Get(DebugPreferenceKey, false);
                return isEnabled ? "Debug ON" : "Debug OFF";
            }
        }

        public Color DebugButtonBackground
        {
            get
            {
                var isEnabled = Microsoft.Maui.Storage.Preferences.Default.Get(DebugPreferenceKey, false);
                return isEnabled
                    ? Color.FromArgb("#E67E22")
                    : Color.FromArgb("#555555");
            }
        }

        /// <summary>
        /// A pending permission flow takes priority over the running state. These values come from
        /// the static controller and raise nothing here, so each toggle and each status event
        /// raises this name again.
        /// </summary>
        public string RemoteControlButtonText =>
            PhoneRemoteController.PermissionFlowRequested
                ? "Opening..."
                : PhoneRemoteController.IsRunning ? "Remote ON" : "Remote OFF";

        public string Host
        {
            get => _host;
            set
            {
                if (_host == value) return;
                _host = value ?? "";
                RaisePropertyChanged(nameof(Host));
            }
        }

        public int Port
        {
            get => _port;
            set
            {
                if (_port == value) return;
                _port = value;
                RaisePropertyChanged(nameof(Port));
            }
        }

        public string ClientName
        {
            get => _clientName;
            set
            {
                if (_clientName == value) return;
                _clientName = value ?? "";
                RaisePropertyChanged(nameof(ClientName));
            }
        }

        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText == value) return;
                _statusText = value ?? "";
                RaisePropertyChanged(nameof(StatusText));

                // The label is also written directly. The null check covers assignments made
                // before InitializeComponent has created it.
                if (StatusLabel != null)
                    StatusLabel.Text = _statusText;
            }
        }
        /// <summary>
        /// Sets the shared values appkaName, startedAtx and version2 before anything reads
        /// AppTitleText. version2 falls back to "0" when the assembly has no version.
        /// </summary>
        public MainPage(eViewClientService svc)
        {
            _svc = svc;
            var from = $"{nameof(MainPage)}";


            appkaName = "MyDeskViewer";
            startedAtx = DateTime.Now;


            version2 = typeof(App).Assembly
                       .GetName()
                       .Version?
                       .ToString() ?? "0";

            // The server address refresh runs in the background without being awaited. Its
            // exceptions are not observed here, and it may finish after the first connect attempt;
            // later connects use the refreshed address.
            _ = Task.Run(async () =>
            {
                await net.refreshServerIPasync();
                // Host is assigned on the main thread because its setter raises PropertyChanged
                // for a bound entry.
                MainThread.BeginInvokeOnMainThread(() => Host = secData.serverIP);

                await elog.log(
                    LogPrefix,
                    from,
                    "addrBiuroIP: " + secData.serverDNS,
                    true);
            });

            // The named controls PeersView and StatusLabel exist only after InitializeComponent,
            // so every line below that touches them must come after it.
            InitializeComponent();
            BindingContext = this;

            // Each PeerGroup acts as one group of the list, with the PeerInfo items it contains as
            // the rows.
            PeersView.IsGrouped = true;
            PeersView.ItemsSource = PeerGroups;
            StatusLabel.Text = StatusText;
            // Fills the initial state synchronously from stored data. OnAppearing then repeats the
            // machine-id step and replaces the stored-session read with the asynchronous session
            // restore.
            RefreshOwnMachineId();
            RefreshAuthenticationState();
            UpdateOrientation();

            // Status and disconnect texts are marshalled to the main thread, whichever thread the
            // service raises them on, because StatusText updates bound UI and the label.
            _svc.OnStatus += text =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    StatusText = text;
                });
            };

            _svc.OnDisconnected += text =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    StatusText = text;
                });
            };

            PhoneRemoteController.StatusChanged += PhoneRemoteController_StatusChanged;
        }

        /// <summary>
        /// Order matters here. The machine id and the session are refreshed on every appearance,
        /// and the preference- and controller-derived button texts are raised again. Only after
        /// that does the once-per-cycle gate allow the auto-start and the refresh.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            RefreshOwnMachineId();
            await RestoreAuthenticationStateAsync();

            UpdateOrientation();
            RaisePropertyChanged(nameof(DebugButtonText));
            RaisePropertyChanged(nameof(DebugButtonBackground));
            RaisePropertyChanged(nameof(RemoteControlButtonText));

            // Exchange returns the previous value. A 1 means this cycle has already started, so a
            // repeated appearance does not reconnect.
            if (Interlocked.Exchange(ref _started, 1) == 1)
                return;

            // _started stays 1 on this path, so signing in later relies on AuthButton_Clicked to
            // start the refresh.
            if (!IsLoggedIn)
            {
                StatusText = "Sign in to load saved computers.";
                return;
            }

            try
            {
                // A failure to start the sender is only logged, so the peer list still loads.
                await PhoneRemoteController.TryContinueAutoStartAsync("OnAppearing");
            }
            catch (Exception ex)
            {
                await elog.log(
                    LogPrefix,
                    "OnAppearing",
                    "Remote sender start failed: " + ex,
                    false);
            }

            await EnsureConnectedAndRefreshAsync("OnAppearing");
        }

        /// <summary>
        /// Pushing SessionPage also makes this page disappear, so the control connection is dropped
        /// and then rebuilt when the user navigates back.
        /// </summary>
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();

            try
            {
                await _svc.DisconnectAsync("MainPageOnDisappearing");
            }
            catch { }

            // Resetting the flag lets the next OnAppearing connect and refresh again.
            Interlocked.Exchange(ref _started, 0);
        }


        private async void Refresh_Clicked(object sender, EventArgs e)
        {
            await EnsureConnectedAndRefreshAsync("Refresh_Clicked");
        }

        /// <summary>
        /// Disconnect errors are ignored so the reconnect still runs. If a refresh is in progress,
        /// the _busy gate turns the reconnect into a no-op after the disconnect.
        /// </summary>
        private async void Reconnect_Clicked(object sender, EventArgs e)
        {
            try
            {
                await _svc.DisconnectAsync("Reconnect_Clicked");
            }
            catch
            {
            }

            await EnsureConnectedAndRefreshAsync("Reconnect_Clicked2");
        }

        private void MainPage_SizeChanged(object? sender, EventArgs e)
        {
            UpdateOrientation();
        }

        /// <summary>
        /// Copies the id the same way as CopyOwnMachineId_Clicked, but reports when no id is
        /// available.
        /// </summary>
        private async void AppTitle_Tapped(object? sender, TappedEventArgs e)
        {
            if (!CanCopyOwnMachineId)
            {
                StatusText = "Machine ID is not available.";
                return;
            }

            await Clipboard.Default.SetTextAsync(OwnMachineId);
            StatusText = "Machine ID copied.";
        }

        private async void MachinePassword_Clicked(object? sender, EventArgs e)
        {
            var password = await MachinePasswordPage.ShowAsync(this);
            // A null or empty result, such as a cancelled dialog, leaves everything unchanged.
            if (string.IsNullOrEmpty(password)) return;
            StatusText = "Saving machine password...";
            try
            {
                // The returned flag reports whether password access ended up enabled, which
                // decides between the two status messages.
                var enabled = await PhoneRemoteController.SetMachinePasswordAsync(password);
                StatusText = enabled ? "Machine password updated." : "Machine password was not enabled.";
            }
            catch (Exception ex)
            {
                StatusText = "Could not save the machine password.";
                await elog.log(LogPrefix, nameof(MachinePassword_Clicked), ex.ToString());
            }
        }

        private void Debug_Clicked(object sender, EventArgs e)
        {
            // Toggles the stored preference. The getters read it directly, so both dependent
            // properties are raised afterwards.
            var enabled = !Microsoft.Maui.Storage.Preferences.Default.Get(DebugPreferenceKey, false);

            Microsoft.Maui.Storage.Preferences.Default.Set(
                DebugPreferenceKey,
                enabled);

            RaisePropertyChanged(nameof(DebugButtonText));
            RaisePropertyChanged(nameof(DebugButtonBackground));

            StatusText = enabled
                ? "DEBUG enabled. Restart app to apply."
                : "DEBUG disabled. Restart app to apply.";
        }

        private async void RemoteControl_Clicked(object? sender, EventArgs e)
        {
            // The sign-in check comes before the busy flag, so returning here never leaves the
            // flag set.
            if (!IsLoggedIn)
            {
                StatusText = "Sign in before enabling remote phone access.";
                return;
            }

            if (Interlocked.Exchange(ref _remoteControlBusy, 1) == 1)
                return;

            try
            {
                await PhoneRemoteController.ToggleAsync();
                RaisePropertyChanged(nameof(RemoteControlButtonText));
            }
            catch (Exception ex)
            {
                StatusText = "Remote access failed.";
                await elog.log(LogPrefix, nameof(RemoteControl_Clicked), ex.ToString());
            }
            finally
            {
                // Clearing the flag and raising again in finally makes the button text show the
                // final state after both success and failure.
                Interlocked.Exchange(ref _remoteControlBusy, 0);
                RaisePropertyChanged(nameof(RemoteControlButtonText));
            }
        }

        private async void CopyOwnMachineId_Clicked(object sender, EventArgs e)
        {
            if (!CanCopyOwnMachineId)
                return;

            await Clipboard.Default.SetTextAsync(OwnMachineId);
            StatusText = "Machine ID copied.";
        }

        private async void AuthButton_Clicked(object? sender, EventArgs e)
        {
            // The same button signs out when a session exists.
            if (IsLoggedIn)
            {
                await LogoutAsync();
                return;
            }

            try
            {
                var result = await loginMe.ShowAsync(this);

                // A dialog result that is not authenticated or has a user id of 0 or less leaves
                // the page signed out, with no status change.
                if (!result.IsAuthenticated || result.AuthenticatedUserId <= 0)
                    return;

                // The fields are filled before IsLoggedIn is set, so the notifications it raises
                // read the new email and name.
                _authenticatedUserId = result.AuthenticatedUserId;
                _authenticatedEmail = result.AuthenticatedEmail ?? "";
                _authenticatedDisplayName = result.AuthenticatedDisplayName ?? "";

                IsLoggedIn = true;
                RaisePropertyChanged(nameof(AppTitleText));
                RaisePropertyChanged(nameof(AuthenticatedEmailText));
                // Shows the email, or the display name when the email is blank, or nothing when
                // both are blank.
                StatusText = "Signed in: " + FirstNonEmpty(_authenticatedEmail, _authenticatedDisplayName);

                await elog.log(
                    LogPrefix,
                    nameof(AuthButton_Clicked),
                    $"Signed in: {_authenticatedEmail}, userId={_authenticatedUserId}");

                // The sender starts before the list refresh. An exception from
                // StartAfterLoginAsync lands in the catch below, which skips the refresh while the
                // signed-in state set above stays.
                await PhoneRemoteController.StartAfterLoginAsync("AuthButton_Clicked");
                await EnsureConnectedAndRefreshAsync("LoginCompleted");
            }
            catch (Exception ex)
            {
                StatusText = "Sign-in failed. Please try again.";
                await elog.log(LogPrefix, nameof(AuthButton_Clicked), ex.ToString());
            }
            finally
            {
                RaisePropertyChanged(nameof(RemoteControlButtonText));
            }
        }

        /// <summary>
        /// Stops the remote sender (a failure is logged) and disconnects (errors ignored). It then
        /// ends the API session and clears the local identity and both lists.
        /// EnsureConnectedAndRefreshAsync checks _authenticatedUserId after its load, so a refresh
        /// still running does not refill the lists.
        /// </summary>
        private async Task LogoutAsync()
        {
            try
            {
                await PhoneRemoteController.StopAsync();
            }
            catch (Exception ex)
            {
                await elog.log(LogPrefix, nameof(LogoutAsync), "Remote access stop failed: " + ex, false);
            }

            try
            {
                await _svc.DisconnectAsync("LogoutAsync");
            }
            catch
            {
            }

            await ApiSessionService.SignOutAsync();

            _authenticatedUserId = 0;
            _authenticatedEmail = "";
            _authenticatedDisplayName = "";

            IsLoggedIn = false;
            PeerGroups.Clear();
            Peers.Clear();
            StatusText = "Signed out.";
            RaisePropertyChanged(nameof(AppTitleText));
            RaisePropertyChanged(nameof(AuthenticatedEmailText));
            RaisePropertyChanged(nameof(RemoteControlButtonText));
        }

        private async void ConnectMachineId_Clicked(object sender, EventArgs e)
        {
            await ConnectMachineIdAsync(nameof(ConnectMachineId_Clicked));
        }

        private async void MachineIdEntry_Completed(object sender, EventArgs e)
        {
            await ConnectMachineIdAsync(nameof(MachineIdEntry_Completed));
        }

        private async Task ConnectMachineIdAsync(string from)
        {
            // Example: "  AB12 " becomes "ab12", and the comparison with saved DeviceIds ignores
            // case.
            var machineId = (MachineIdToConnect ?? "").Trim().ToLowerInvariant();
            if (machineId.Length == 0)
            {
                StatusText = "Enter a Machine ID.";
                return;
            }

            try
            {
                // Only entries already loaded in Peers can supply a name, address and credentials.
                // Without a match, the session opens with peer id 0, the typed id as the name, an
                // empty remote value and null credentials.
                var saved = Peers.FirstOrDefault(x =>
                    string.Equals(x.DeviceId, machineId, StringComparison.OrdinalIgnoreCase));
                // Online state is not checked here. Offline saved entries carry Id 0, so they also
                // pass peer id 0.
                var peerId = saved?.Id ?? 0;
                var peerName = saved?.DisplayName ?? machineId;
                var peerRemote = saved?.Remote ?? "";
                StatusText = "Opening session to " + peerName;

                await Navigation.PushAsync(new SessionPage(
                    Host.Trim(),
                    Port,
                    ClientName,
                    peerId,
                    machineId,
                    peerName,
                    peerRemote,
                    saved?.Login,
                    saved?.AccessPassword));
            }
            catch (Exception ex)
            {
                StatusText = "Could not open the remote session.";
                await elog.log(
                    LogPrefix,
                    from,
                    ex.ToString());
            }
        }

        private void GroupHeader_Tapped(object? sender, TappedEventArgs e)
        {
            // Tapped is raised with the tapped view as sender; the group comes as the parameter.
            if (e.Parameter is not PeerGroup group)
                return;

            // The id is recorded so that ApplyGroups keeps the state when a refresh replaces the
            // group instances.
            group.IsCollapsed = !group.IsCollapsed;
            if (group.IsCollapsed)
                _collapsedGroupIds.Add(group.Id);
            else
                _collapsedGroupIds.Remove(group.Id);
        }

        private void PhoneRemoteController_StatusChanged(string status)
        {
            // The controller may raise this off the main thread, so the bound text is updated on
            // the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                StatusText = status;
                RaisePropertyChanged(nameof(RemoteControlButtonText));
            });
        }

        private void RefreshOwnMachineId()
        {
            try
            {
                // GetOrCreate returns the stored phone id or creates one. On failure the id
                // becomes "", which disables copying and removes the id from the title.
                OwnMachineId = PhoneMachineId.GetOrCreate();
                _ = elog.log(LogPrefix, nameof(RefreshOwnMachineId), "Phone Machine ID: " + OwnMachineId);
            }
            catch (Exception ex)
            {
                OwnMachineId = "";
                _ = elog.log(
                    LogPrefix,
                    nameof(RefreshOwnMachineId),
                    "Phone Machine ID error: " + ex.Message);
            }
        }

        /// <summary>
        /// Synchronous read of the stored session. A null session counts as signed out, with user
        /// id 0 and empty email and name.
        /// </summary>
        private void RefreshAuthenticationState()
        {
            var session = ApiSessionService.GetStoredSessionInfo();
            _authenticatedUserId = session?.UserId ?? 0;
            _authenticatedEmail = session?.Email ?? "";
            _authenticatedDisplayName = session?.DisplayName ?? "";
            IsLoggedIn = _authenticatedUserId > 0;
            RaisePropertyChanged(nameof(AppTitleText));
            RaisePropertyChanged(nameof(AuthenticatedEmailText));
        }

        private async Task RestoreAuthenticationStateAsync()
        {
            // Same mapping as RefreshAuthenticationState, but with the asynchronous restore, which
            // may return null. A null result signs the page out.
            var session = await ApiSessionService.TryRestoreSessionAsync();
            _authenticatedUserId = session?.UserId ?? 0;
            _authenticatedEmail = session?.Email ?? "";
            _authenticatedDisplayName = session?.DisplayName ?? "";
            IsLoggedIn = _authenticatedUserId > 0;
            RaisePropertyChanged(nameof(AppTitleText));
            RaisePropertyChanged(nameof(AuthenticatedEmailText));
        }

        private void UpdateOrientation()
        {
            var width = Width;
            var height = Height;

            // Before layout Width and Height are not positive, which counts as portrait. A square
            // size also counts as portrait. Example: 400x800 is portrait and 800x400 is landscape.
            IsPortrait = width <= 0 || height <= 0 || height >= width;
        }

        /// <summary>
        /// Steps: normalize the client name, connect the control channel with the display size,
        /// fetch and filter the live list, and remove duplicates. It then resolves the signed-in
        /// user and builds either the saved groups or the online fallback, and finally reports the
        /// counts. Any failure ends in the status "Could not refresh computers."
        /// </summary>
        private async Task EnsureConnectedAndRefreshAsync(string from)
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1)
                return;

            try
            {
                // A blank client name falls back to "phone1". Other names are trimmed and written
                // back through the bound property.
                ClientName = string.IsNullOrWhiteSpace(ClientName)
                    ? "phone1"
                    : ClientName.Trim();

                StatusText = "Connecting control";

                var screenW = 0;
                var screenH = 0;
                try
                {
                    // The main display size is sent to the server. If the query throws, 0x0 is
                    // sent.
                    var display = DeviceDisplay.Current.MainDisplayInfo;
                    screenW = (int)display.Width;
                    screenH = (int)display.Height;
                }
                catch
                {
                }

                await _svc.ConnectControlAsync(
                    Host.Trim(),
                    Port,
                    ClientName,
                    screenW,
                    screenH,
                    nameof(EnsureConnectedAndRefreshAsync));

                var list = await _svc.RequestListAsync();

                // ConvertFromServicePeer marks every entry online, so after the Id > 0 filter the
                // CanConnect filter keeps only entries whose role is "sender", ignoring case.
                var rawPeers = list
                    .Where(x => x.Id > 0)
                    .Select(ConvertFromServicePeer)
                    .Where(x => x.CanConnect)
                    .ToList();

                var peers = DeduplicateOnlinePeers(rawPeers);

                if (peers.Count != rawPeers.Count)
                {
                    await elog.log(
                        LogPrefix,
                        from,
                        $"Live sender dedup: raw={rawPeers.Count}, unique={peers.Count}, removed={rawPeers.Count - peers.Count}");
                }

                // Re-reads the stored session, which also updates _authenticatedUserId and
                // IsLoggedIn. The load below compares against this value.
                var authenticatedUserId = await ResolveAuthenticatedUserIdAsync(from);

                if (authenticatedUserId > 0)
                {
                    try
                    {
                        var savedGroups = await LoadSavedPeerGroupsAsync(authenticatedUserId, peers, from);
                        // A sign-out during the load has cleared the lists; they stay cleared.
                        if (_authenticatedUserId != authenticatedUserId)
                            return;
                        ApplyGroups(savedGroups);
                    }
                    catch (Exception ex)
                    {
                        await elog.log(
                            LogPrefix,
                            from,
                            $"Saved groups load failed, falling back to online list: {ex}");

                        // If the saved groups fail to load, only the live, deduplicated peers are
                        // shown in one group.
                        ApplyOnlineFallback(peers, "Online");
                    }
                }
                else
                {
                    ApplyOnlineFallback(peers, "Online");
                }

                // In saved mode Peers also holds offline placeholders, so the offline count is the
                // saved entries without a live match.
                var onlineCount = Peers.Count(x => x.IsOnline);
                var offlineCount = Peers.Count - onlineCount;

                StatusText = $"Groups: {PeerGroups.Count}, computers: {Peers.Count}, online: {onlineCount}, offline: {offlineCount}";

                await elog.log(LogPrefix, from, StatusText);
            }
            catch (Exception ex)
            {
                StatusText = "Could not refresh computers.";
                await elog.log(
                    LogPrefix,
                    from,
                    ex.ToString());
            }
            finally
            {
                // Runs on every exit path, including the early return after a sign-out, so later
                // refreshes are not blocked.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private Task<long> ResolveAuthenticatedUserIdAsync(string from)
        {
            RefreshAuthenticationState();
            // Completes synchronously and yields 0 when no stored session has a positive user id.
            return Task.FromResult(IsLoggedIn ? _authenticatedUserId : 0);
        }

        /// <summary>
        /// Each instance creates a label bound to the group's HeaderText inside a rounded border,
        /// so the header text follows the item count.
        /// </summary>
        private static DataTemplate BuildGroupHeaderTemplate()
        {
            return new DataTemplate(() =>
            {
                var label = new Label
                {
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#F4F6FA"),
                    VerticalOptions = LayoutOptions.Center
                };
                label.SetBinding(Label.TextProperty, "HeaderText");

                return new Border
                {
                    Margin = new Thickness(8, 10, 8, 4),
                    Padding = new Thickness(14, 9),
                    BackgroundColor = Color.FromArgb("#222A36"),
                    Stroke = Color.FromArgb("#344054"),
                    StrokeThickness = 1,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                    {
                        CornerRadius = new CornerRadius(12)
                    },
                    Content = label
                };
            });
        }

        private void ApplyGroups(IEnumerable<PeerGroup> groups)
        {
            // Both lists are cleared together, so Peers always mirrors the contents of PeerGroups.
            PeerGroups.Clear();
            Peers.Clear();

            // Groups are ordered by SortOrder, then by name ignoring case. Peers receives the
            // items in that same group and item order.
            foreach (var group in groups
                         .OrderBy(x => x.SortOrder)
                         .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                group.SortItems();
                // Setting IsCollapsed from the remembered set also hides or shows the group's
                // items through IsGroupVisible.
                group.IsCollapsed = _collapsedGroupIds.Contains(group.Id);
                PeerGroups.Add(group);
                foreach (var peer in group)
                    Peers.Add(peer);
            }
        }

        private void ApplyOnlineFallback(IEnumerable<PeerInfo> onlinePeers, string groupName)
        {
            // One group with the default id and sort order 0. ApplyGroups re-sorts its items
            // online-first, and since every live peer is online the result is name order.
            var group = new PeerGroup(DefaultGroupId, groupName, 0);

            foreach (var peer in onlinePeers.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
                group.Add(peer);

            ApplyGroups([group]);
        }

        /// <summary>
        /// Builds the saved groups from the bootstrap data and attaches a live peer to each saved
        /// entry where one matches. A saved entry without a match becomes an offline placeholder,
        /// and unmatched live peers are kept only when userId is 1. The groups are returned
        /// unordered; ApplyGroups sorts them by SortOrder.
        /// </summary>
        private static async Task<List<PeerGroup>> LoadSavedPeerGroupsAsync(
            long userId,
            List<PeerInfo> onlinePeers,
            string from)
        {
            // The authenticated API client is disposed when the method ends.
            using var apiClient = await ApiSessionService.CreateAuthenticatedApiAsync();

            var bootstrap = await apiClient.GetBootstrapAsync();
            var groups = new Dictionary<double, PeerGroup>();
            var sortIndex = 0;

            // The default group is ordered first, then the others by name. Example: groups 2
            // "Work", 1 "" and 3 "Home" receive sortIndex 0 for group 1 (named "All"), 1 for Home
            // and 2 for Work. Later duplicates of an id are skipped.
            foreach (var groupDto in bootstrap.Groups.OrderBy(x => NearlyEqual(x.Id, DefaultGroupId) ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (groups.ContainsKey(groupDto.Id))
                    continue;

                var safeName = string.IsNullOrWhiteSpace(groupDto.Name)
                    ? (NearlyEqual(groupDto.Id, DefaultGroupId) ? "All" : "Group " + groupDto.Id)
                    : groupDto.Name.Trim();

                groups[groupDto.Id] = new PeerGroup(groupDto.Id, safeName, sortIndex++);
            }

            if (!groups.ContainsKey(DefaultGroupId))
                groups[DefaultGroupId] = new PeerGroup(DefaultGroupId, "All", sortIndex++);

            // Live peers are indexed by machine id and by login, or by name when the login is
            // blank. consumedOnline ensures one live peer is attached to at most one saved entry,
            // even when it appears in both lookups.
            var onlineByMachineId = BuildOnlineLookup(onlinePeers, x => x.DeviceId);
            var onlineByUserMachine = BuildOnlineLookup(onlinePeers, x => FirstNonEmpty(x.Login, x.Name));
            var consumedOnline = new HashSet<PeerInfo>();

            // Saved entries are handled in OwnName, then UserMachine order. When two entries
            // compete for the same key, the earlier one takes the first queued live peer.
            foreach (var savedPeer in bootstrap.Peers.OrderBy(x => x.OwnName, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.UserMachine, StringComparer.OrdinalIgnoreCase))
            {
                // A match on machine id is tried first, then UserMachine against the live login or
                // name.
                var matchedPeer = TakeOnlinePeer(onlineByMachineId, savedPeer.MachineId, consumedOnline)
                                  ?? TakeOnlinePeer(onlineByUserMachine, savedPeer.UserMachine, consumedOnline);

                // A placeholder has Id 0 and IsOnline false, so CanConnect is false and the row
                // appears but cannot open a session.
                var peerInfo = matchedPeer ?? new PeerInfo
                {
                    Id = 0,
                    Role = "sender",
                    Version = "0",
                    Name = savedPeer.UserMachine,
                    Login = savedPeer.UserMachine,
                    DeviceId = savedPeer.MachineId,
                    Udp = "no",
                    Remote = "",
                    IsOnline = false
                };

                // These saved values are written onto the matched live instance itself, so the
                // same object shows the saved name and password and carries the live fields.
                peerInfo.OwnName = savedPeer.OwnName;
                peerInfo.Description = savedPeer.UserMachine;
                peerInfo.AccessPassword = savedPeer.AccessPassword ?? "";
                peerInfo.SavedListId = savedPeer.Id;
                // Group ids at or below the default map to it. Example: GroupId 0 becomes 1.0, and
                // GroupId 3 stays 3.
                peerInfo.GroupId = savedPeer.GroupId > DefaultGroupId ? savedPeer.GroupId : DefaultGroupId;

                // A peer that refers to a group the bootstrap did not return gets a new "Group
                // {id}" entry with the next sortIndex.
                if (!groups.TryGetValue(peerInfo.GroupId, out var group))
                {
                    var fallbackName = NearlyEqual(peerInfo.GroupId, DefaultGroupId) ? "All" : "Group " + peerInfo.GroupId;
                    group = new PeerGroup(peerInfo.GroupId, fallbackName, sortIndex++);
                    groups[peerInfo.GroupId] = group;
                }

                peerInfo.GroupName = group.Name;
                // A placeholder has no timestamps, so its text becomes "OFFLINE".
                peerInfo.UpdateLastPingText();
                group.Add(peerInfo);
            }

            // Only for user id 1, live peers that matched no saved entry are appended to the
            // default group. For any other user they are left out of the list.
            if (userId == 1)
            {
                var allGroup = groups[DefaultGroupId];
                foreach (var onlinePeer in onlinePeers.Where(x => !consumedOnline.Contains(x)).OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase))
                {
                    onlinePeer.GroupId = DefaultGroupId;
                    onlinePeer.GroupName = allGroup.Name;
                    allGroup.Add(onlinePeer);
                }
            }

            var result = groups.Values.ToList();
            await elog.log(
                LogPrefix,
                from,
                $"Android API groups loaded, userId={userId}, groups={result.Count}, savedUsers={bootstrap.Peers.Count}, live={onlinePeers.Count}.");
            return result;
        }

        /// <summary>
        /// Keeps one peer per live key. A later peer replaces the stored one only when it is
        /// fresher. Example: two entries for device "pc1" and login "bob", seen at 5000 and 7000,
        /// leave the one seen at 7000.
        /// </summary>
        private static List<PeerInfo> DeduplicateOnlinePeers(IEnumerable<PeerInfo> peers)
        {
            var byKey = new Dictionary<string, PeerInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (var peer in peers)
            {
                var key = GetLivePeerKey(peer);

                if (!byKey.TryGetValue(key, out var existing) ||
                    IsFresherLivePeer(peer, existing))
                {
                    byKey[key] = peer;
                }
            }

            return byKey.Values.ToList();
        }

        private static string GetLivePeerKey(PeerInfo peer)
        {
            // Normalized values are lowercased and trimmed, and the dictionary also ignores case.
            // The prefixes keep a device key and a login key with the same text apart.
            var deviceId = NormalizeKey(peer.DeviceId);
            var login = NormalizeKey(peer.Login);
            var name = NormalizeKey(peer.Name);

            // Najpewniejszy klucz:
            // jedna aktywna instancja MyDeskViewer
            // na jednym komputerze z jednym loginem.
            if (deviceId.Length > 0 && login.Length > 0)
                return "device-login:" + deviceId + "|" + login;

            if (deviceId.Length > 0)
                return "device:" + deviceId;

            if (login.Length > 0)
                return "login:" + login;

            // A name of "unknown" is treated as no name, so such peers fall through to the per-id
            // key and are never merged with each other.
            if (name.Length > 0 &&
                !name.Equals("unknown", StringComparison.OrdinalIgnoreCase))
            {
                return "name:" + name;
            }

            // Ostateczny fallback.
            return "id:" + peer.Id.ToString();
        }

        private static bool IsFresherLivePeer(PeerInfo candidate, PeerInfo existing)
        {
            // Freshness is the latest of the three timestamps. Example: Seen 100, Ping 300 and
            // Pong 200 give 300, which beats an existing 250.
            var candidateSeen = Math.Max(
                candidate.SeenMs,
                Math.Max(candidate.PingMs, candidate.PongMs));

            var existingSeen = Math.Max(
                existing.SeenMs,
                Math.Max(existing.PingMs, existing.PongMs));

            if (candidateSeen != existingSeen)
                return candidateSeen > existingSeen;

            // On equal timestamps the higher Id wins.
            return candidate.Id > existing.Id;
        }

        /// <summary>
        /// Groups peers by normalized key in input order. Peers whose key is empty are left out, so
        /// they can never be matched through this lookup.
        /// </summary>
        private static Dictionary<string, Queue<PeerInfo>> BuildOnlineLookup(IEnumerable<PeerInfo> peers, Func<PeerInfo, string> selector)
        {
            var map = new Dictionary<string, Queue<PeerInfo>>(StringComparer.OrdinalIgnoreCase);

            foreach (var peer in peers)
            {
                var key = NormalizeKey(selector(peer));
                if (key.Length == 0) continue;
                if (!map.TryGetValue(key, out var queue))
                {
                    queue = new Queue<PeerInfo>();
                    map[key] = queue;
                }
                queue.Enqueue(peer);
            }

            return map;
        }

        /// <summary>
        /// Returns the first queued peer not yet consumed and marks it as consumed. Peers already
        /// taken through the other lookup are dequeued and discarded. Returns null for a blank key
        /// or a key with no entries left.
        /// </summary>
        private static PeerInfo? TakeOnlinePeer(Dictionary<string, Queue<PeerInfo>> lookup, string key, HashSet<PeerInfo> consumed)
        {
            var normalized = NormalizeKey(key);
            if (normalized.Length == 0) return null;
            if (!lookup.TryGetValue(normalized, out var queue)) return null;

            while (queue.Count > 0)
            {
                var candidate = queue.Dequeue();
                if (!consumed.Add(candidate)) continue;
                return candidate;
            }

            return null;
        }

        private static string NormalizeKey(string value) => (value ?? "").Trim().ToLowerInvariant();

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or "" when there is
        /// none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            return "";
        }

        /// <summary>
        /// Group ids are doubles, so a tolerance of 1e-6 is used when comparing them with the
        /// default id for naming and ordering. The dictionaries still use exact keys.
        /// </summary>
        private static bool NearlyEqual(double a, double b) => Math.Abs(a - b) < 0.000001;

        private static PeerInfo ConvertFromServicePeer(eViewClientService.PeerInfoDto src)
        {
            // Every entry from the live list is marked online, which is what CanConnect and the
            // freshness logic rely on.
            var peer = new PeerInfo
            {
                Id = src.Id,
                Role = src.Role,
                Version = src.Version,
                Name = src.Name,
                Login = src.Login,
                DeviceId = src.DeviceId,
                Udp = src.Udp,
                Remote = src.Remote,
                SeenMs = src.SeenMs,
                PingMs = src.PingMs,
                PongMs = src.PongMs,
                ScreenW = src.ScreenW,
                ScreenH = src.ScreenH,
                IsOnline = true
            };

            peer.UpdateLastPingText();

            return peer;
        }

        private async void Connect_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The button's CommandParameter carries the row's PeerInfo. Wrong senders, missing
                // parameters and peers that cannot connect are ignored without a status message.
                if (sender is not Button btn)
                    return;

                if (btn.CommandParameter is not PeerInfo p)
                    return;

                if (!p.CanConnect)
                    return;

                StatusText = "Opening session to " + p.DisplayName;

                await Navigation.PushAsync(
                    new SessionPage(
                        Host.Trim(),
                        Port,
                        ClientName,
                        p.Id,
                        p.DeviceId,
                        p.DisplayName,
                        p.Remote,
                        p.Login,
                        p.AccessPassword));
            }
            catch (Exception ex)
            {
                StatusText = "Could not open the remote session.";
                await elog.log(
                    LogPrefix,
                    nameof(Connect_Clicked),
                    ex.Message);
            }
        }

        /// <summary>
        /// Bindable group for the grouped list. Collapsing a group hides its items through
        /// IsGroupVisible instead of removing them, so Count and the header texts keep counting
        /// every item. Example: 3 items with 2 online give the header "Work (3)" and the count text
        /// "2/3".
        /// </summary>
        public sealed class PeerGroup : ObservableCollection<PeerInfo>
        {
            private bool _isCollapsed;

            public PeerGroup(double id, string name, int sortOrder)
            {
                Id = id;
                Name = name;
                SortOrder = sortOrder;
                // After every add, remove or reset, visibility is applied again so new items
                // follow the collapsed state, and the header texts are raised.
                CollectionChanged += (_, _) =>
                {
                    ApplyVisibility();
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(HeaderText)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(CountText)));
                };
            }

            public double Id { get; }
            public string Name { get; }
            public int SortOrder { get; }
            public string HeaderText => $"{Name} ({Count})";
            public string CountText => $"{this.Count(x => x.IsOnline)}/{Count}";
            public string CollapseText => IsCollapsed ? "Show" : "Hide";

            public bool IsCollapsed
            {
                get => _isCollapsed;
                set
                {
                    if (_isCollapsed == value) return;
                    _isCollapsed = value;
                    ApplyVisibility();
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCollapsed)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(CollapseText)));
                }
            }

            /// <summary>
            /// Items are shown when the group is expanded and hidden when it is collapsed.
            /// </summary>
            private void ApplyVisibility()
            {
                foreach (var item in this)
                    item.IsGroupVisible = !IsCollapsed;
            }

            public void SortItems()
            {
                // Sorted online first, then by display name ignoring case. Clear and re-add raise
                // a reset and one add per item.
                var ordered = this.OrderByDescending(x => x.IsOnline).ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
                this.Clear();
                foreach (var item in ordered)
                    this.Add(item);
                ApplyVisibility();
            }
        }
        /// <summary>
        /// Bindable row model. Setters raise the computed texts that depend on them, and the change
        /// checks prevent repeated notifications.
        /// </summary>
        public sealed class PeerInfo : INotifyPropertyChanged
        {
            private int _id;
            public int Id
            {
                get => _id;
                set
                {
                    if (_id == value) return;
                    _id = value;
                    RaisePropertyChanged(nameof(Id));
                }
            }

            private string _role = "";

            /// <summary>
            /// These auto-properties raise nothing. Line2 reads Udp and Remote, so changes to them
            /// show only when another setter raises Line2.
            /// </summary>
            public string Udp { get; set; } = "";
            public string Remote { get; set; } = "";
            public string AccessPassword { get; set; } = "";
            public double GroupId { get; set; } = DefaultGroupId;
            public string GroupName { get; set; } = "All";
            private bool _isGroupVisible = true;

            public string Role
            {
                get => _role;
                set
                {
                    if (_role == value) return;
                    // Null becomes "", so the Equals call in CanConnect never runs on null.
                    _role = value ?? "";
                    RaisePropertyChanged(nameof(Role));
                    RaisePropertyChanged(nameof(Line2));
                    RaisePropertyChanged(nameof(CanConnect));
                }
            }
            private string _version = "0";

            public string Version
            {
                get => _version;
                set
                {
                    if (_version == value) return;
                    _version = value ?? "0";
                    RaisePropertyChanged(nameof(Version));
                    RaisePropertyChanged(nameof(Line2));
                }
            }
            private string _name = "";

            public string Name
            {
                get => _name;
                set
                {
                    if (_name == value) return;
                    _name = value ?? "";
                    RaisePropertyChanged(nameof(Name));
                    RaisePropertyChanged(nameof(DisplayName));
                }
            }

            private string _login = "";

            public string Login
            {
                get => _login;
                set
                {
                    if (_login == value) return;
                    _login = value ?? "";
                    RaisePropertyChanged(nameof(Login));
                    RaisePropertyChanged(nameof(DisplayName));
                }
            }

            private string _ownName = "";

            public string OwnName
            {
                get => _ownName;
                set
                {
                    if (_ownName == value) return;
                    _ownName = value ?? "";
                    RaisePropertyChanged(nameof(OwnName));
                    RaisePropertyChanged(nameof(DisplayName));
                }
            }

            private string _description = "";

            public string Description
            {
                get => _description;
                set
                {
                    if (_description == value) return;
                    _description = value ?? "";
                    RaisePropertyChanged(nameof(Description));
                    RaisePropertyChanged(nameof(Line2));
                }
            }

            private string _deviceId = "";

            public string DeviceId
            {
                get => _deviceId;
                set
                {
                    if (_deviceId == value) return;
                    _deviceId = value ?? "";
                    RaisePropertyChanged(nameof(DeviceId));
                    RaisePropertyChanged(nameof(DisplayName));
                    RaisePropertyChanged(nameof(Line2));
                    RaisePropertyChanged(nameof(MachineIdAndPingText));
                }
            }

            /// <summary>
            /// Unix time in milliseconds, as UpdateLastPingText compares them with the current UTC
            /// time in milliseconds. 0 means unknown.
            /// </summary>
            public long SeenMs { get; set; }
            public long PingMs { get; set; }
            public long PongMs { get; set; }
            public int ScreenW { get; set; }
            public int ScreenH { get; set; }
            /// <summary>
            /// Id of the saved list entry. It stays 0 for live peers that matched no saved entry.
            /// </summary>
            public double SavedListId { get; set; }

            private bool _isOnline;

            public bool IsOnline
            {
                get => _isOnline;
                set
                {
                    if (_isOnline == value) return;
                    _isOnline = value;
                    RaisePropertyChanged(nameof(IsOnline));
                    RaisePropertyChanged(nameof(CanConnect));
                    RaisePropertyChanged(nameof(Line2));
                    RaisePropertyChanged(nameof(StatusColor));
                }
            }

            public bool IsGroupVisible
            {
                get => _isGroupVisible;
                set
                {
                    if (_isGroupVisible == value) return;
                    _isGroupVisible = value;
                    RaisePropertyChanged(nameof(IsGroupVisible));
                }
            }

            private string _lastPingText = "PING: -";

            public string LastPingText
            {
                get => _lastPingText;
                set
                {
                    if (_lastPingText == value) return;
                    _lastPingText = value;
                    RaisePropertyChanged(nameof(LastPingText));
                    RaisePropertyChanged(nameof(MachineIdAndPingText));
                }
            }

            /// <summary>
            /// Example: OwnName "" and Login "bob" give "bob". With all names blank, Id 7 gives
            /// "id-7", and Id 0 gives "saved computer".
            /// </summary>
            public string DisplayName => FirstNonEmpty(OwnName, Login, Name, DeviceId, Id > 0 ? "id-" + Id : "saved computer");

            public string MachineIdAndPingText
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(DeviceId))
                        return DeviceId + " | " + LastPingText;

                    return LastPingText;
                }
            }

            public Color StatusColor => IsOnline ? Color.FromArgb("#27BF49") : Color.FromArgb("#808080");

            /// <summary>
            /// Requires a live entry with a positive server id and role "sender". Saved
            /// placeholders fail on both of the first two conditions.
            /// </summary>
            public bool CanConnect => IsOnline && Id > 0 && Role.Equals("sender", StringComparison.OrdinalIgnoreCase);

            public string Line2
            {
                get
                {
                    if (!IsOnline)
                    {
                        var offlineText = FirstNonEmpty(Description, DeviceId);
                        return offlineText.Length == 0
                            ? "offline"
                            : "offline, " + offlineText;
                    }

                    // Only the exact value "no" means tcp, and any other value, including "",
                    // reads as udp. Example: sender, "no", "r", "2", 1920x1080 gives "sender: tcp,
                    // r, 2, 1920x1080".
                    var proto = Udp == "no" ? "tcp" : "udp";
                    var liveText = $"{Role}: {proto}, {Remote}, {Version}, {ScreenW}x{ScreenH}";

                    if (!string.IsNullOrWhiteSpace(Description))
                        return Description + " • " + liveText;

                    return liveText;
                }
            }

            /// <summary>
            /// Copies only the live fields. The saved-entry fields (OwnName, Description,
            /// AccessPassword, GroupId, GroupName and SavedListId) keep their values.
            /// </summary>
            public void UpdateFrom(PeerInfo src)
            {
                Id = src.Id;
                Role = src.Role;
                Version = src.Version;
                Name = src.Name;
                Login = src.Login;
                DeviceId = src.DeviceId;
                Udp = src.Udp;
                Remote = src.Remote;
                SeenMs = src.SeenMs;
                PingMs = src.PingMs;
                PongMs = src.PongMs;
                ScreenW = src.ScreenW;
                ScreenH = src.ScreenH;
                IsOnline = src.IsOnline;

                UpdateLastPingText();
            }

            public void UpdateLastPingText()
            {
                // The text is computed at call time and does not tick by itself.
                var lastSeen = Math.Max(SeenMs, Math.Max(PingMs, PongMs));

                // With no timestamp the text is "PING: -" when online and "OFFLINE" otherwise, so
                // IsOnline must be set before this call.
                if (lastSeen <= 0)
                {
                    LastPingText = IsOnline ? "PING: -" : "OFFLINE";
                    return;
                }

                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Integer division truncates, and future timestamps clamp to 0. Example: an age of
                // 12,345 ms gives "PING: 12s ago".
                var ageSec = Math.Max(0, (now - lastSeen) / 1000);

                LastPingText = $"PING: {ageSec}s ago";
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            private void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            {
                PropertyChanged?.Invoke(this,
                                        new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Hides the inherited event. Because the class lists INotifyPropertyChanged again, the
        /// interface's event maps to this declaration, so listeners that subscribe through the
        /// interface receive what RaisePropertyChanged sends.
        /// </summary>
        public new event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Without an explicit name, CallerMemberName supplies the calling member's name.
        /// </summary>
        private void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
