// Stand-in for the phone that runs the app, headless. It starts the app the way Android does
// (MainApplication -> MauiProgram.CreateMauiApp -> App -> window; MainActivity created and
// resumed), answers the app's dialogs when told to, and carries out commands against the screen:
// screen, tap, type, enter, answer, back, key, touch, shot, powersave, wait.
using System.Reflection;
using System.Text;
using Android.Views;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using pl.elmetix.MyDeskViewerA;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Phone;

/// <summary>
/// Runs the app headless in place of an Android phone: it builds the app on one UI thread as
/// Android's start-up would, then turns text commands into actions on the top page, each run on
/// that thread and answered with a line of text where empty means success. Pages are laid out by
/// hand at screen size and marked platform-enabled as they appear, so their queued dialogs fire at
/// once, and the window's alert manager becomes a proxy that holds the latest dialog until "answer"
/// completes it.
/// </summary>
public sealed class PhoneHost : IDisposable
{
    private const BindingFlags NonPublic = BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly Assembly Controls = typeof(Window).Assembly;

    private readonly UiThread _ui = new();
    private readonly Dictionary<object, View> _rowViews = new(ReferenceEqualityComparer.Instance);
    private readonly object _dialogLock = new();
    private PendingDialog _dialog;
    private Window _window;

    public event Action<string> DialogOpened;

    public string DataDir { get; }

    private sealed record PendingDialog(string Kind, string Title, string Message, string[] Choices, object Arguments)
    {
        public override string ToString() => $"DIALOG {Kind} '{Title}' {Message} [{string.Join(" | ", Choices)}]";
    }

    public PhoneHost(string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        // The app, its shared library and the device read the data folder from this setting.
        Environment.SetEnvironmentVariable("MYDESK_DATA_DIR", DataDir);
        Android.Device.ScreenLabel = Path.GetFileName(DataDir);
        DispatcherProvider.SetCurrent(new UiDispatcherProvider(_ui));
        PhoneEssentials.Install(_ui, DataDir);
    }

