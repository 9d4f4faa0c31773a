/*
 * Picks a startup mode from the command line, checked in this order: update probe, update apply,
 * OBS import inspection, then self or soak test. Each of these modes writes its result to a file
 * and shuts down without opening the editor. Otherwise a named mutex per Windows user allows one
 * editor per user. Global handlers then log errors after passing them through Broadcast.Redact,
 * leftover files are cleaned up in the background, and the main window opens.
 */
namespace LumaCast;

using System.IO;
using System.Windows;

/// <summary>
/// Entry point. Handles single-instance, global error logging, and command-line modes.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Held in a static field so the mutex stays referenced, and owned, for as long as the editor
    /// process runs.
    /// </summary>
    private static System.Threading.Mutex? instanceLock;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Rendering mode must be chosen before any window renders.
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        // Update probe: writes the running version and location to the given file.
        if (e.Args.Length == 2 && e.Args[0] == "--update-probe")
        {
            File.WriteAllText(e.Args[1], System.Text.Json.JsonSerializer.Serialize(
                new { version = Updates.VersionText, location = AppContext.BaseDirectory }));
            Shutdown();
            return;
        }
        // Update apply mode. The "test" variant runs the same apply code.
        if (e.Args.Length == 2 && (e.Args[0] == "--apply-update" || e.Args[0] == "--apply-update-test"))
        {
            // Explicit shutdown keeps the application alive across the awaited apply, whatever
            // windows open or close meanwhile.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            await Updates.Apply(e.Args[1], e.Args[0] == "--apply-update-test");
            Shutdown();
            return;
        }
        // Support mode: parse-only OBS import, writes the import summary so
        // support can triage a customer file without running the editor UI
        int inspectAt = Array.IndexOf(e.Args, "--inspect-obs");
        // The flag may sit anywhere in the arguments but needs a following path. If it is the last
        // argument, startup falls through to the later modes.
        if (inspectAt >= 0 && inspectAt + 1 < e.Args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                var imported = ObsImport.Read(e.Args[inspectAt + 1], 1920, 1080);
                // The report holds the scene count, the layers and the warnings as indented JSON.
                // A failure writes the exception next to the report path with a ".failure.txt"
                // suffix and exits with code 1.
                File.WriteAllText(SelfTest.ReportPath(e.Args), System.Text.Json.JsonSerializer.Serialize(new
                {
                    imported.Scenes.Count,
                    imported.Layers,
                    imported.Warnings
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                Shutdown(0);
            }
            catch (Exception ex)
            {
                File.WriteAllText(SelfTest.ReportPath(e.Args) + ".failure.txt", ex.ToString());
                Shutdown(1);
            }
            return;
        }
        // If both flags are given, the soak test runs, because it is checked first.
        bool selfTest = Array.IndexOf(e.Args, "--self-test") >= 0 || Array.IndexOf(e.Args, "--soak-test") >= 0;

        if (selfTest)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                if (Array.IndexOf(e.Args, "--soak-test") >= 0)
                    await ReliabilityTests.Soak(e.Args);
                else
                    await SelfTest.Run(e.Args);
                Shutdown(0);
            }
            catch (Exception ex)
            {
                File.WriteAllText(SelfTest.ReportPath(e.Args) + ".failure.txt", ex.ToString());
                Shutdown(1);
            }
            return;
        }

        // createdNew is false when the mutex already exists, so a second start by the same user
        // shows the message and exits.
        instanceLock = new System.Threading.Mutex(true, "LumaCast-" + Environment.UserName, out bool first);
        if (!first)
        {
            System.Windows.MessageBox.Show("LumaCast is already running. Look for it in the taskbar.", "LumaCast");
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps the dispatcher, and so the editor, running after
            // a UI error.
            args.Handled = true;
            Store.Log("Editor error: " + Broadcast.Redact(args.Exception.ToString(), Store.LoadKey()));
            Toast.Show("Something went wrong in the editor. Output keeps running. Details are in the log, see Help.", NoticeKind.Failure);
        };
        // Exceptions at this level cannot be handled, only logged.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Store.Log("Fatal error: " + Broadcast.Redact(args.ExceptionObject?.ToString() ?? "unknown", Store.LoadKey()));
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Store.Log("Background error: " + Broadcast.Redact(args.Exception.ToString(), Store.LoadKey()));
            // Marking the exception observed stops it from being escalated further.
            args.SetObserved();
        };

        // The task is not awaited. Its exceptions reach the UnobservedTaskException handler, which
        // is why the handlers are registered first.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            ReplayBuffer.RemoveLeftovers();
            Updates.CleanupOld();
        });
        var window = new MainWindow(false);
        MainWindow = window;
        window.Show();
    }
}
