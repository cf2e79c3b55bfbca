/*
 * Starts the application as a single instance per user session, guarded by a named mutex held
 * until exit. A global handler appends unhandled UI-thread exceptions to errors.log and keeps the
 * app running. The main shell window is created and the command-line switches are applied before
 * it is shown.
 */
#pragma warning disable S101,S1118
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace ArcheAgeLive;

public partial class App : Application {
    Mutex? instance;

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        // The Local\ prefix scopes the mutex to the current session; first is false when another
        // process already owns the name.
        instance = new(true, @"Local\Obronex.ArcheAgeLive.Beta", out bool first);
        if (!first) {
            MessageBox.Show("ArcheAgeLive est déjà ouvert. Utilise son icône près de l’horloge ou Ctrl + Maj + L.", "ArcheAgeLive");
            Shutdown();
            return;
        }
        DispatcherUnhandledException += (_, args) => {
            // Failures while writing the log are swallowed so the handler itself cannot throw.
            try { Directory.CreateDirectory(Store.Folder); File.AppendAllText(Path.Combine(Store.Folder, "errors.log"), DateTimeOffset.Now + " " + args.Exception + Environment.NewLine); } catch { }
            MessageBox.Show("ArcheAgeLive a rencontré une erreur. Les réglages sont conservés. Consulte errors.log dans les données locales.", "ArcheAgeLive");
            // Marking the exception handled keeps the app running instead of terminating.
            args.Handled = true;
        };
        var app = new Shell();
        // Turns off the saved diagnostic option, requests a single diagnostic capture, and saves.
        if (e.Args.Contains("--diagnostic-once")) { app.Options.Diagnostic = false; app.Capture.DiagnosticOnce = true; app.Save(); }
        if (e.Args.Contains("--select-zone")) {
            EventHandler? pick = null;
            // The handler removes itself so zone selection runs only on the first ContentRendered,
            // and BeginInvoke defers it until rendering finishes.
            pick = (_, _) => { app.ContentRendered -= pick; Dispatcher.BeginInvoke(() => { app.Options.AutoDetect = true; app.Save(); app.SelectZone(); }); };
            app.ContentRendered += pick;
        }
        MainWindow = app;
        app.Show();
    }

    /// <summary>
    /// Disposing the mutex lets a new instance start.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { instance?.Dispose(); base.OnExit(e); }
}