    /// <summary>Starts the app as Android does and waits until the main page has appeared.</summary>
    public void Start()
    {
        _ui.Run(() =>
        {
            Android.Device.MainActivityType = typeof(MainActivity);
            var application = new MainApplication(IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
            Android.Device.StartApplication(application);
            var app = (Application)application.Application;
            app.PageAppearing += (_, page) => EnablePage(page);
            Android.Device.CreateActivity(new MainActivity());
            _window = (Window)MauiAppCompatActivity.CurrentWindow;
            ReplaceAlertManager(_window);
            Android.Device.ResumeActivity();
        });
        // Start returns after a fixed 300 ms sleep, not on a signal, so work the app queued during
        // start-up may still be running.
        Wait(300);
    }

    public string Execute(string line)
    {
        line = line.Trim();
        var space = line.IndexOf(' ');
        var command = space < 0 ? line : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (command)
        {
            case "screen": return _ui.Run(() => Task.FromResult(Screen()));
            case "tap": return _ui.Run(() => Task.FromResult(Tap(rest)));
            case "type": return _ui.Run(() => Task.FromResult(Type(rest, false)));
            case "enter": return _ui.Run(() => Task.FromResult(Type(rest, true)));
            case "answer": return _ui.Run(() => Task.FromResult(Answer(rest)));
            case "back": return _ui.Run(() => Task.FromResult(Back()));
            case "key": return _ui.Run(() => Task.FromResult(Key(rest)));
            case "touch": return _ui.Run(() => Task.FromResult(Touch(rest)));
            case "shot": return _ui.Run(() => Task.FromResult(Shot(rest)));
            // Sleeps the calling thread, not the UI thread, so queued UI work and timers keep
            // running; a missing or unreadable number waits 500 ms.
            case "wait": Wait(int.TryParse(rest, out var ms) ? ms : 500); return "";
            case "waitfor": return WaitFor(rest) ? "" : "timeout waiting for: " + rest;
            case "clipboard": return _ui.Run(() => Clipboard(rest));
            case "powersave": return _ui.Run(() => Task.FromResult(PowerSave(rest)));
            case "": return "";
            default: return "unknown command: " + command;
        }
    }

    public static void Wait(int milliseconds) => Thread.Sleep(milliseconds);

    /// <summary>Waits until the screen text contains the given text, or the time runs out.</summary>
    public bool WaitFor(string text, int timeoutMs = 15000)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < until)
        {
            if (Execute("screen").Contains(text, StringComparison.Ordinal)) return true;
            Wait(25);
        }
        return false;
    }

    public Page TopPage
    {
        get
        {
            var modal = _window?.Navigation.ModalStack.LastOrDefault();
            if (modal != null) return modal;
            return _window?.Page is NavigationPage nav ? nav.CurrentPage : _window?.Page;
        }
    }

    private string Screen()
    {
        var page = TopPage;
        var text = new StringBuilder();
        text.AppendLine($"[{page?.GetType().Name}] {page?.Title} · theme {Application.Current?.UserAppTheme}");
        if (page != null) Describe(page, text, "  ");
        lock (_dialogLock)
        {
            if (_dialog != null)
                text.AppendLine("  " + _dialog);
        }
        return text.ToString().TrimEnd();
    }

    private void Describe(Element element, StringBuilder text, string indent)
    {
        if (element is VisualElement { IsVisible: false }) return;
        switch (element)
        {
            case Label label when !string.IsNullOrEmpty(label.Text):
                text.AppendLine($"{indent}{label.Text}");
                break;
            case Button button:
                text.AppendLine($"{indent}[{button.Text}]{(button.IsEnabled ? "" : " (disabled)")}");
                break;
            case Entry entry:
                text.AppendLine($"{indent}<{entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}>");
                break;
            case CheckBox box:
                text.AppendLine($"{indent}[{(box.IsChecked ? "x" : " ")}]");
                break;
        }

        if (element is ItemsView items)
        {
            foreach (var row in Rows(items))
                Describe(row, text, indent + "  ");
            return;
        }

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Describe(child, text, indent);
    }

    /// <summary>The list's rows as views made from its templates, kept per item so their bindings stay live.</summary>
    private IEnumerable<View> Rows(ItemsView items)
    {
        if (items.ItemsSource == null) yield break;
        var grouped = items is GroupableItemsView { IsGrouped: true } groupable ? groupable : null;
        foreach (var item in items.ItemsSource)
        {
            if (grouped != null)
            {
                if (grouped.GroupHeaderTemplate != null) yield return RowView(items, item, grouped.GroupHeaderTemplate);
                foreach (var child in (System.Collections.IEnumerable)item)
                    yield return RowView(items, child, items.ItemTemplate);
            }
            else
            {
                yield return RowView(items, item, items.ItemTemplate);
            }
        }
    }

    private View RowView(ItemsView owner, object item, DataTemplate template)
    {
        if (_rowViews.TryGetValue(item, out var view)) return view;
        view = (View)template.CreateContent();
        view.BindingContext = item;
        owner.AddLogicalChild(view);
        _rowViews[item] = view;
        return view;
    }

    private IEnumerable<Element> Elements(Element root)
    {
        if (root is VisualElement { IsVisible: false }) yield break;
        yield return root;
        var children = root is ItemsView items ? Rows(items).Cast<Element>() : ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>();
        foreach (var child in children.ToList())
            foreach (var element in Elements(child))
                yield return element;
    }

    /// <summary>Taps a button, a check box ("[ ]", "[x]" or its label's text) or a tappable label or row by its text; "TEXT#N" taps the N-th match.</summary>
    private string Tap(string target)
    {
        var index = 1;
        var hash = target.LastIndexOf('#');
        // For "Save#2" the text after the last '#' parses, so the second match of "Save" is
        // tapped; a '#' at the start or a suffix that is not a number stays part of the text.
        if (hash > 0 && int.TryParse(target[(hash + 1)..], out var n)) { index = n; target = target[..hash]; }

        var matches = Elements(TopPage).Where(e => e switch
        {
            Button b => b.Text == target,
            CheckBox c => target == (c.IsChecked ? "[x]" : "[ ]"),
            Label l => l.Text != null && l.Text.StartsWith(target, StringComparison.Ordinal) && (CheckBoxBeside(l) != null || TapTarget(l) != null),
            _ => false
        }).ToList();
        if (matches.Count < index) return "no such button: " + target;

        var element = matches[index - 1];
        if (element is Button button)
        {
            if (!button.IsEnabled) return "disabled: " + target;
            button.SendClicked();
            return "";
        }

        if ((element as CheckBox ?? CheckBoxBeside(element)) is { } box)
        {
            // A touch flips the box; MAUI raises CheckedChanged.
            box.IsChecked = !box.IsChecked;
            return "";
        }

        var (view, gesture) = TapTarget((View)element)!.Value;
        var sendTapped = typeof(TapGestureRecognizer).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
            .First(m => m.Name == "SendTapped");
        sendTapped.Invoke(gesture, sendTapped.GetParameters().Length == 1 ? [view] : [view, null]);
        return "";
    }

    /// <summary>The check box in the same row as the label.</summary>
    private static CheckBox CheckBoxBeside(Element label)
        => label is Label && label.Parent is Layout row ? row.Children.OfType<CheckBox>().FirstOrDefault() : null;

    /// <summary>The view's own tap gesture, or the nearest parent's.</summary>
    private static (View View, TapGestureRecognizer Gesture)? TapTarget(View view)
    {
        for (Element e = view; e is View v; e = e.Parent)
        {
            var gesture = v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault(g => g.NumberOfTapsRequired == 1);
            if (gesture != null) return (v, gesture);
        }
        return null;
    }

    /// <summary>"FIELD TEXT": FIELD is an entry's placeholder; enter completes it.</summary>
    private string Type(string rest, bool complete)
    {
        var entry = Elements(TopPage).OfType<Entry>()
            .Where(e => !string.IsNullOrEmpty(e.Placeholder) && (rest == e.Placeholder || rest.StartsWith(e.Placeholder + " ", StringComparison.Ordinal)))
            .OrderByDescending(e => e.Placeholder.Length)
            .FirstOrDefault();
        if (entry == null && !complete && Elements(TopPage).OfType<Entry>().FirstOrDefault(e => e.IsFocused) is { } focused)
        {
            // Typing on the keyboard goes to the entry that has the focus.
            focused.Text = (focused.Text ?? "") + rest;
            return "";
        }
        if (entry == null) return "no such field: " + rest;
        if (complete)
        {
            entry.SendCompleted();
            return "";
        }
        entry.Text = rest.Length > entry.Placeholder.Length ? rest[(entry.Placeholder.Length + 1)..] : "";
        return "";
    }

    private string Answer(string choice)
    {
        PendingDialog dialog;
        lock (_dialogLock)
        {
            dialog = _dialog;
            _dialog = null;
        }
        switch (dialog?.Arguments)
        {
            case null:
                return "no dialog is open";
            case AlertArguments alert:
                // Any answer other than the exact Accept text, the Cancel text included, resolves
                // an alert as false.
                alert.SetResult(choice == alert.Accept);
                return "";
            case ActionSheetArguments sheet:
                sheet.SetResult(choice);
                return "";
            case PromptArguments prompt:
                // A prompt takes the answer as its typed text, except the exact Cancel text, which
                // cancels it and gives null.
                prompt.SetResult(choice == prompt.Cancel ? null : choice);
                return "";
            default:
                return "";
        }
    }

    private string Back()
    {
        var page = TopPage;
        if (page == null) return "";
        if (_window.Navigation.ModalStack.Count > 0)
        {
            if (!page.SendBackButtonPressed()) _ = _window.Navigation.PopModalAsync();
            return "";
        }
        if (!page.SendBackButtonPressed() && _window.Page is NavigationPage nav && nav.Navigation.NavigationStack.Count > 1) _ = nav.PopAsync();
        return "";
    }

    private string Key(string code)
    {
        if (!int.TryParse(code, out var keyCode)) return "key takes an Android key code";
        var activity = MainActivity.Current;
        // Down and up are sent back to back with no delay, so the activity never sees a held or
        // repeating key.
        activity?.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, keyCode));
        activity?.DispatchKeyEvent(new KeyEvent(KeyEventActions.Up, keyCode));
        return "";
    }

    /// <summary>"clipboard TEXT" copies text on the phone; "clipboard" shows what the clipboard holds.</summary>
    private static async Task<string> Clipboard(string text)
    {
        if (text.Length > 0)
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(text);
            return "";
        }
        return "clipboard: " + await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.GetTextAsync();
    }

    /// <summary>"on|off" switches the battery saver and tells the receivers registered for it.</summary>
    private static string PowerSave(string state)
    {
        if (state is not ("on" or "off")) return "powersave on|off";
        Android.Device.PowerSaveMode = state == "on";
        Android.Device.SendBroadcast(new Android.Content.Intent(Android.OS.PowerManager.ActionPowerSaveModeChanged));
        return "";
    }

    private SKCanvasView Canvas() => Elements(TopPage).OfType<SKCanvasView>().FirstOrDefault();

    /// <summary>"down|move|up X Y" in canvas pixels.</summary>
    private string Touch(string rest)
    {
        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !float.TryParse(parts[1], out var x) || !float.TryParse(parts[2], out var y))
            return "touch down|move|up X Y";
        // Any word other than down, move or up is sent as a cancelled touch.
        var action = parts[0] switch { "down" => SKTouchAction.Pressed, "move" => SKTouchAction.Moved, "up" => SKTouchAction.Released, _ => SKTouchAction.Cancelled };
        var canvas = Canvas();
        if (canvas == null) return "no canvas on this page";
        canvas.SendTouch(1, action, x, y);
        return "";
    }

    private string Shot(string path)
    {
        var canvas = Canvas();
        if (canvas == null) return "no canvas on this page";
        canvas.InvalidateSurface();
        return canvas.SavePng(path) ? "saved " + path : "nothing drawn yet";
    }

    /// <summary>Pages queue dialogs until the platform shows them; the phone shows every page at once.</summary>
    private static void EnablePage(Page page)
    {
        // The phone lays each page out at its screen size, so sizes and SizeChanged reach the app.
        var width = Android.Device.ScreenWidth / PhoneDisplay.Density;
        var height = Android.Device.ScreenHeight / PhoneDisplay.Density;
        LayOut(page, width, height);
        foreach (var view in Descendants(page).OfType<VisualElement>())
        {
            view.FocusChangeRequested -= OnFocusChangeRequested;
            view.FocusChangeRequested += OnFocusChangeRequested;
        }

        if (page.IsPlatformEnabled) return;
        page.IsPlatformEnabled = true;
        var pending = (List<Action>)typeof(Page).GetField("_pendingActions", NonPublic)!.GetValue(page)!;
        var copy = pending.ToList();
        pending.Clear();
        foreach (var action in copy) action();
    }

    private static IEnumerable<Element> Descendants(Element root)
        => new[] { root }.Concat(((IVisualTreeElement)root).GetVisualChildren().OfType<Element>().SelectMany(Descendants));

    /// <summary>The phone's keyboard focus: one view at a time, moved by Focus() and Unfocus().</summary>
    private static void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs request)
    {
        var view = (VisualElement)sender;
        if (request.Focus && view.Window?.Page is { } root)
            foreach (var other in Descendants(root).Concat(view.Window.Navigation.ModalStack.SelectMany(Descendants)).OfType<VisualElement>())
                if (other != view && other.IsFocused) ((IView)other).IsFocused = false;
        ((IView)view).IsFocused = request.Focus;
        // Every focus request is granted, with no check of whether the view can take focus.
        request.Result = true;
    }

    /// <summary>
    /// Without platform views nothing runs MAUI's layout pass, so the phone runs it down the tree.
    /// </summary>
    private static void LayOut(IView view, double width, double height)
    {
        view.Measure(width, height);
        view.Arrange(new Rect(view.Frame.X, view.Frame.Y, width, height));
        if (view is ICrossPlatformLayout layout)
        {
            layout.CrossPlatformMeasure(width, height);
            layout.CrossPlatformArrange(new Rect(0, 0, width, height));
        }
        foreach (var child in ((IVisualTreeElement)view).GetVisualChildren().OfType<IView>())
            if (child.Frame.Width > 0 && child.Frame.Height > 0)
                LayOut(child, child.Frame.Width, child.Frame.Height);
    }

    /// <summary>Takes the window's alerts, action sheets and prompts, and keeps the open one until answered.</summary>
    private void ReplaceAlertManager(Window window)
    {
        var alertManager = Controls.GetType("Microsoft.Maui.Controls.Platform.IAlertManager")!;
        var proxy = DispatchProxy.Create(alertManager, typeof(AlertProxy));
        ((AlertProxy)proxy).OnRequest = (page, request) =>
        {
            var dialog = request switch
            {
                AlertArguments a => new PendingDialog("alert", a.Title, a.Message, new[] { a.Accept, a.Cancel }.Where(c => c != null).ToArray(), a),
                ActionSheetArguments s => new PendingDialog("sheet", s.Title, "", s.Buttons.Concat(new[] { s.Destruction, s.Cancel }).Where(c => c != null).ToArray(), s),
                PromptArguments p => new PendingDialog("prompt", p.Title, p.Message, new[] { p.Accept, p.Cancel }, p),
                _ => null
            };
            if (dialog == null) return;
            // Only one dialog is held, so a newer request replaces the pending one.
            lock (_dialogLock) _dialog = dialog;
            DialogOpened?.Invoke(dialog.ToString());
        };
        typeof(Window).GetProperty("AlertManager", NonPublic)!.SetValue(window, proxy);
    }

    public class AlertProxy : DispatchProxy
    {
        public Action<Page, object> OnRequest;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method!.Name is "RequestAlert" or "RequestActionSheet" or "RequestPrompt") OnRequest?.Invoke((Page)args![0]!, args[1]!);
            // Every call returns null, and calls other than the three requests are ignored.
            return null;
        }
    }

    public void Dispose() => _ui.Dispose();
}
