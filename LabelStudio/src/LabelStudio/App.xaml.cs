/*
 * Chooses a startup mode from the command-line arguments. A leading "--mcp" runs the StudioApi
 * bridge to completion and exits, and "--brand-assets" exports to a folder. The three window-based
 * verify modes point Persistence.Root at an isolated profile inside the given folder, then run
 * their check once a MainWindow has loaded; "--verify" runs Verification with no window. Each
 * verify mode exits with 0 on success, or with 1 after writing failure.txt. With no matching mode,
 * the normal UI starts with an error-dialog handler and may open a job file.
 */
using System.Windows;
using System.Windows.Threading;

namespace LabelStudio;

 

public partial class App : Application

{

    protected override void OnStartup(StartupEventArgs e) {

        Localisation.ConfigureUi();

        WindowPresentation.Initialize();

        base.OnStartup(e);

        // Matches every argument that starts with "--verify", so "--verify-business",
        // "--verify-scans", "--verify-codes" and plain "--verify" all set this before any
        // MainWindow is constructed.
        LabelStudio.MainWindow.SuppressAutomaticLicenceChecks = e.Args.Any(a => a.StartsWith("--verify",StringComparison.Ordinal));

        if (e.Args.FirstOrDefault() == "--mcp") {

            // No window is shown in this mode, so the application must stay alive until the
            // explicit Shutdown below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The bridge runs on the thread pool, so its continuations need not use the UI thread,
            // which stays blocked here until the bridge finishes.
            Task.Run(StudioApi.Bridge).GetAwaiter().GetResult();

            Shutdown();

            return;

        }
        // These four modes need a folder as the second argument, and this guard keeps e.Args[1]
        // below in range; exit code 2 marks this usage error apart from the code 1 used for a
        // failed check. Plain "--verify" is not listed because it has a default folder.
        if (e.Args.Length == 1 && e.Args[0] is "--brand-assets" or "--verify-business" or "--verify-scans" or "--verify-codes") { MessageBox.Show(e.Args[0] + " needs a folder: " + e.Args[0] + " DIR", "PRINT LABEL STUDIO"); Shutdown(2); return; }
        if (e.Args.FirstOrDefault() == "--brand-assets") { Brand.Export(e.Args[1]); Shutdown(); return; }

        if (e.Args.FirstOrDefault() == "--verify-business") {

            // Verification decides the exit code itself, so closing the window must not end the
            // process on its own.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var root = Path.GetFullPath(e.Args[1]);

            Directory.CreateDirectory(root);

            // The profile is redirected before Localisation, HoverHelp and the window are
            // initialised.
            Persistence.Root = Path.Combine(root, "isolated-profile");

            Localisation.Initialize();

            HoverHelp.Initialize();

            var host = new MainWindow();

            MainWindow = host;

            // Waiting for Loaded means the check runs against a window that is already shown; any
            // exception is written in full to failure.txt and turned into exit code 1.
            host.Loaded += async (_, _) => {

                try {

                    await BusinessVerification.Run(host, root);

                    Shutdown(0);

                } catch (Exception ex) {

                    File.WriteAllText(Path.Combine(root, "failure.txt"), ex.ToString());

                    Shutdown(1);

                }

            };

            host.Show();

            return;

        }
        if (e.Args.FirstOrDefault() == "--verify-scans") {

            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var root = Path.GetFullPath(e.Args[1]);

            Directory.CreateDirectory(root);

            Persistence.Root = Path.Combine(root, "isolated-profile");

            Localisation.Initialize();

            HoverHelp.Initialize();

            var host = new MainWindow();

            MainWindow = host;

            host.Loaded += async (_, _) => {

                try {

                    await host.VerifyScans(root);

                    Shutdown(0);

                } catch (Exception ex) {

                    File.WriteAllText(Path.Combine(root, "failure.txt"), ex.ToString());

                    Shutdown(1);

                }

            };

            host.Show();

            return;

        }
        if (e.Args.FirstOrDefault() == "--verify-codes") {

            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var root = Path.GetFullPath(e.Args[1]);

            Directory.CreateDirectory(root);

            Persistence.Root = Path.Combine(root, "isolated-profile");

            Localisation.Initialize();

            HoverHelp.Initialize();

            var host = new MainWindow();

            MainWindow = host;

            host.Loaded += async (_, _) => {

                try {

                    await host.VerifyCodes(root);

                    Shutdown(0);

                } catch (Exception ex) {

                    File.WriteAllText(Path.Combine(root, "failure.txt"), ex.ToString());

                    Shutdown(1);

                }

            };

            host.Show();

            return;

        }
        if (e.Args.FirstOrDefault()=="--verify") {

            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The folder argument is optional; without it a "verification" folder is resolved
            // against the current directory.
            var root=Path.GetFullPath(e.Args.ElementAtOrDefault(1)??"verification"); Directory.CreateDirectory(root);

            // Runs synchronously inside OnStartup, before any window exists.
            try{ Verification.Run(root); Shutdown(0);}catch(Exception ex){ File.WriteAllText(Path.Combine(root,"failure.txt"), ex.ToString()); Shutdown(1);}

            return;

        }

        // Hooked only on the normal path, so the verify modes handle errors in their own try
        // blocks; marking the exception handled keeps the UI running after the message is shown.
        DispatcherUnhandledException += (_,x)=> { MessageBox.Show(x.Exception.Message,"PRINT LABEL STUDIO"); x.Handled=true; };

        Localisation.Initialize();

        HoverHelp.Initialize();

        var w=new MainWindow(); MainWindow=w; w.Show();

        // A first argument that names an existing file is opened as a job; an argument that is not
        // a file is ignored.
        if (e.Args.Length>0 && File.Exists(e.Args[0])) w.OpenJob(e.Args[0]);

    }

}
