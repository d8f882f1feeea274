/*
 * Finds installed Navisworks Manage directories and converts batches of NWC files to NWD through
 * one hidden automation engine kept in a static field. Directories come from an environment
 * variable, the registry uninstall entries and Program Files, and are ranked by year. Discovery
 * runs once, lazily, under a lock, and feeds Candidates, SelectedDir, the year map and the
 * assembly resolver, which loads Navisworks DLLs from the selected directory. Run needs an
 * override directory set first, because EnsureEngine refuses to start without one; it then
 * converts files in order, rebuilds the engine after each failure and shuts it down at the end.
 * Probing tests a directory either in-process or in a child copy of this program, and caches the
 * first directory that passes in engine.txt beside the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Navisworks.Api.Automation;

namespace NORDEREN.NwcBatch.Services
{
    /// <summary>
    /// 用 Navisworks 自动化 API 把 NWC 批量转成 NWD。
    /// 装了好几套 Navisworks 时由界面选版本（2018 / 2019 / 2020），默认 2018。
    /// </summary>
    internal static class NwcConverter
    {
        /// <summary>环境变量：强制指定 Navisworks 安装目录，排在所有候选之前。</summary>
        private const string NavisworksDirEnvVar = "NWC2NWD_NAVISWORKS_DIR";

        /// <summary>
        /// Gate guards only the first discovery; _engine and _overrideDir are read and written
        /// without it, so the engine methods expect one caller at a time.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Null until discovery has run, then non-null even when empty, which is what stops
        /// EnsureDiscovered from scanning again.
        /// </summary>
        private static List<string> _candidates;
        /// <summary>
        /// The top-ranked candidate after discovery, later replaced by the directory
        /// ResolveUsableEngine finds usable; used only when no override is set.
        /// </summary>
        private static string _selected;
        private static string _overrideDir;   // 界面选的版本
        /// <summary>
        /// Holds the live NavisworksApplication or null; ShutdownEngine disposes it only through
        /// IDisposable.
        /// </summary>
        private static object _engine;
        // 发现时按目录记下的年份：卸载项的取自显示名，装在自定义目录时路径里没有年份
        private static readonly Dictionary<string, int> _years =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>界面可选的 Navisworks 版本。</summary>
        public static readonly int[] SupportedYears = { 2018, 2019, 2020 };

        /// <summary>启动前记下选中的版本目录。</summary>
        public static void SetOverrideDir(string dir)
        {
            // An empty string counts as no choice, so SelectedDir falls back to the discovered
            // first candidate.
            _overrideDir = string.IsNullOrEmpty(dir) ? null : dir;
        }

        /// <summary>
        /// 发现到的候选安装目录，最新版本在前。
        /// </summary>
        public static IList<string> Candidates
        {
            // The first read triggers the registry and disk scan.
            get { EnsureDiscovered(); return _candidates; }
        }

        /// <summary>界面选的版本优先，否则是候选里排第一的。</summary>
        public static string SelectedDir
        {
            // The override wins even if it was never discovered or fails IsComplete; nothing here
            // checks it.
            get { EnsureDiscovered(); return _overrideDir ?? _selected; }
        }

        /// <summary>
        /// True as soon as any directory is known; it says nothing about whether an engine can
        /// actually start there.
        /// </summary>
        public static bool EngineAvailable { get { return SelectedDir != null; } }

        /// <summary>界面上显示的版本名，如 "Navisworks 2018"。</summary>
        public static string EngineLabel
        {
            get
            {
                var dir = SelectedDir;
                if (dir == null) return "未找到 Navisworks";
                // A year recorded from an uninstall display name such as "Autodesk Navisworks
                // Manage 2019" wins over the path, so an install in a custom folder without digits
                // still shows 2019; 0 gives the bare label.
                var y = YearOf(dir);
                return y > 0 ? "Navisworks " + y : "Navisworks";
            }
        }

        private static void EnsureDiscovered()
        {
            // Double-checked: the fast path skips the lock, and the re-check inside makes sure
            // only one thread runs Discover.
            if (_candidates != null) return;
            lock (Gate)
            {
                if (_candidates != null) return;
                _candidates = Discover();
                // Ranking is newest first, so index 0 is the environment-variable directory if it
                // passed, otherwise the highest year.
                _selected = _candidates.Count > 0 ? _candidates[0] : null;
                if (_selected != null)
                    AppLog.Write("选用 Navisworks：" + _selected
                        + "（共发现 " + _candidates.Count + " 个候选）");
                else
                    AppLog.Write("没有找到可用的 Navisworks Manage："
                        + "环境变量、卸载项、默认目录都试过了。");
            }
        }

        /// <summary>候选列表：环境变量指定的优先，其余按年份从新到旧。</summary>
        private static List<string> Discover()
        {
            // Pairs of rank and directory: the rank is the year, int.MaxValue for the environment
            // variable, or 0 when no year is known.
            var ranked = new List<KeyValuePair<int, string>>();
            // Dedupes case-insensitively after trimming, and the first source to add a path fixes
            // its rank: environment variable, then uninstall entries, then the folder scan.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // int.MaxValue makes this entry sort ahead of every year.
            AddCandidate(ranked, seen,
                Environment.GetEnvironmentVariable(NavisworksDirEnvVar), int.MaxValue);

            const string uninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            const string uninstallRootWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            // Reads both the native and the 32-bit registry view; the same InstallLocation showing
            // up in both is dropped by seen.
            foreach (var root in new[] { uninstallRoot, uninstallRootWow })
                ReadUninstallKeys(root, ranked, seen);

            // Each folder has its own try, so a failure in one is logged and the other is still
            // scanned.
            foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles,
                                            Environment.SpecialFolder.ProgramFilesX86 })
            {
                try
                {
                    string autodesk = Path.Combine(Environment.GetFolderPath(special), "Autodesk");
                    if (!Directory.Exists(autodesk)) continue;
                    // The year comes from the folder name, e.g. "Navisworks Manage 2020" ranks
                    // 2020; a folder without a year ranks 0.
                    foreach (var d in Directory.GetDirectories(autodesk, "Navisworks Manage*"))
                        AddCandidate(ranked, seen, d, YearFrom(d));
                }
                catch (Exception ex) { AppLog.Write("扫默认目录失败：" + AppLog.Flatten(ex)); }
            }

            // Sorts by key, descending. List.Sort is not stable, so directories with equal ranks,
            // such as two of year 0, can come out in either order.
            ranked.Sort((a, b) => b.Key.CompareTo(a.Key));
            var result = new List<string>();
            foreach (var pair in ranked) result.Add(pair.Value);
            return result;
        }

        private static void ReadUninstallKeys(string root,
            List<KeyValuePair<int, string>> ranked, HashSet<string> seen)
        {
            try
            {
                // A missing root key returns quietly, without logging.
                using (var rootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root))
                {
                    if (rootKey == null) return;
                    foreach (var sub in rootKey.GetSubKeyNames())
                    {
                        // Each subkey has its own try, so one unreadable entry does not abort the
                        // rest of the scan.
                        try
                        {
                            using (var key = rootKey.OpenSubKey(sub))
                            {
                                if (key == null) continue;
                                var displayName = key.GetValue("DisplayName") as string;
                                // Case-insensitive substring match on the display name; entries
                                // for other Navisworks editions do not contain "Navisworks Manage"
                                // and are skipped.
                                if (string.IsNullOrEmpty(displayName)
                                    || displayName.IndexOf("Navisworks Manage",
                                        StringComparison.OrdinalIgnoreCase) < 0)
                                    continue;
                                // InstallLocation may be missing; AddCandidate ignores null or
                                // empty paths.
                                var location = key.GetValue("InstallLocation") as string;
                                AddCandidate(ranked, seen, location, YearFrom(displayName));
                            }
                        }
                        catch (Exception ex)
                        { AppLog.Write("读卸载项失败 " + sub + "：" + AppLog.Flatten(ex)); }
                    }
                }
            }
            catch (Exception ex)
            { AppLog.Write("打开卸载表失败 " + root + "：" + AppLog.Flatten(ex)); }
        }

        private static void AddCandidate(List<KeyValuePair<int, string>> ranked,
            HashSet<string> seen, string dir, int rank)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                // Trailing backslashes are removed so that "X\" and "X" dedupe as one path.
                dir = dir.Trim().TrimEnd('\\');
                // seen.Add runs before IsComplete, so a path rejected as incomplete is never
                // retried when a later source reports it again.
                if (dir.Length == 0 || !seen.Add(dir)) return;
                if (!IsComplete(dir)) return;
                // 不写日志：只需要在 EnsureDiscovered 里记一条总数
                ranked.Add(new KeyValuePair<int, string>(rank, dir));
                // Only real years are stored; environment-variable and unknown-year directories
                // fall back to parsing the path in YearOf.
                if (rank > 0 && rank != int.MaxValue) _years[dir] = rank;
            }
            catch (Exception ex)
            { AppLog.Write("检查候选目录失败 " + dir + "：" + AppLog.Flatten(ex)); }
        }

        /// <summary>完整性检查：Roamer.exe 和两个 API 程序集都在。</summary>
        private static bool IsComplete(string dir)
        {
            // All four checks must pass; an install without the automation assembly is rejected.
            return Directory.Exists(dir)
                && File.Exists(Path.Combine(dir, "Roamer.exe"))
                && File.Exists(Path.Combine(dir, "Autodesk.Navisworks.Api.dll"))
                && File.Exists(Path.Combine(dir, "Autodesk.Navisworks.Automation.dll"));
        }

        /// <summary>目录名或卸载显示名里写着的年份，拿不到就 0。</summary>
        private static int YearFrom(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // Returns the first 20xx in the text, e.g. "Autodesk Navisworks Manage 2019" gives
            // 2019; text without such digits gives 0.
            foreach (Match m in Regex.Matches(text, @"(20\d{2})"))
            {
                int year;
                if (int.TryParse(m.Groups[1].Value, out year) && year >= 2000) return year;
            }
            return 0;
        }

        /// <summary>目录的版本年份：发现时记下的优先，否则看路径。</summary>
        private static int YearOf(string dir)
        {
            int year;
            // A year recorded at discovery wins; otherwise the path is parsed, and a path without
            // a year gives 0.
            return _years.TryGetValue(dir, out year) ? year : YearFrom(dir);
        }

        /// <summary>引擎缓存文件路径（与日志同目录）。</summary>
        private static string EngineCachePath
        {
            // Uses the folder of AppLog.FilePath, so the engine cache sits next to the log file.
            get { return Path.Combine(Path.GetDirectoryName(AppLog.FilePath), "engine.txt"); }
        }

        /// <summary>在本进程里探测一个候选目录：启动→关闭，不抛异常即通过。</summary>
        public static bool ProbeEngineAt(string dir)
        {
            // The override stays set to dir after the probe, whether it passes or fails, so
            // SelectedDir and assembly resolution point there afterwards.
            SetOverrideDir(dir);
            try
            {
                // Any existing engine is closed first, and the finally closes the probe engine, so
                // even a passing probe leaves _engine null.
                ShutdownEngine();
                CreateEngine();
                return true;
            }
            catch (Exception ex)
            { AppLog.Write("探测 " + dir + " 起不来：" + AppLog.Flatten(ex)); return false; }
            finally { ShutdownEngine(); }
        }

        /// <summary>
        /// 在子进程里探测一个候选目录（本程序带 --probe-engine 参数启动）。
        /// </summary>
        /// <param name="dir">要探测的 Navisworks 安装目录</param>
        /// <returns>0 通过，1 没通过或超时，2 子进程本身没法启动</returns>
        private static int ProbeInChild(string dir)
        {
            // 240000 ms is four minutes per child.
            const int waitMs = 240000; // 探测子进程的超时
            try
            {
                var exe = Assembly.GetEntryAssembly();
                if (exe == null)
                {
                    AppLog.Write("拿不到入口程序集，无法起探测子进程");
                    return 2;
                }
                string exePath = exe.Location;
                var psi = new ProcessStartInfo();
                psi.FileName = exePath;
                // The directory is quoted so that paths containing spaces reach the child as a
                // single argument.
                psi.Arguments = "--probe-engine \"" + dir + "\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = Path.GetDirectoryName(exePath);
                using (var child = Process.Start(psi))
                {
                    if (child == null)
                    {
                        AppLog.Write("探测子进程没起来：" + dir);
                        return 2;
                    }
                    // A timeout kills the child and counts as "did not pass" (1), not as a launch
                    // failure.
                    if (!child.WaitForExit(waitMs))
                    {
                        try { child.Kill(); }
                        catch (Exception ex)
                        { AppLog.Write("结束超时的探测子进程失败：" + AppLog.Flatten(ex)); }
                        AppLog.Write("探测超时：" + dir);
                        return 1;
                    }
                    AppLog.Write("探测 " + dir + " 退出码=" + child.ExitCode);
                    // Any nonzero exit code maps to 1.
                    return child.ExitCode == 0 ? 0 : 1;
                }
            }
            catch (Exception ex)
            {
                // Exceptions while starting the child, such as a missing executable, map to 2.
                AppLog.Write("探测子进程启动失败 " + dir + "：" + AppLog.Flatten(ex));
                return 2;
            }
        }

        /// <summary>
        /// 候选顺序：缓存的 → 版本号从高到低。
        /// </summary>
        private static List<string> BuildProbeOrder()
        {
            var ordered = new List<string>();
            var cached = ReadEngineCache();
            // The cached path goes first even if discovery did not list it, but only while it
            // still passes IsComplete.
            if (!string.IsNullOrEmpty(cached) && IsComplete(cached))
                ordered.Add(cached);

            foreach (var d in Candidates)
            {
                // Adds the discovered candidates in their newest-first order, skipping the cached
                // path already added.
                if (!ordered.Contains(d)) ordered.Add(d);
            }
            return ordered;
        }

        /// <summary>
        /// 子进程探测所有候选。第一个通过的写入缓存并返回；
        /// 所有子进程都起不来时退回第一个候选。
        /// </summary>
        private static string ResolveUsableEngine()
        {
            var order = BuildProbeOrder();
            if (order.Count == 0)
                throw new InvalidOperationException(
                    "这台机器上没有找到 Navisworks Manage（要 Manage，Freedom 只有看的功能，存不出 NWD）。");

            var log = new List<string>();
            int childFailed = 0;
            foreach (var dir in order)
            {
                // Children run one after another, so the worst case is the number of candidates
                // times four minutes.
                int code = ProbeInChild(dir);
                if (code == 0)
                {
                    WriteEngineCache(dir);
                    // Only _selected changes here; an override that is already set still takes
                    // precedence in SelectedDir.
                    _selected = dir;
                    AppLog.Write("可用引擎：" + dir);
                    return dir;
                }
                if (code == 2) childFailed++;           // 子进程没起来：此目录结论不足为凭
                log.Add(dir);
            }

            // Only when every child failed to launch are the results treated as inconclusive; then
            // order[0] (the cached directory, else the newest) is returned untested. A mix such as
            // codes 2, 2, 1 over three directories gives childFailed 2 ≠ 3 and throws.
            if (childFailed == order.Count)
            {
                AppLog.Write("所有探测子进程都起不来，退回进程内直接用第一个候选：" + order[0]);
                return order[0];
            }
            throw new InvalidOperationException(
                "发现 " + order.Count + " 套 Navisworks，但一套都启动不起来："
                + string.Join("；", log.ToArray()) + "。"
                + "多半是许可没激活或安装不完整，详见日志。");
        }

        /// <summary>供诊断页用：只选不转换，返回子进程探过的最终可用版本目录。</summary>
        public static string ResolveForDiagnostics()
        {
            // Throws just as ResolveUsableEngine does when no candidate exists or none passes.
            var best = ResolveUsableEngine();
            // Making the result the override lets a later Run pass the EnsureEngine check and use
            // this directory.
            SetOverrideDir(best);
            return best;
        }

        /// <summary>候选里年份匹配的安装目录，没有就 null。</summary>
        public static string FindDirForYear(int year)
        {
            // Returns the first match in newest-first order; if two installs share a year, the
            // sort decides which one comes back.
            foreach (var d in Candidates)
            {
                if (YearOf(d) == year) return d;
            }
            return null;
        }

        /// <summary>
        /// Reads Candidates, so it triggers discovery if that has not run yet.
        /// </summary>
        public static bool IsVersionInstalled(int year)
        {
            return FindDirForYear(year) != null;
        }

        /// <summary>版本偏好文件路径（与日志同目录）。</summary>
        private static string VersionPrefPath
        {
            get { return Path.Combine(Path.GetDirectoryName(AppLog.FilePath), "version.txt"); }
        }

        /// <summary>上次选的版本年份；读不到或不在 2018–2020 之间时用 2018。</summary>
        public static int SavedVersionYear
        {
            get
            {
                try
                {
                    string p = VersionPrefPath;
                    int year;
                    // Accepts only 2018–2020, matching SupportedYears; unparsable text or a saved
                    // 2021 falls through to 2018.
                    if (File.Exists(p)
                        && int.TryParse(File.ReadAllText(p, Encoding.UTF8).Trim(), out year)
                        && year >= 2018 && year <= 2020)
                        return year;
                }
                catch (Exception ex) { AppLog.Write("读版本偏好失败：" + AppLog.Flatten(ex)); }
                return 2018;
            }
        }

        public static void SaveVersionYear(int year)
        {
            try
            {
                // Written as invariant digits without a BOM; the year is not range-checked here
                // because SavedVersionYear filters on read.
                File.WriteAllText(VersionPrefPath,
                    year.ToString(System.Globalization.CultureInfo.InvariantCulture), new UTF8Encoding(false));
            }
            catch (Exception ex) { AppLog.Write("存版本偏好失败：" + AppLog.Flatten(ex)); }
        }

        private static string ReadEngineCache()
        {
            try
            {
                string p = EngineCachePath;
                if (!File.Exists(p)) return null;
                string text = File.ReadAllText(p, Encoding.UTF8).Trim();
                // A file with only whitespace counts as no cache.
                return text.Length == 0 ? null : text;
            }
            catch (Exception ex) { AppLog.Write("读引擎缓存失败：" + AppLog.Flatten(ex)); return null; }
        }

        private static void WriteEngineCache(string dir)
        {
            // Stored as given; BuildProbeOrder re-checks it with IsComplete when it is read back.
            try { File.WriteAllText(EngineCachePath, dir, new UTF8Encoding(false)); }
            catch (Exception ex) { AppLog.Write("写引擎缓存失败：" + AppLog.Flatten(ex)); }
        }

        /// <summary>
        /// Navisworks 的程序集不在 GAC 里，登记解析钩子，
        /// 按文件名到选中的 Navisworks 目录里找。
        /// </summary>
        public static void InstallAssemblyResolver()
        {
            // Each call adds the handler again. It has to be in place before any method that uses
            // Navisworks types runs, because those types are bound when such a method is compiled.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromNavisworks;
        }

        private static Assembly ResolveFromNavisworks(object sender, ResolveEventArgs e)
        {
            try
            {
                // SelectedDir is read at resolve time, so whichever override is set at the first
                // load decides which install's DLLs are bound.
                string dir = SelectedDir;
                if (dir == null) return null;
                // Only the simple name is used; version and public key token are ignored, so
                // whatever version is in the directory gets loaded.
                var name = new AssemblyName(e.Name).Name;
                var candidate = Path.Combine(dir, name + ".dll");
                if (File.Exists(candidate)) return Assembly.LoadFrom(candidate);
            }
            catch (Exception ex) { AppLog.Write("加载程序集失败 " + e.Name + "：" + AppLog.Flatten(ex)); }
            // Returning null lets the runtime try other handlers or fail the load.
            return null;
        }

        /// <summary>
        /// 目录里的 NWC 文件（不含子目录），按不区分大小写的顺序排。
        /// </summary>
        public static List<string> ListSources(string dir)
        {
            // Throws if dir does not exist. With a three-letter extension pattern, Windows also
            // matches longer extensions that start with ".nwc".
            var files = new List<string>(Directory.GetFiles(dir, "*.nwc", SearchOption.TopDirectoryOnly));
            // The order depends on the current culture.
            files.Sort(StringComparer.CurrentCultureIgnoreCase);
            return files;
        }

        /// <summary>
        /// 转换一批文件。某个文件失败后重建引擎，后面的文件换一个新引擎继续。
        /// </summary>
        public static ConvertSummary Run(
            IList<string> files,
            string outDir,
            bool overwrite,
            Action<ConvertItem> onStart,
            Action<ConvertItem> onDone,
            Func<bool> shouldStop)
        {
            var summary = new ConvertSummary();
            var total = Stopwatch.StartNew();

            // Creates the output folder, including any missing parent folders, before any work
            // starts.
            if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

            try
            {
                // The engine starts before the loop, so a missing version choice or a failed start
                // aborts the whole run before any callback fires.
                EnsureEngine();
            }
            catch (Exception ex)
            {
                AppLog.Write("启动 Navisworks 引擎失败：" + AppLog.Flatten(ex));
                throw;
            }

            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    // Checked only between files, so the file in progress always finishes; i is
                    // the number already handled.
                    if (shouldStop != null && shouldStop()) { AppLog.Write("用户中止，已处理 " + i + "/" + files.Count); break; }

                    var item = Prepare(files[i], outDir, overwrite, i + 1);
                    // Skipped items still fire both callbacks, so listeners see every index.
                    if (item.Status == "跳过")
                    {
                        summary.Skip++;
                        if (onStart != null) onStart(item);
                        if (onDone != null) onDone(item);
                        AppLog.Write("[" + item.Index + "] " + item.FileName + " 跳过：" + item.Message);
                        continue;
                    }

                    if (onStart != null) onStart(item);
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        OpenAndSave(item.SourcePath, item.TargetPath);
                        sw.Stop();
                        item.Status = "成功";
                        item.Seconds = sw.Elapsed.TotalSeconds;
                        // A missing output still counts as success; Message records it and
                        // SizeBytes stays 0.
                        if (File.Exists(item.TargetPath))
                            item.SizeBytes = new FileInfo(item.TargetPath).Length;
                        else
                            item.Message = "保存后找不到输出文件";
                        summary.Ok++;
                        AppLog.Write("[" + item.Index + "] " + item.FileName + " 成功 "
                            + item.Seconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "s");
                    }
                    catch (Exception ex)
                    {
                        sw.Stop();
                        item.Status = "失败";
                        item.Seconds = sw.Elapsed.TotalSeconds;
                        item.Message = AppLog.Flatten(ex);
                        summary.Fail++;
                        AppLog.Write("[" + item.Index + "] " + item.FileName + " 失败：" + item.Message);
                        // 失败一律重建引擎——多一次启动的钱，换下面一份的独立内存状态。
                        RecycleEngine();
                    }
                    finally
                    {
                        // onDone always sees the final status. An exception thrown by onDone
                        // itself ends the run, and the outer finally still shuts the engine down.
                        if (onDone != null) onDone(item);
                    }
                }
            }
            finally
            {
                // 无论正常结束、抛异常还是被上层取消，引擎都要收掉。
                ShutdownEngine();
            }

            total.Stop();
            // Covers the whole run, including the engine start and shutdown.
            summary.Elapsed = total.Elapsed;
            return summary;
        }

        /// <summary>生成一条转换项；不覆盖时输出目录已有同名 NWD 就标为跳过。</summary>
        private static ConvertItem Prepare(string source, string outDir, bool overwrite, int index)
        {
            // The target takes the source's base name, e.g. "A.nwc" becomes "A.nwd" in outDir.
            var item = new ConvertItem
            {
                Index = index,
                FileName = Path.GetFileName(source),
                SourcePath = source,
                TargetPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(source) + ".nwd"),
                Status = "转换中",
            };
            // When overwrite is true, an existing NWD is left for SaveFile to replace.
            if (!overwrite && File.Exists(item.TargetPath))
            {
                item.Status = "跳过";
                item.Message = "输出目录已有同名 NWD";
            }
            return item;
        }

        /// <summary>
        /// 引擎懒启动：还没有引擎时按选中的版本创建一个。
        /// </summary>
        private static void EnsureEngine()
        {
            if (_engine != null) return;
            // Checks _overrideDir rather than SelectedDir, so a discovered default is not enough;
            // SetOverrideDir, ProbeEngineAt or ResolveForDiagnostics must run first.
            if (_overrideDir == null)
                throw new InvalidOperationException("请先在上方选择 Navisworks 版本（2018 / 2019 / 2020）。");
            CreateEngine();
        }

        private static void CreateEngine()
        {
            // Runs hidden, with no window shown.
            _engine = new NavisworksApplication { Visible = false };
            AppLog.Write("Navisworks 引擎已启动：" + SelectedDir);
        }

        /// <summary>
        /// 打开源文件，存到目标路径。
        /// </summary>
        private static void OpenAndSave(string source, string target)
        {
            // After a failed rebuild _engine is null, so this call throws; the file is recorded as
            // failed and another rebuild is tried.
            var app = (NavisworksApplication)_engine;
            // Opens with an empty array as the second argument.
            app.OpenFile(source, new string[0]);
            app.SaveFile(target);
        }

        private static void RecycleEngine()
        {
            ShutdownEngine();
            // Errors are only logged so that the batch loop keeps going.
            try { EnsureEngine(); }
            catch (Exception ex)
            {
                AppLog.Write("重建引擎失败，后续文件可能全失败：" + AppLog.Flatten(ex));
            }
        }

        private static void ShutdownEngine()
        {
            // 先断引用，再关自动化引擎。
            var app = _engine as IDisposable;
            // The field is cleared before Dispose, so a throwing Dispose leaves no stale engine
            // and a repeated call does nothing.
            _engine = null;
            if (app == null) return;
            try { app.Dispose(); AppLog.Write("Navisworks 引擎已关闭"); }
            catch (Exception ex) { AppLog.Write("关闭引擎时报错：" + AppLog.Flatten(ex)); }
        }

        /// <summary>UTF-8 with BOM：Excel 双击打开不乱码。</summary>
        public static void WriteCsv(string path, IList<ConvertItem> items)
        {
            var sb = new StringBuilder();
            sb.AppendLine("序号,文件名,状态,耗时(秒),大小(MB),备注");
            foreach (var it in items)
            {
                // Sizes are MiB with two decimals, e.g. 5242880 bytes gives 5.00; Seconds uses one
                // decimal and invariant digits.
                sb.Append(it.Index).Append(',')
                  .Append(CsvField(it.FileName)).Append(',')
                  .Append(CsvField(it.Status)).Append(',')
                  .Append(it.Seconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                  .Append((it.SizeBytes / 1024.0 / 1024.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                  .Append(CsvField(it.Message))
                  .AppendLine();
            }
            // Overwrites the file and writes a BOM.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string CsvField(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Quotes only fields containing a comma, quote or line break, doubling inner quotes:
            // He said "x" becomes "He said ""x""".
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
