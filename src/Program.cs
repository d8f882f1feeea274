/*
 * Starts the WPF app by installing an assembly resolver. It then either runs one of two
 * command-line diagnostic modes and exits with a status code, or shows the login dialog and, if
 * login succeeds, opens the batch window with the user details the dialog collected.
 */
using System;
using System.Windows;

namespace NORDEREN.NwcBatch
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // This runs before any other NwcConverter call, so the resolver is already in place
            // for both diagnostic modes and for the normal window path.
            Services.NwcConverter.InstallAssemblyResolver();

            if (e.Args != null && e.Args.Length >= 2 &&
                string.Equals(e.Args[0], "--probe-engine", StringComparison.OrdinalIgnoreCase))
            {
                // The second argument is the engine directory to probe. The exit code is 0 if the
                // probe succeeds and 1 if it fails, and no code after this line runs.
                bool ok = Services.NwcConverter.ProbeEngineAt(e.Args[1]);
                Services.AppLog.Write("探测模式结束：" + e.Args[1] + " ok=" + ok);
                Environment.Exit(ok ? 0 : 1);
            }

            if (e.Args != null && e.Args.Length >= 1 &&
                string.Equals(e.Args[0], "--resolve-engine", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Both success and failure are written to the log. The exit code, 0 or 1,
                    // tells them apart.
                    string picked = Services.NwcConverter.ResolveForDiagnostics();
                    Services.AppLog.Write("resolve-engine 选中：" + picked);
                    Environment.Exit(0);
                }
                catch (Exception diagEx)
                {
                    Services.AppLog.Write("resolve-engine 失败：" + Services.AppLog.Flatten(diagEx));
                    Environment.Exit(1);
                }
            }

            Views.WinUserLogin login = new Views.WinUserLogin();
            // Any result other than an explicit true, including closing the dialog, shuts the
            // application down.
            if (login.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            Views.WinBatch win = new Views.WinBatch(login.LoggedInUser, login.LoggedInUserId, login.TrialNotice);
            MainWindow = win;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            win.Show();
        }
    }
}
