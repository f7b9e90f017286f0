/*
 * Lets the user browse either the phone's storage or the connected computer's folders, and copy
 * one selected file or folder in either direction. Remote browsing sends a request and waits on a
 * TaskCompletionSource. HandlePacketAsync completes it when the response packet marked done
 * arrives, and drops packets for any older request id. A send runs the whole protocol sequence
 * inside SendPhoneToRemoteAsync: transfer start, then begin, chunks and end for each entry, then
 * transfer end. A receive only sends a download request; HandlePacketAsync then writes the
 * arriving entries into streams kept in an IncomingTransfer. A nonzero _activeTransferId marks a
 * running transfer, which blocks side switching, selecting, opening and new transfers until
 * FinishTransfer clears it on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using elmetix;
using pl.elmetix.eViewCore;
namespace pl.elmetix.MyDeskViewerA
{
    /// <summary>
    /// File transfer panel between the phone and the connected remote computer.
    /// </summary>
    internal sealed class SessionFileTransferPanel : ContentView
    {
        private const string LogPrefix = "SessionFileTransferPanel.cs";

        private readonly eViewClientService _svc;
        /// <summary>
        /// Created and owned by the panel; its RootChanged event reloads the phone side through
        /// PhoneStorage_RootChanged.
        /// </summary>
        private readonly DeviceFileStorage _phoneStorage;
        /// <summary>
        /// Backing list for _list. Each refresh of either side clears and rebuilds it, so a row
        /// carries a PhoneNode or a RemotePath depending on which side built it.
        /// </summary>
        private readonly ObservableCollection<BrowserRow> _rows = new ObservableCollection<BrowserRow>();
        private readonly CollectionView _list;
        private readonly Label _pathLabel;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progress;
        private readonly Button _phoneButton;
        private readonly Button _remoteButton;
        private readonly Button _sendButton;
        private readonly Button _receiveButton;
        private readonly Button _cancelButton;
        private readonly Button _chooseRootButton;

        /// <summary>
        /// Path from the phone root to the folder being listed, as (native id, name) pairs. Element
        /// 0 is the root and the last element is the folder shown. A count above 1 means a folder
        /// below the root is open, which receiving requires as its destination.
        /// </summary>
        private readonly List<(string Id, string Name)> _phoneStack = new List<(string, string)>();
        /// <summary>
        /// Starts false, so the panel first shows the remote side.
        /// </summary>
        private bool _showPhone;
        /// <summary>
        /// Empty means the remote top level, shown as "This PC". Sending is refused while it is
        /// empty.
        /// </summary>
        private string _remotePath = "";

        /// <summary>
        /// Incremented once per browse attempt. _pendingBrowseRequestId holds the latest id, and
        /// _browseLock guards that id, the entry buffer and _browseTcs together, so the request
        /// side and the packet side see them consistently.
        /// </summary>
        private int _browseRequestId;
        private readonly object _browseLock = new object();
        private int _pendingBrowseRequestId;
        /// <summary>
        /// Collects entries across several browse response packets for the same request until the
        /// packet marked done arrives.
        /// </summary>
        private List<FileManagerProtocol.Entry> _pendingBrowseEntries = new List<FileManagerProtocol.Entry>();
        private TaskCompletionSource<(string Path, List<FileManagerProtocol.Entry> Entries)> _browseTcs;

        /// <summary>
        /// Zero means idle and any other value is the id of the running send or receive. It is read
        /// with Volatile and written with Interlocked throughout.
        /// </summary>
        private int _activeTransferId;
        /// <summary>
        /// Cancelled by the Cancel button, by a remote Cancel packet or on session close. It is
        /// disposed when replaced by SetActiveTransfer or when FinishTransfer runs.
        /// </summary>
        private CancellationTokenSource _transferCts;
        /// <summary>
        /// Set only while receiving; chunk and entry packets whose transfer id differs from it are
        /// ignored.
        /// </summary>
        private IncomingTransfer _incoming;
        /// <summary>
        /// Environment.TickCount64 of the last progress update shown, used by UpdateProgress to
        /// limit updates to one per 100 ms.
        /// </summary>
        private long _lastProgressUiTick;

        /// <summary>
        /// Builds the whole view in code, wires the storage and packet events, and leaves the panel
        /// hidden with the remote side active.
        /// </summary>
        public SessionFileTransferPanel(eViewClientService svc)
        {
            _svc = svc;
            _phoneStorage = new DeviceFileStorage();
            _phoneStorage.RootChanged += PhoneStorage_RootChanged;
            // Packets arrive on the connection's reader; the panel handles them on the UI thread,
            // one at a time and in order.
            _svc.OnFileManagerPacket += packet => MainThread.InvokeOnMainThreadAsync(() => HandlePacketAsync(packet));

            _phoneButton = SmallButton("Phone");
            _phoneButton.Clicked += PhoneButton_Clicked;
            _remoteButton = SmallButton("Remote");
            _remoteButton.Clicked += RemoteButton_Clicked;
            _chooseRootButton = SmallButton("PA");
            _chooseRootButton.Clicked += ChooseRootButton_Clicked;
            // Only the two side switches get the wider, taller style; the other top buttons keep
            // the 30-high SmallButton size.
            MakeTopButtonLarger(_phoneButton, 64);
            MakeTopButtonLarger(_remoteButton, 64);
            var upButton = SmallButton("Up");
            upButton.Clicked += UpButton_Clicked;
            var openButton = SmallButton("Open");
            openButton.Clicked += OpenButton_Clicked;
            var refreshButton = SmallButton("Refresh");
            refreshButton.Clicked += RefreshButton_Clicked;
            var closeButton = SmallButton("Close");
            closeButton.Clicked += CloseButton_Clicked;

            _sendButton = SmallButton("Send to Remote");
            _sendButton.Clicked += SendButton_Clicked;
            _receiveButton = SmallButton("Receive to Phone");
            _receiveButton.Clicked += ReceiveButton_Clicked;
            _cancelButton = SmallButton("Cancel");
            _cancelButton.Clicked += CancelButton_Clicked;

            _pathLabel = new Label { FontSize = 10, TextColor = Colors.White, LineBreakMode = LineBreakMode.MiddleTruncation };
            _statusLabel = new Label { FontSize = 10, TextColor = Colors.White };
            _progress = new ProgressBar { Progress = 0 };

            // Each row is a two-column grid: the name stretches and the size takes only the width
            // it needs.
            _list = new CollectionView
            {
                ItemsSource = _rows,
                SelectionMode = SelectionMode.Single,
                ItemTemplate = new DataTemplate(() =>
                {
                    var name = new Label { FontSize = 11, TextColor = Colors.White };
                    name.SetBinding(Label.TextProperty, nameof(BrowserRow.Name));
                    var size = new Label { FontSize = 10, TextColor = Colors.LightGray, HorizontalTextAlignment = TextAlignment.End };
                    size.SetBinding(Label.TextProperty, nameof(BrowserRow.SizeText));
                    var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Padding = new Thickness(6, 4) };
                    Add(row, name, 0);
                    Add(row, size, 1);
                    // One tap selects a row, two taps open a folder.
                    var select = new TapGestureRecognizer();
                    // A single tap goes through SelectRow, so it is ignored while a transfer runs,
                    // the same as opening.
                    select.Tapped += (s, e) => { if (row.BindingContext is BrowserRow r) SelectRow(r); };
                    var open = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
                    open.Tapped += async (s, e) => { if (row.BindingContext is BrowserRow r) await OpenRowAsync(r, "DoubleTap"); };
                    row.GestureRecognizers.Add(select);
                    row.GestureRecognizers.Add(open);
                    return row;
                })
            };
            // Keeps the Send and Receive enabled state in step with the current selection.
            _list.SelectionChanged += List_SelectionChanged;

            // One Auto-width column per button, in the order of the array below.
            var top = new Grid { ColumnSpacing = 4 };
            var topButtons = new View[] { _phoneButton, _remoteButton, _chooseRootButton, upButton, openButton, refreshButton, closeButton };
            for (int i = 0; i < topButtons.Length; i++)
            {
                top.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                Add(top, topButtons[i], i);
            }

            var actions = new Grid { ColumnSpacing = 4, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
            Add(actions, _sendButton, 0);
            Add(actions, _receiveButton, 1);
            Add(actions, _cancelButton, 2);

            // Rows are, in order: buttons, path, list (the Star row takes the remaining height),
            // actions, progress bar, status.
            var layout = new Grid
            {
                Padding = 6,
                RowSpacing = 4,
                BackgroundColor = Color.FromArgb("#EE181818"),
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };
            layout.Add(top, 0, 0);
            layout.Add(_pathLabel, 0, 1);
            layout.Add(_list, 0, 2);
            layout.Add(actions, 0, 3);
            layout.Add(_progress, 0, 4);
            layout.Add(_statusLabel, 0, 5);

            Content = layout;
            // Hidden until ShowAsync. UpdateSideButtons applies the initial remote-side
            // highlighting and button states.
            IsVisible = false;
            UpdateSideButtons();
        }

        /// <summary>
        /// Reloads the current side every time the panel is shown. The phone side keeps its open
        /// folder because forceRoot is false.
        /// </summary>
        public async Task ShowAsync()
        {
            IsVisible = true;
            if (_showPhone)
                await EnsurePhoneRootAndRefreshAsync(false);
            else
                await RefreshRemoteAsync();
        }

        /// <summary>
        /// Posts its UI update to the main thread and does not wait for the stream disposal it
        /// starts.
        /// </summary>
        public void ResetForSessionClose()
        {
            try { _transferCts?.Cancel(); } catch { }
            // DisposeIncomingAsync reads _incoming before its first await, so clearing _incoming
            // two lines later does not stop the open streams from being closed.
            _ = DisposeIncomingAsync();
            Interlocked.Exchange(ref _activeTransferId, 0);
            _incoming = null;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _statusLabel.Text = "Session closed";
                _progress.Progress = 0;
                UpdateActionButtons();
            });
        }

        /// <summary>
        /// Shared style for every panel button; callers attach their own handlers.
        /// </summary>
        private static Button SmallButton(string text)
        {
            return new Button
            {
                Text = text,
                FontSize = 9,
                Padding = new Thickness(6, 1),
                HeightRequest = 30,
                MinimumHeightRequest = 30,
                BackgroundColor = Color.FromArgb("#FF303030"),
                BorderColor = Colors.Gray,
                BorderWidth = 1,
                TextColor = Colors.White
            };
        }

        private static void MakeTopButtonLarger(Button button, double width)
        {
            button.WidthRequest = width;
            button.MinimumWidthRequest = width;
            button.HeightRequest = 34;
            button.MinimumHeightRequest = 34;
            button.FontSize = 9.5;
            button.Padding = new Thickness(7, 2);
        }

        /// <summary>
        /// Sets the column and adds the view; the row stays at the default 0, which suits the
        /// single-row grids here.
        /// </summary>
        private static void Add(Grid grid, View view, int column)
        {
            Grid.SetColumn(view, column);
            grid.Children.Add(view);
        }

        /// <summary>
        /// Refused during a transfer. The selection is cleared before the reload so Send or Receive
        /// cannot stay enabled for a row from the other side while the new list loads.
        /// </summary>
        private async Task SwitchSideAsync(bool phone)
        {
            if (Volatile.Read(ref _activeTransferId) != 0) return;
            _showPhone = phone;
            _list.SelectedItem = null;
            UpdateSideButtons();
            if (phone)
                await EnsurePhoneRootAndRefreshAsync(false);
            else
                await RefreshRemoteAsync();
        }

        /// <summary>
        /// Green marks the active side. The PA button appears only on the phone side.
        /// </summary>
        private void UpdateSideButtons()
        {
            _phoneButton.BackgroundColor = _showPhone ? Color.FromArgb("#FF276B32") : Color.FromArgb("#FF303030");
            _remoteButton.BackgroundColor = !_showPhone ? Color.FromArgb("#FF276B32") : Color.FromArgb("#FF303030");
            _chooseRootButton.IsVisible = _showPhone;
            UpdateActionButtons();
        }

        /// <summary>
        /// Send needs an idle panel, the phone side, a selected row and CurrentSid &gt; 0. Receive
        /// needs an idle panel, the remote side, a selected row and a phone folder below the root.
        /// For example, a _phoneStack holding only the root has Count 1, so Receive stays disabled.
        /// Cancel is enabled only while a transfer runs.
        /// </summary>
        private void UpdateActionButtons()
        {
            bool busy = Volatile.Read(ref _activeTransferId) != 0;
            bool selected = _list.SelectedItem is BrowserRow;
            _sendButton.IsEnabled = !busy && _showPhone && selected && _svc.CurrentSid > 0;
            _receiveButton.IsEnabled = !busy && !_showPhone && selected && _phoneStack.Count > 1;
            _cancelButton.IsEnabled = busy;
        }

        /// <summary>
        /// Sets the selection explicitly from a single tap, then shows the row's kind and name.
        /// </summary>
        private void SelectRow(BrowserRow row)
        {
            if (Volatile.Read(ref _activeTransferId) != 0) return;
            _list.SelectedItem = row;
            UpdateActionButtons();
            string kind = row.IsDirectory ? "folder" : "file";
            _statusLabel.Text = "Selected " + kind + ": " + row.Name;
        }

        /// <summary>
        /// A false result from ChooseRootAsync means the access settings could not be opened. If a
        /// root exists afterwards, the stack is reset and the root is listed; otherwise the user is
        /// asked to grant access.
        /// </summary>
        private async Task ChoosePhoneRootAsync()
        {
            if (Volatile.Read(ref _activeTransferId) != 0) return;

            bool opened = await _phoneStorage.ChooseRootAsync();
            if (!opened)
            {
                _statusLabel.Text = "Phone storage access settings could not be opened.";
                return;
            }

            if (_phoneStorage.HasRoot)
            {
                _phoneStack.Clear();
                await EnsurePhoneRootAndRefreshAsync(true);
            }
            else
            {
                _statusLabel.Text = "Enable All files access for MyDeskViewer, then return to the app.";
            }
        }

        /// <summary>
        /// Works on the main thread because it touches _phoneStack and the UI. The list reloads at
        /// the new root only when the phone side is showing; otherwise the emptied stack makes the
        /// next phone view start at the root.
        /// </summary>
        private void PhoneStorage_RootChanged()
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    _phoneStack.Clear();
                    if (_showPhone)
                        await EnsurePhoneRootAndRefreshAsync(true);
                }
                catch (Exception ex)
                {
                    _statusLabel.Text = "Could not read phone storage.";
                    await elog.log(LogPrefix, nameof(PhoneStorage_RootChanged), ex.ToString(), false);
                }
            });
        }

        /// <summary>
        /// Without a root it clears the list and stack and shows how to grant access. With an empty
        /// stack, or with forceRoot set, it replaces the stack with the root before listing.
        /// Exceptions are logged and reported in the status line.
        /// </summary>
        private async Task EnsurePhoneRootAndRefreshAsync(bool forceRoot)
        {
            try
            {
                if (!_phoneStorage.HasRoot)
                {
                    _rows.Clear();
                    _phoneStack.Clear();
                    _pathLabel.Text = "Phone storage access is not enabled";
                    _statusLabel.Text = "Tap PA and enable All files access once.";
                    UpdateActionButtons();
                    return;
                }

                if (_phoneStack.Count == 0 || forceRoot)
                {
                    var root = await _phoneStorage.GetRootAsync();
                    // A null root returns before the stack is cleared, so the stack and the list
                    // stay as they were.
                    if (root == null) return;
                    _phoneStack.Clear();
                    _phoneStack.Add((root.NativeId, root.Name));
                }

                await RefreshPhoneAsync();
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Could not read phone storage.";
                await elog.log(LogPrefix, nameof(EnsurePhoneRootAndRefreshAsync), ex.ToString(), false);
            }
        }

        /// <summary>
        /// Dispatches to the side that is showing.
        /// </summary>
        private async Task RefreshAsync()
        {
            if (_showPhone)
                await EnsurePhoneRootAndRefreshAsync(false);
            else
                await RefreshRemoteAsync();
        }

        /// <summary>
        /// Lists the children of the last stack entry in the order storage returns them; unlike the
        /// remote side, nothing is sorted here.
        /// </summary>
        private async Task RefreshPhoneAsync()
        {
            if (_phoneStack.Count == 0) return;
            string dirId = _phoneStack[_phoneStack.Count - 1].Id;
            var children = await _phoneStorage.ListChildrenAsync(dirId);

            _list.SelectedItem = null;
            _rows.Clear();
            foreach (var n in children)
            {
                _rows.Add(new BrowserRow
                {
                    Name = n.Name,
                    SizeText = n.IsDirectory ? "" : FormatBytes(n.Size),
                    IsDirectory = n.IsDirectory,
                    PhoneNode = n
                });
            }
            // For example, a stack holding names Internal and DCIM gives "Phone / Internal /
            // DCIM".
            _pathLabel.Text = "Phone / " + string.Join(" / ", _phoneStack.Select(x => x.Name));
            _statusLabel.Text = children.Count + " item(s)";
            UpdateActionButtons();
        }

        /// <summary>
        /// Makes up to two attempts. Only a timeout leads to a retry; any other exception ends the
        /// loop after the first failure.
        /// </summary>
        private async Task RefreshRemoteAsync()
        {
            if (_svc.CurrentSid <= 0)
            {
                _statusLabel.Text = "Remote session is not connected.";
                return;
            }

            Exception lastError = null;
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                // Each attempt gets a new id, so late packets from the timed-out first attempt
                // fail HandlePacketAsync's id check and are dropped.
                int requestId = Interlocked.Increment(ref _browseRequestId);
                // With RunContinuationsAsynchronously, the code after the await below does not run
                // inline inside HandlePacketAsync's TrySetResult call.
                var tcs = new TaskCompletionSource<(string Path, List<FileManagerProtocol.Entry> Entries)>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
 
                // Registered before the request is sent, so the handler can match the response
                // whenever it arrives.
                lock (_browseLock)
                {
                    _pendingBrowseRequestId = requestId;
                    _pendingBrowseEntries = new List<FileManagerProtocol.Entry>();
                    _browseTcs = tcs;
                }
 
                _statusLabel.Text = attempt == 1 ? "Reading remote directory..." : "Retrying remote directory...";
 
                try
                {
                    await elog.log(LogPrefix, nameof(RefreshRemoteAsync),
                        "FILE-MANAGER browse tx request=" + requestId + ", attempt=" + attempt +
                        ", sid=" + _svc.CurrentSid + ", path=" + _remotePath, true);
                    await _svc.SendFileManagerPacketAsync(
                        FileManagerProtocol.BuildBrowseRequest(requestId, _remotePath),
                        nameof(RefreshRemoteAsync));
 
                    // WaitAsync throws TimeoutException after 8 seconds; the finally block then
                    // unregisters this attempt's TCS.
                    var result = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(8));
 
                    // The path reported by the response replaces the one requested, and the label,
                    // Up and Send all use it.
                    _remotePath = result.Path;
                    _list.SelectedItem = null;
                    _rows.Clear();
                    // OrderByDescending on the bool puts folders first; names then sort
                    // case-insensitively.
                    foreach (var e in result.Entries.OrderByDescending(x => x.IsDirectory).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        _rows.Add(new BrowserRow
                        {
                            Name = e.Name,
                            SizeText = e.IsDirectory ? "" : FormatBytes(e.Size),
                            IsDirectory = e.IsDirectory,
                            RemotePath = e.FullPath
                        });
                    }
 
                    _pathLabel.Text = string.IsNullOrWhiteSpace(_remotePath) ? "Remote / This PC" : "Remote / " + _remotePath;
                    _statusLabel.Text = result.Entries.Count + " item(s)";
                    await elog.log(LogPrefix, nameof(RefreshRemoteAsync),
                        "FILE-MANAGER browse rx request=" + requestId +
                        ", entries=" + result.Entries.Count +
                        ", path=" + _remotePath, true);
                    UpdateActionButtons();
                    return;
                }
                catch (TimeoutException ex)
                {
                    lastError = ex;
                    await elog.log(LogPrefix, nameof(RefreshRemoteAsync),
                        "FILE-MANAGER browse timeout request=" + requestId +
                        ", attempt=" + attempt +
                        ", sid=" + _svc.CurrentSid +
                        ", path=" + _remotePath, true);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    await elog.log(LogPrefix, nameof(RefreshRemoteAsync),
                        "FILE-MANAGER browse failed request=" + requestId +
                        ", attempt=" + attempt + ": " + ex, true);
                    break;
                }
                finally
                {
                    lock (_browseLock)
                    {
                        // Clears only this attempt's TCS, so a newer request's registration is
                        // never wiped.
                        if (_pendingBrowseRequestId == requestId && ReferenceEquals(_browseTcs, tcs))
                            _browseTcs = null;
                    }
                }
            }
 
            // Reached after two timeouts, or after the first failure that is not a timeout.
            _statusLabel.Text = lastError is TimeoutException
                ? "Remote directory request timed out after retry."
                : "Could not read the remote directory.";
        }

        private async Task OpenSelectedAsync()
        {
            if (!(_list.SelectedItem is BrowserRow row)) return;
            await OpenRowAsync(row, nameof(OpenSelectedAsync));
        }

        /// <summary>
        /// Only folders open; files and calls during a transfer are ignored. The phone side pushes
        /// the node onto _phoneStack and lists it. The remote side sets _remotePath to the row's
        /// full path and asks the remote for it. from names the caller for the log.
        /// </summary>
        private async Task OpenRowAsync(BrowserRow row, string from)
        {
            if (Volatile.Read(ref _activeTransferId) != 0) return;
            if (!row.IsDirectory) return;

            if (_showPhone)
            {
                var n = row.PhoneNode;
                if (n == null || !n.IsDirectory) return;
                _list.SelectedItem = null;
                _phoneStack.Add((n.NativeId, n.Name));
                _statusLabel.Text = "Opening phone folder...";
                await elog.log(LogPrefix, from, "FILE-MANAGER open phone path=" + n.NativeId + ", name=" + n.Name, true);
                await RefreshPhoneAsync();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(row.RemotePath)) return;
                _list.SelectedItem = null;
                _remotePath = row.RemotePath;
                _statusLabel.Text = "Opening remote folder...";
                await elog.log(LogPrefix, from, "FILE-MANAGER open remote path=" + _remotePath + ", name=" + row.Name, true);
                await RefreshRemoteAsync();
            }
        }

        /// <summary>
        /// Not blocked during a transfer. On the phone side it pops one level but never removes the
        /// root. On the remote side RemoteParent gives the parent, or "" for the top level.
        /// </summary>
        private async Task UpAsync()
        {
            if (_showPhone)
            {
                if (_phoneStack.Count > 1) _phoneStack.RemoveAt(_phoneStack.Count - 1);
                await EnsurePhoneRootAndRefreshAsync(false);
            }
            else
            {
                _remotePath = RemoteParent(_remotePath);
                await RefreshRemoteAsync();
            }
        }

        /// <summary>
        /// The transfer id stays set after this method returns successfully. The panel stays busy
        /// until the remote's TransferEnd acknowledgement reaches HandlePacketAsync, which calls
        /// FinishTransfer.
        /// </summary>
        private async Task SendPhoneToRemoteAsync()
        {
            if (Volatile.Read(ref _activeTransferId) != 0) return;
            if (!_showPhone) return;
            if (_svc.CurrentSid <= 0)
            {
                _statusLabel.Text = "Remote session is not connected.";
                return;
            }
            if (string.IsNullOrWhiteSpace(_remotePath))
            {
                _statusLabel.Text = "Choose a destination folder on Remote first.";
                await elog.log(LogPrefix, nameof(SendPhoneToRemoteAsync), "FILE-MANAGER send blocked because remote destination is not selected.", true);
                return;
            }
            if (!(_list.SelectedItem is BrowserRow row) || row.PhoneNode == null)
            {
                _statusLabel.Text = "Select a phone file or folder.";
                return;
            }

            // Exactly one node is selected, so the transfer start reports 1 item even when a
            // folder expands into many entries.
            var selected = new List<DeviceFileNode> { row.PhoneNode };
            var cts = new CancellationTokenSource();
            // The token is taken now: FinishTransfer may dispose cts while the loop still runs.
            var token = cts.Token;
            int transferId = NewTransferId();
            SetActiveTransfer(transferId, cts);

            try
            {
                _statusLabel.Text = "Preparing phone files...";
                await elog.log(LogPrefix, nameof(SendPhoneToRemoteAsync),
                    "FILE-MANAGER send begin transfer=" + transferId + ", selected=" + selected.Count + ", target=" + _remotePath, true);
                var entries = await _phoneStorage.BuildSendEntriesAsync(selected);
                // Only files count toward the total. For example, a folder holding files of 1000
                // and 24 bytes gives 1024.
                long totalBytes = entries.Where(x => !x.IsDirectory).Sum(x => x.Size);

                await _svc.SendFileManagerPacketAsync(
                    FileManagerProtocol.BuildTransferStart(transferId, totalBytes, selected.Count, _remotePath),
                    nameof(SendPhoneToRemoteAsync));

                long sent = 0;
                int fileId = 0;
                // One buffer is reused for every chunk of every file.
                var buffer = new byte[FileManagerProtocol.ChunkBytes];

                foreach (var e in entries)
                {
                    // Cancellation is checked before each entry and each chunk, and the token is
                    // also passed to ReadAsync.
                    token.ThrowIfCancellationRequested();
                    // Entry ids count from 1 in entry order and pair each file's chunks and end
                    // with its EntryBegin.
                    int entryId = ++fileId;
                    await _svc.SendFileManagerPacketAsync(
                        FileManagerProtocol.BuildEntryBegin(transferId, entryId, e.IsDirectory, e.Size, e.RelativePath),
                        nameof(SendPhoneToRemoteAsync));

                    if (!e.IsDirectory)
                    {
                        await using (var input = await _phoneStorage.OpenReadAsync(e.NativeId))
                        {
                            long offset = 0;
                            while (true)
                            {
                                token.ThrowIfCancellationRequested();
                                int read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
                                if (read <= 0) break;
                                await _svc.SendFileManagerPacketAsync(
                                    FileManagerProtocol.BuildChunk(transferId, entryId, offset, buffer.AsSpan(0, read)),
                                    nameof(SendPhoneToRemoteAsync));
                                // offset is the position within the current file, sent counts
                                // bytes across all files for progress.
                                offset += read;
                                sent += read;
                                UpdateProgress("Sending", e.RelativePath, sent, totalBytes);
                            }
                        }
                    }

                    await _svc.SendFileManagerPacketAsync(
                        FileManagerProtocol.BuildEntryEnd(transferId, entryId),
                        nameof(SendPhoneToRemoteAsync));
                }

                await _svc.SendFileManagerPacketAsync(
                    FileManagerProtocol.BuildTransferEnd(transferId, false, true, "Files sent to remote computer."),
                    nameof(SendPhoneToRemoteAsync));
                // Progress shows the full total, but the transfer stays active until the remote
                // confirms.
                UpdateProgress("Sent", "Waiting for remote confirmation", totalBytes, totalBytes);
            }
            catch (OperationCanceledException)
            {
                // Tells the remote the transfer is cancelled, then finishes locally.
                await SendCancelSafeAsync(transferId);
                FinishTransfer("Transfer cancelled", false);
            }
            catch (Exception ex)
            {
                // Tries to send a failed TransferEnd; a failure of that send is ignored so the
                // local state still finishes.
                try
                {
                    await _svc.SendFileManagerPacketAsync(
                        FileManagerProtocol.BuildTransferEnd(transferId, false, false, "Transfer failed"),
                        nameof(SendPhoneToRemoteAsync));
                }
                catch { }
                FinishTransfer("Send failed", false);
                await elog.log(LogPrefix, nameof(SendPhoneToRemoteAsync), ex.ToString(), false);
            }
        }

        /// <summary>
        /// The destination is the phone folder currently open, which must be below the root. The
        /// IncomingTransfer is created before the request is sent so the packets that answer it
        /// find a matching id. After the request goes out, HandlePacketAsync does the rest.
        /// </summary>
        private async Task ReceiveRemoteToPhoneAsync()
        {
            if (Volatile.Read(ref _activeTransferId) != 0) return;
            if (_showPhone) return;
            if (_phoneStack.Count <= 1)
            {
                _statusLabel.Text = "Choose a destination folder on Phone first.";
                return;
            }
            if (!(_list.SelectedItem is BrowserRow row) || string.IsNullOrWhiteSpace(row.RemotePath))
            {
                _statusLabel.Text = "Select a remote file or folder.";
                return;
            }

            var paths = new List<string> { row.RemotePath };
            int transferId = NewTransferId();
            var cts = new CancellationTokenSource();
            SetActiveTransfer(transferId, cts);

            _incoming = new IncomingTransfer
            {
                TransferId = transferId,
                BaseDirectoryId = _phoneStack[_phoneStack.Count - 1].Id
            };

            _statusLabel.Text = "Requesting remote files...";
            _progress.Progress = 0;

            try
            {
                await _svc.SendFileManagerPacketAsync(
                    FileManagerProtocol.BuildDownloadRequest(transferId, paths),
                    nameof(ReceiveRemoteToPhoneAsync));
            }
            catch (Exception ex)
            {
                FinishTransfer("Receive request failed: " + ex.Message, false);
            }
        }

        /// <summary>
        /// The first byte selects the packet type and the fields are read from offset 1. Unknown
        /// types and packets that fail to parse are ignored.
        /// </summary>
        private async Task HandlePacketAsync(byte[] packet)
        {
            if (packet.Length == 0) return;
            int p = 1;
            byte type = packet[0];

            if (type == FileManagerProtocol.BrowseResponse)
            {
                if (!FileManagerProtocol.TryReadBrowseResponse(packet, p,
                    out int requestId, out string path, out bool done, out var entries))
                    return;

                // Only the final packet of a listing is logged.
                if (done)
                    await elog.log(LogPrefix, nameof(HandlePacketAsync),
                        "FILE-MANAGER browse packet request=" + requestId +
                        ", done=" + done +
                        ", entries=" + entries.Count +
                        ", path=" + path, true);
 
                TaskCompletionSource<(string Path, List<FileManagerProtocol.Entry> Entries)> tcsToComplete = null;
                List<FileManagerProtocol.Entry> completedEntries = null;
                lock (_browseLock)
                {
                    // Returning inside the lock releases it; entries for any request other than
                    // the latest are dropped.
                    if (requestId != _pendingBrowseRequestId)
                        return;
 
                    _pendingBrowseEntries.AddRange(entries);
 
                    if (done)
                    {
                        // The buffer is copied and then replaced, so the caller's list is not
                        // shared with later requests.
                        completedEntries = _pendingBrowseEntries.ToList();
                        tcsToComplete = _browseTcs;
                        _browseTcs = null;
                        _pendingBrowseEntries = new List<FileManagerProtocol.Entry>();
                    }
                }

                // The TCS is completed outside the lock.
                if (done && tcsToComplete != null && completedEntries != null)
                    tcsToComplete.TrySetResult((path, completedEntries));

                return;
            }

            if (type == FileManagerProtocol.TransferStart)
            {
                // Accepted only for the receive that is in progress; it sets the total used by the
                // progress bar.
                if (!FileManagerProtocol.TryReadTransferStart(packet, p, out int id, out long total, out int items, out _))
                    return;
                var transfer = _incoming;
                if (transfer == null || transfer.TransferId != id) return;
                transfer.TotalBytes = total;
                UpdateProgress("Receiving", "Starting...", 0, total);
            }
            else if (type == FileManagerProtocol.EntryBegin)
            {
                if (!FileManagerProtocol.TryReadEntryBegin(packet, p,
                    out int transferId, out int entryId, out bool dir, out long size, out string rel))
                    return;
                var transfer = _incoming;
                if (transfer == null || transfer.TransferId != transferId) return;
                // Rooted paths and paths with a ".." segment are refused. No stream is created for
                // them, so their chunks fail the Streams lookup below and are dropped.
                if (!IsRelativeInsideBase(rel))
                {
                    await elog.log(LogPrefix, nameof(HandlePacketAsync), "FILE-MANAGER entry skipped, invalid relative path=" + rel, false);
                    return;
                }
                Stream stream = await _phoneStorage.CreateWriteEntryAsync(transfer.BaseDirectoryId, rel, dir);
                // A null stream, as may happen for a folder, is not stored, so that entry simply
                // receives no data.
                if (stream != null) transfer.Streams[entryId] = stream;
                UpdateProgress("Receiving", rel, transfer.ReceivedBytes, transfer.TotalBytes);
            }
            else if (type == FileManagerProtocol.Chunk)
            {
                if (!FileManagerProtocol.TryReadChunk(packet, p, out int transferId, out int entryId, out long offset, out var data))
                    return;
                var transfer = _incoming;
                if (transfer == null || transfer.TransferId != transferId) return;
                if (!transfer.Streams.TryGetValue(entryId, out Stream stream)) return;
                // A seekable stream is moved to the packet's offset if needed; a non-seekable
                // stream is written in arrival order.
                if (stream.CanSeek && stream.Position != offset) stream.Position = offset;
                await stream.WriteAsync(data.Array.AsMemory(data.Offset, data.Count));
                transfer.ReceivedBytes += data.Count;
                UpdateProgress("Receiving", "File data", transfer.ReceivedBytes, transfer.TotalBytes);
            }
            else if (type == FileManagerProtocol.EntryEnd)
            {
                if (!FileManagerProtocol.TryReadEntryEnd(packet, p, out int transferId, out int entryId)) return;
                var transfer = _incoming;
                if (transfer == null || transfer.TransferId != transferId) return;
                // Closing the stream at EntryEnd completes that file.
                if (transfer.Streams.Remove(entryId, out Stream stream))
                    await stream.DisposeAsync();
            }
            else if (type == FileManagerProtocol.TransferEnd)
            {
                if (!FileManagerProtocol.TryReadTransferEnd(packet, p, out int transferId, out bool acknowledgement, out bool success, out string message))
                    return;
                // Matching against _activeTransferId rather than _incoming lets this branch end
                // either direction: for a send it is the remote's acknowledgement, for a receive
                // it is the remote's final report.
                if (transferId != Volatile.Read(ref _activeTransferId)) return;

                // Open phone streams are flushed and closed either way; when the packet is not
                // itself an acknowledgement, that happens before the acknowledgement is sent back.
                // A send failure is ignored so the local state still finishes.
                await DisposeIncomingAsync();
                if (!acknowledgement)
                {
                    try
                    {
                        await _svc.SendFileManagerPacketAsync(
                            FileManagerProtocol.BuildTransferEnd(transferId, true, success, message),
                            nameof(HandlePacketAsync));
                    }
                    catch { }
                }

                if (!string.IsNullOrWhiteSpace(message))
                    await elog.log(LogPrefix, nameof(HandlePacketAsync), "Remote transfer result success=" + success + ", message=" + message, false);

                // A success sets the progress bar to full in FinishTransfer.
                FinishTransfer(success ? "Transfer completed" : "Transfer failed", success);
            }
            else if (type == FileManagerProtocol.Cancel)
            {
                // A remote cancel stops a running send loop through the token and closes any
                // receive streams; no cancel is sent back.
                if (!FileManagerProtocol.TryReadCancel(packet, p, out int transferId)) return;
                if (transferId != Volatile.Read(ref _activeTransferId)) return;
                try { _transferCts?.Cancel(); } catch { }
                await DisposeIncomingAsync();
                FinishTransfer("Transfer cancelled by remote", false);
            }
        }

        /// <summary>
        /// Order: cancel the token, tell the remote, close the streams, finish locally, then log. A
        /// running send loop also reaches its own cancellation handler when it sees the token.
        /// </summary>
        private async Task CancelTransferAsync(string from)
        {
            int id = Volatile.Read(ref _activeTransferId);
            if (id == 0) return;
            try { _transferCts?.Cancel(); } catch { }
            await SendCancelSafeAsync(id);
            await DisposeIncomingAsync();
            FinishTransfer("Transfer cancelled", false);
            await elog.log(LogPrefix, nameof(CancelTransferAsync), "Cancelled transferId=" + id + ", from=" + from, false);
        }

        /// <summary>
        /// Skipped when there is no transfer id or no session; send errors are swallowed.
        /// </summary>
        private async Task SendCancelSafeAsync(int transferId)
        {
            if (transferId == 0 || _svc.CurrentSid <= 0) return;
            try { await _svc.SendFileManagerPacketAsync(FileManagerProtocol.BuildCancel(transferId), nameof(SendCancelSafeAsync)); }
            catch { }
        }

        /// <summary>
        /// Disposes any earlier source, publishes the new id and resets progress. Callers invoke it
        /// only after checking that no transfer is active.
        /// </summary>
        private void SetActiveTransfer(int transferId, CancellationTokenSource cts)
        {
            try { _transferCts?.Dispose(); } catch { }
            _transferCts = cts;
            Interlocked.Exchange(ref _activeTransferId, transferId);
            _progress.Progress = 0;
            _statusLabel.Text = "Transfer starting...";
            UpdateActionButtons();
        }

        /// <summary>
        /// The reset is posted to the main thread, so it runs in order with other posted UI work.
        /// Clearing the id there also makes later posted progress updates for this transfer skip
        /// themselves.
        /// </summary>
        private void FinishTransfer(string message, bool success)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _statusLabel.Text = message;
                if (success) _progress.Progress = 1;
                Interlocked.Exchange(ref _activeTransferId, 0);
                try { _transferCts?.Dispose(); } catch { }
                _transferCts = null;
                _incoming = null;
                UpdateActionButtons();
            });
        }

        /// <summary>
        /// Works on a snapshot of the dictionary, and each dispose error is ignored so one failing
        /// stream does not keep the others open. _incoming itself is left set.
        /// </summary>
        private async Task DisposeIncomingAsync()
        {
            var transfer = _incoming;
            if (transfer == null) return;
            foreach (var kv in transfer.Streams.ToList())
            {
                try { await kv.Value.DisposeAsync(); } catch { }
            }
            transfer.Streams.Clear();
        }

        /// <summary>
        /// Updates closer than 100 ms to the previous one are skipped unless done has reached
        /// total, so the final value always shows. For example, with the last update at tick 1000,
        /// a chunk at 1050 is skipped. A total of 0 or less shows 0 progress.
        /// </summary>
        private void UpdateProgress(string action, string item, long done, long total)
        {
            long now = Environment.TickCount64;
            if (done < total && now - Interlocked.Read(ref _lastProgressUiTick) < 100) return;
            Interlocked.Exchange(ref _lastProgressUiTick, now);

            double p = total <= 0 ? 0 : Math.Clamp(done / (double)total, 0, 1);
            // A handler that resumes after its transfer has finished must not cover the final text.
            int transferId = Volatile.Read(ref _activeTransferId);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (transferId == 0 || transferId != Volatile.Read(ref _activeTransferId)) return;
                _progress.Progress = p;
                _statusLabel.Text = action + ": " + item + "  " + FormatBytes(done) + " / " + FormatBytes(total);
            });
        }

        /// <summary>
        /// Mixes the tick count, the process id and a random number, and may be negative. Zero is
        /// reserved for idle, so it is mapped to 1.
        /// </summary>
        private static int NewTransferId()
        {
            int id = Environment.TickCount ^ Environment.ProcessId ^ Random.Shared.Next();
            return id == 0 ? 1 : id;
        }

        /// <summary>
        /// Backslashes become slashes first. For example, "sub\file.txt" passes, while "/x" and
        /// "a/../b" are refused, as is null.
        /// </summary>
        private static bool IsRelativeInsideBase(string rel)
        {
            if (rel == null) return false;
            string p = rel.Replace('\\', '/');
            if (p.StartsWith("/", StringComparison.Ordinal) || Path.IsPathRooted(p)) return false;
            foreach (var segment in p.Split('/'))
            {
                if (segment.Trim() == "..") return false;
            }
            return true;
        }

        /// <summary>
        /// Walks Windows-style paths up one level. "C:\Users\me" gives "C:\Users", "C:\Users" gives
        /// "C:\" (the separator at index 2 after a drive letter), and "C:\" or a path with no
        /// separator gives "" (the top level). Trailing separators are removed first, so
        /// "C:\Users\me\" also gives "C:\Users".
        /// </summary>
        private static string RemoteParent(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            string p = path.Trim().Replace('/', '\\');
            if (p.Length == 3 && p[1] == ':' && p[2] == '\\') return "";
            p = p.TrimEnd('\\');
            int i = p.LastIndexOf('\\');
            if (i < 0) return "";
            if (i == 2 && p.Length >= 2 && p[1] == ':') return p.Substring(0, 3);
            return p.Substring(0, i);
        }

        /// <summary>
        /// Uses 1024-based units. For example, 1536 gives "1.5 KB" and 1073741824 gives "1.00 GB".
        /// A negative size gives "" and the decimal separator follows the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0) return "";
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " GB";
        }

        /// <summary>
        /// The click handlers are async void to fit the event signature; each one just awaits its
        /// task.
        /// </summary>
        private async void PhoneButton_Clicked(object sender, EventArgs e)
        {
            await SwitchSideAsync(true);
        }

        private async void RemoteButton_Clicked(object sender, EventArgs e)
        {
            await SwitchSideAsync(false);
        }

        private async void ChooseRootButton_Clicked(object sender, EventArgs e)
        {
            await ChoosePhoneRootAsync();
        }

        private async void UpButton_Clicked(object sender, EventArgs e)
        {
            await UpAsync();
        }

        private async void OpenButton_Clicked(object sender, EventArgs e)
        {
            await OpenSelectedAsync();
        }

        private async void RefreshButton_Clicked(object sender, EventArgs e)
        {
            await RefreshAsync();
        }

        /// <summary>
        /// Only hides the panel; a running transfer and the browsing state carry on, and ShowAsync
        /// reloads the list.
        /// </summary>
        private void CloseButton_Clicked(object sender, EventArgs e)
        {
            IsVisible = false;
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateActionButtons();
        }

        private async void SendButton_Clicked(object sender, EventArgs e)
        {
            await SendPhoneToRemoteAsync();
        }

        private async void ReceiveButton_Clicked(object sender, EventArgs e)
        {
            await ReceiveRemoteToPhoneAsync();
        }

        private async void CancelButton_Clicked(object sender, EventArgs e)
        {
            await CancelTransferAsync("button");
        }

        /// <summary>
        /// One list row, bound by Name and SizeText. Phone rows set PhoneNode, remote rows set
        /// RemotePath, and folders have an empty SizeText.
        /// </summary>
        private sealed class BrowserRow
        {
            public string Name { get; init; } = "";
            public string SizeText { get; init; } = "";
            public bool IsDirectory { get; init; }
            public DeviceFileNode PhoneNode { get; init; }
            public string RemotePath { get; init; } = "";
        }

        /// <summary>
        /// State of one receive. Streams maps EntryBegin ids to open phone files until EntryEnd,
        /// TotalBytes and ReceivedBytes drive progress, and BaseDirectoryId is the phone folder the
        /// entries are created under.
        /// </summary>
        private sealed class IncomingTransfer
        {
            public int TransferId;
            public long TotalBytes;
            public long ReceivedBytes;
            public string BaseDirectoryId = "";
            public readonly Dictionary<int, Stream> Streams = new Dictionary<int, Stream>();
        }
    }
}
