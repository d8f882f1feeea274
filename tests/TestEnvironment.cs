using System;
using System.IO;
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

        [ModuleInitializer]
        internal static void Init()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            string built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "..", "..", "..", "..", "stubs", "Navisworks", "bin", "Navisworks Manage 2018"));
            Directory.CreateDirectory(EngineDir);
            foreach (string file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(EngineDir, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "AppData")).FullName);
            Environment.SetEnvironmentVariable("NWC2NWD_NAVISWORKS_DIR", EngineDir);
            NwcConverter.InstallAssemblyResolver();
        }

        public static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Path.GetRandomFileName())).FullName;
        }
    }
}
