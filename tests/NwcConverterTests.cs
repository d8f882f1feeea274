/*
 * Drives batch conversion through NwcConverter against the Navisworks Manage 2018 folder that
 * TestEnvironment copies in, whose engine writes each opened file's bytes to the saved file and
 * refuses an empty one. The tests cover batch counts and the CSV report, the error when no version
 * is chosen, stopping early, finding and saving the version year, probing in a child process, and
 * resolving past a stale engine.txt. They share the directory set by SetOverrideDir, so each test
 * that converts sets it first, and they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NORDEREN.NwcBatch.Services;
using Xunit;

namespace NORDEREN.NwcBatch.Tests
{
    /// <summary>The conversion jobs, through NwcConverter as WinBatch and App call it.</summary>
    public class NwcConverterTests
    {
        [Fact]
        public void BatchConvertsSkipsExistingAndGoesOnAfterAFailure()
        {
            string inDir = TestEnvironment.NewDir(), outDir = TestEnvironment.NewDir();
            File.WriteAllText(Path.Combine(inDir, "a.nwc"), "model A");
            // Reading an empty file throws in the engine, so b counts as a failure and the batch
            // must still go on to c and d.
            File.WriteAllText(Path.Combine(inDir, "b.nwc"), "");   // the engine cannot open it
            // A comma in the name checks that the CSV quotes the field, and the output keeps the
            // name with only the extension changed.
            File.WriteAllText(Path.Combine(inDir, "c, copy.nwc"), "model C");
            File.WriteAllText(Path.Combine(inDir, "d.nwc"), "model D");
            File.WriteAllText(Path.Combine(inDir, "notes.txt"), "not a model");
            // d.nwd already exists, so d.nwc is skipped and its older content stays.
            File.WriteAllText(Path.Combine(outDir, "d.nwd"), "older");

            List<string> files = NwcConverter.ListSources(inDir);
            NwcConverter.SetOverrideDir(NwcConverter.FindDirForYear(2018));
            var done = new List<ConvertItem>();
            ConvertSummary summary = NwcConverter.Run(files, outDir, false, null, done.Add, () => false);
            string csv = Path.Combine(outDir, "转换结果_test.csv");
            NwcConverter.WriteCsv(csv, done);

            // notes.txt is left out, so only the four .nwc files are listed.
            Assert.Equal(4, files.Count);
            // Ok counts a and c, Skip counts d, and Fail counts b.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { summary.Ok, summary.Skip, summary.Fail });
            Assert.Equal("model A", File.ReadAllText(Path.Combine(outDir, "a.nwd")));
            Assert.False(File.Exists(Path.Combine(outDir, "b.nwd")));
            Assert.Equal("model C", File.ReadAllText(Path.Combine(outDir, "c, copy.nwd")));
            Assert.Equal("older", File.ReadAllText(Path.Combine(outDir, "d.nwd")));
            string[] lines = File.ReadAllLines(csv, Encoding.UTF8);
            Assert.Equal("序号,文件名,状态,耗时(秒),大小(MB),备注", lines[0]);
            Assert.StartsWith("1,a.nwc,成功,", lines[1]);
            Assert.StartsWith("2,b.nwc,失败,", lines[2]);
            // Skipping the first ten characters, which hold the index, name and status, checks
            // that the failure note itself names the file.
            Assert.Contains("b.nwc", lines[2].Substring(10));
            Assert.StartsWith("3,\"c, copy.nwc\",成功,", lines[3]);
            // A skipped row reports zero time and zero size, with the reason as its note.
            Assert.Equal("4,d.nwc,跳过,0.0,0.00,输出目录已有同名 NWD", lines[4]);
        }

        [Fact]
        public void RunWithoutAVersionChoiceThrows()
        {
            string inDir = TestEnvironment.NewDir();
            File.WriteAllText(Path.Combine(inDir, "a.nwc"), "model A");
            // With no override, Run throws before converting anything, which the missing a.nwd
            // confirms.
            NwcConverter.SetOverrideDir(null);

            var ex = Assert.Throws<InvalidOperationException>(() =>
                NwcConverter.Run(NwcConverter.ListSources(inDir), inDir, false, null, null, null));
            Assert.Equal("请先在上方选择 Navisworks 版本（2018 / 2019 / 2020）。", ex.Message);
            Assert.False(File.Exists(Path.Combine(inDir, "a.nwd")));
        }

        [Fact]
        public void StopEndsTheBatchAfterTheCurrentFile()
        {
            string inDir = TestEnvironment.NewDir();
            File.WriteAllText(Path.Combine(inDir, "a.nwc"), "model A");
            File.WriteAllText(Path.Combine(inDir, "b.nwc"), "model B");
            NwcConverter.SetOverrideDir(NwcConverter.FindDirForYear(2018));
            var done = new List<ConvertItem>();

            // The stop callback turns true once one item has been reported, so the batch ends
            // after a.nwc and b.nwc is never converted.
            ConvertSummary summary = NwcConverter.Run(NwcConverter.ListSources(inDir), inDir, false,
                null, done.Add, () => done.Count >= 1);

            Assert.Equal(1, summary.Ok);
            Assert.True(File.Exists(Path.Combine(inDir, "a.nwd")));
            Assert.False(File.Exists(Path.Combine(inDir, "b.nwd")));
        }

        [Fact]
        public void VersionChoiceFindsInstalledYearsAndRemembersTheChoice()
        {
            // Only the 2018 folder exists, found through NWC2NWD_NAVISWORKS_DIR, so 2019 is not
            // installed.
            Assert.Equal(TestEnvironment.EngineDir, NwcConverter.FindDirForYear(2018));
            Assert.True(NwcConverter.IsVersionInstalled(2018));
            Assert.False(NwcConverter.IsVersionInstalled(2019));

            NwcConverter.SaveVersionYear(2019);
            Assert.Equal(2019, NwcConverter.SavedVersionYear);
            // Saving 2019 reads back as 2019, while saving 2031 reads back as 2018.
            NwcConverter.SaveVersionYear(2031);
            Assert.Equal(2018, NwcConverter.SavedVersionYear);
        }

        [Fact]
        public void ProbeEngineExitsZeroForAnInstallAndOneForAnotherFolder()
        {
            // Each probe runs in a new process so that no engine assembly is loaded yet; an empty
            // new folder exits with 1.
            Assert.Equal(0, TestEnvironment.FreshProbe(TestEnvironment.EngineDir));
            Assert.Equal(1, TestEnvironment.FreshProbe(TestEnvironment.NewDir()));
        }

        [Fact]
        public void ResolveEngineSelectsAnInstallAndPassesOverAStaleCache()
        {
            string appData = Path.GetDirectoryName(AppLog.FilePath);
            // engine.txt in the app data folder names an empty folder, so resolving must pass over
            // it and land on EngineDir, which also becomes SelectedDir.
            File.WriteAllText(Path.Combine(appData, "engine.txt"), TestEnvironment.NewDir());
            NwcConverter.SetOverrideDir(null);

            Assert.Equal(TestEnvironment.EngineDir, NwcConverter.ResolveForDiagnostics());
            Assert.Equal(TestEnvironment.EngineDir, NwcConverter.SelectedDir);
        }
    }
}
