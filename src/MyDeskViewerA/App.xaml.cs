/*
 * Sets up process-wide state before the MAUI UI is built: app name, start time and assembly
 * version go into shared tools fields, paths are resolved, then elog is configured from a stored
 * debug preference. With debugging on, logs go to a file and to a UDP address picked by a network
 * check; otherwise logging stays off. A first-chance exception hook logs details only for
 * MissingMethodException messages mentioning FrameRenderer. Setup errors are swallowed so UI
 * initialization still runs.
 */
using Microsoft.Maui.Controls.Shapes;
using elmetix;

namespace pl.elmetix.MyDeskViewerA;

public partial class App : Application
{
    private static string elogPrefix { get; set; } = "App.xaml.cs";

    [Obsolete]
    public App(MainPage mainPage)
    {
        try
        {
            tools.appkaName = "MyDeskViewerA";
            tools.startedAtx = DateTime.Now;
            // A missing assembly version is stored as "0".
            tools.version2 = (typeof(App).Assembly.GetName().Version?.ToString()) ?? "0";
            tools.GetSetPaths();

            // The result only selects the UDP target below: the local log address when true, the
            // external one otherwise.
            bool isLocalLogging = tools.net.isNetworkELMETIX(".ctor");

            bool debugEnabled = Preferences.Default.Get("mydeskviewer_debug_enabled", false);
            elog.initLogOffDebug = !debugEnabled;
            if (debugEnabled)
            {
                elog.overrideSpecial1 = true;
                elog.saveToFile = true;
                elog.initLogOffDebug = false;
                UdpSenderQueued.connIP = isLocalLogging ? tools.addrLogLocal : tools.addrExternal;
                // Called last, after the flags and UDP address are assigned.
                elog.InitLogging();
            }
            else
            {
                elog.overrideSpecial1 = false;
                elog.saveToFile = false;
                elog.initLogOffDebug = true;
            }

            // First-chance notifications fire for every thrown exception, including ones caught
            // later, so the filter keeps ordinary exceptions from being logged.
            AppDomain.CurrentDomain.FirstChanceException += async (s, e) =>
            {
                if (e.Exception is MissingMethodException mmex &&
                    mmex.Message.Contains("FrameRenderer", StringComparison.OrdinalIgnoreCase))
                {
                    var ex = e.Exception;
                    await elog.log(elogPrefix, nameof(App), "==== FCE MissingMethod ====");
                    await elog.log(elogPrefix, nameof(App), ex.GetType().FullName ?? "");
                    await elog.log(elogPrefix, nameof(App), ex.Message);
                    await elog.log(elogPrefix, nameof(App), ex.StackTrace ?? "");
                    if (ex.TargetSite is not null)
                    {
                        await elog.log(elogPrefix, nameof(App), $"TargetSite: {ex.TargetSite}");
                    }

                    if (ex.Source is not null)
                    {
                        await elog.log(elogPrefix, nameof(App), $"Source: {ex.Source}");
                    }

                    if (ex.InnerException is not null)
                    {
                        await elog.log(elogPrefix, nameof(App), $"Inner: {ex.InnerException}");
                    }

                    // Repeats the details as one entry so they stay together in the log.
                    await elog.log
                        (
                         elogPrefix, nameof(App),
                        $"FCE: Type={ex.GetType().FullName}\n" +
                        $"Message={ex.Message}\n" +
                        $"Target={ex.TargetSite}\n" +
                        $"Source={ex.Source}\n" +
                        $"Stack={ex.StackTrace}"
                        );
                }
            };

            // Not awaited, so the constructor continues without waiting for this entry.
            elog.log(elogPrefix, nameof(App), "Started");
        }
        catch { }

        InitializeComponent();
        AppThemeManager.Initialize(this);

        // Wraps the injected page so further pages can be pushed onto a navigation stack.
        MainPage = new NavigationPage(mainPage);
    }
} // class App
