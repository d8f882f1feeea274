using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using NORDEREN.NwcBatch.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORDEREN.NwcBatch.Tests
{
    /// <summary>
    /// Runs before any test: the user's application data folder points at a temporary one, and the
    /// Navisworks stand-in install is found through NWC2NWD_NAVISWORKS_DIR, as the program is set up.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>Letters only: NwcConverter reads the version year from the first "20xx" in the path.</summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "nwcbatch-tests");

        public static readonly string EngineDir = Path.Combine(Root, "Navisworks Manage 2018");

        /// <summary>The account server's port, named by the MyProduct.ini beside NwcBatch.exe.</summary>
        public static int LoginPort;

        [ModuleInitializer]
        internal static void Init()
        {
            NwcConverter.InstallAssemblyResolver();
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--probe-engine") >= 0) return;   // a child of FreshProbe
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            string built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "..", "..", "..", "..", "stubs", "Navisworks", "bin", "Navisworks Manage 2018"));
            Directory.CreateDirectory(EngineDir);
            foreach (string file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(EngineDir, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "AppData")).FullName);
            Environment.SetEnvironmentVariable("NWC2NWD_NAVISWORKS_DIR", EngineDir);

            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            LoginPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "MyProduct.ini"),
                "[IpAddress]\nBaseURL=127.0.0.1:" + LoginPort + "\n");
        }

        /// <summary>The account server stand-in on LoginPort, until disposed.</summary>
        public static HttpListener StartLoginServer()
        {
            return LoginServer.Program.Start(LoginPort);
        }

        /// <summary>
        /// App.OnStartup's --probe-engine mode, which WPF cannot start here: the program runs each probe
        /// in a new process, where no engine assembly is loaded yet.
        /// </summary>
        public static int Main(string[] args)
        {
            return NwcConverter.ProbeEngineAt(args[1]) ? 0 : 1;
        }

        /// <summary>Exit code of the probe mode for dir, run in a child process.</summary>
        public static int FreshProbe(string dir)
        {
            using (var child = Process.Start("dotnet", new[] { "exec", typeof(TestEnvironment).Assembly.Location, "--probe-engine", dir }))
            {
                child.WaitForExit();
                return child.ExitCode;
            }
        }

        public static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Path.GetRandomFileName())).FullName;
        }
    }
}
