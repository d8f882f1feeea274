/*
 * Runs a batch conversion of .nwc files to .nwd from a WPF window. The user picks a Navisworks
 * year, input and output folders, and an overwrite option; BtnStart_Click checks these, asks for
 * confirmation, and starts a background STA thread that calls NwcConverter.Run. Progress callbacks
 * from that run are posted to the UI thread, where StartRow appends a BatchRow and FinishRow
 * updates it by position, and the bound list refreshes through property-change events. After the
 * run, a CSV of finished items is written to the output folder, and OnFinished restores the
 * controls and reports totals and failures.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NORDEREN.NwcBatch.Services;

namespace NORDEREN.NwcBatch.Views
{
    /// <summary>
    /// One row in the list view. The four display-string setters raise PropertyChanged, so a bound
    /// row updates in place when FinishRow changes it. Index and FileName raise nothing because
    /// they are only set before the row is added.
    /// </summary>
    public sealed class BatchRow : INotifyPropertyChanged
    {
        public int Index { get; set; }

        public string FileName { get; set; }

        private string _status = "";
        public string Status
        {
            get { return _status; }
            set { _status = value; Raise("Status"); }
        }

        private string _secondsText = "";
        public string SecondsText
        {
            get { return _secondsText; }
            set { _secondsText = value; Raise("SecondsText"); }
        }

        private string _sizeText = "";
        public string SizeText
        {
            get { return _sizeText; }
            set { _sizeText = value; Raise("SizeText"); }
        }

        private string _message = "";
        public string Message
        {
            get { return _message; }
            set { _message = value; Raise("Message"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string name)
        {
            // The handler is copied into a local first, so a handler removed between the null
            // check and the call cannot cause a null dereference.
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }

    public partial class WinBatch : Window
    {
        /// <summary>
        /// Entry in the version combo box. ToString returns Text, which is what the combo displays,
        /// while the rest of the window reads Year.
        /// </summary>
        private sealed class VersionItem
        {
            public int Year;
            public string Text;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// _stopRequested is set on the UI thread and read on the worker through the delegate
        /// passed to NwcConverter.Run; volatile makes each read see the latest write. _running
        /// blocks a second start and is cleared only in OnFinished.
        /// </summary>
        private volatile bool _running;
        private volatile bool _stopRequested;
        private readonly ObservableCollection<BatchRow> _rows = new ObservableCollection<BatchRow>();
        /// <summary>
        /// _total is the file count of the current run and serves as the progress denominator.
        /// _outDir is the folder that the open-output button opens; it is set only when a run
        /// starts.
        /// </summary>
        private int _total;
        private string _outDir;

        public WinBatch(string userName, string userId, string trialNotice)
        {
            InitializeComponent();
            lvItems.ItemsSource = _rows;

            tbAccount.Text = "账号：" + userName + (string.IsNullOrEmpty(trialNotice) ? "" : "　" + trialNotice);
            // This label is replaced almost at once by UpdateEngineBadge at the end of
            // InitVersionCombo.
            tbEngine.Text = NwcConverter.EngineLabel;

            InitVersionCombo();

            AppLog.Write("工具启动：账号=" + userName + " id=" + userId
                + " 配置=" + IniConfig.LoadedFrom + " 服务端=" + IniConfig.BaseUrl
                + " 授权类型=" + IniConfig.SoftType);

            Loaded += OnLoaded;
        }

        private void InitVersionCombo()
        {
            // Each supported year is listed, with a 未安装 suffix when it is not found. The saved
            // year is preselected; if it matches no entry, the first entry is selected instead.
            int saved = NwcConverter.SavedVersionYear;
            foreach (int y in NwcConverter.SupportedYears)
            {
                VersionItem item = new VersionItem();
                item.Year = y;
                item.Text = y + (NwcConverter.IsVersionInstalled(y) ? "" : "（未安装）");
                cbVersion.Items.Add(item);
                if (y == saved) cbVersion.SelectedItem = item;
            }

            if (cbVersion.SelectedItem == null) cbVersion.SelectedIndex = 0;
            UpdateEngineBadge();
        }

        private void UpdateEngineBadge()
        {
            // The null check on cbVersion lets this method run before that field is assigned. With
            // no selected VersionItem, the badge shows a not-selected label.
            VersionItem item = cbVersion == null ? null : cbVersion.SelectedItem as VersionItem;
            if (item == null)
            {
                tbEngine.Text = "未选择版本";
                return;
            }

            tbEngine.Text = NwcConverter.IsVersionInstalled(item.Year)
                ? ("Navisworks " + item.Year)
                : ("Navisworks " + item.Year + " 未安装");
        }

        private void CbVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateEngineBadge();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The loop returns at the first installed year, so the warning appears only when none
            // of the supported years is installed.
            foreach (int y in NwcConverter.SupportedYears)
                if (NwcConverter.IsVersionInstalled(y)) return;

            MessageBox.Show(this,
                "这台机器上没找到 Navisworks Manage 2018 / 2019 / 2020。\r\n\r\n"
                + "本工具靠它做转换（Freedom 只能看，存不出 NWD）。\r\n"
                + "装好后重新打开本工具即可；装在特殊位置的话，把环境变量 "
                + "NWC2NWD_NAVISWORKS_DIR 指向那个安装目录。",
                "还没装 Navisworks", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void BtnBrowseInput_Click(object sender, RoutedEventArgs e)
        {
            string dir = PickFolder("选择 NWC 文件所在目录", tbInput.Text);
            if (dir == null) return;
            tbInput.Text = dir;
            // An empty output box defaults to the chosen input folder. An output folder already
            // entered is kept.
            if (string.IsNullOrWhiteSpace(tbOutput.Text)) tbOutput.Text = dir;
            RefreshCount();
        }

        private void BtnBrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            string start = string.IsNullOrWhiteSpace(tbOutput.Text) ? tbInput.Text : tbOutput.Text;
            string dir = PickFolder("选择 NWD 输出目录", start);
            if (dir != null) tbOutput.Text = dir;
        }

        private static string PickFolder(string title, string initial)
        {
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = title;
                dlg.ShowNewFolderButton = true;
                // The initial path is used only when it names an existing folder. Cancelling
                // returns null, which both callers treat as no change.
                if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
                    dlg.SelectedPath = initial;
                return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        private void RefreshCount()
        {
            // This is only called after browsing, so typing a path by hand does not refresh the
            // count. A missing folder clears the text, and a listing error is shown in its place.
            string dir = tbInput.Text.Trim();
            if (!Directory.Exists(dir)) { tbCount.Text = ""; return; }
            try
            {
                int n = NwcConverter.ListSources(dir).Count;
                tbCount.Text = "本层共 " + n + " 个 .nwc 文件";
            }
            catch (Exception ex)
            {
                tbCount.Text = "读目录失败：" + ex.Message;
            }
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;

            VersionItem pick = cbVersion.SelectedItem as VersionItem;
            if (pick == null)
            {
                MessageBox.Show(this, "请先选择 Navisworks 版本（2018 / 2019 / 2020）。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // FindDirForYear returns null for a year that is not installed, which stops here.
            // Otherwise the directory becomes the engine override and the year is saved before the
            // folders are checked, so the year stays saved even if a later check rejects the run.
            string engineDir = NwcConverter.FindDirForYear(pick.Year);
            if (engineDir == null)
            {
                MessageBox.Show(this, "这台机器上没有安装 Navisworks " + pick.Year + "。\r\n"
                    + "换一个版本，或先把它装上再试。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            NwcConverter.SetOverrideDir(engineDir);
            NwcConverter.SaveVersionYear(pick.Year);

            string inDir = tbInput.Text.Trim();
            string outDir = tbOutput.Text.Trim();
            // An empty output box falls back to the input folder, and the box is updated to show
            // it.
            if (outDir.Length == 0) { outDir = inDir; tbOutput.Text = outDir; }

            if (!Directory.Exists(inDir))
            {
                MessageBox.Show(this, "输入目录不存在。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                Directory.CreateDirectory(outDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "输出目录建不了：" + ex.Message, "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            List<string> files;
            try
            {
                files = NwcConverter.ListSources(inDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "读目录失败：" + ex.Message, "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (files.Count == 0)
            {
                MessageBox.Show(this, "这个目录里没有 .nwc 文件。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            bool overwrite = cbOverwrite.IsChecked == true;
            int exist = 0;
            // Existing outputs are matched by base name; for example, plan.nwc maps to plan.nwd in
            // the output folder. The count only shapes the confirmation text, while the overwrite
            // flag itself is passed to NwcConverter.Run.
            foreach (string f in files)
                if (File.Exists(Path.Combine(outDir, Path.GetFileNameWithoutExtension(f) + ".nwd"))) exist++;

            string ask = "共 " + files.Count + " 个文件，输出到：\r\n" + outDir + "\r\n\r\n";
            ask += exist == 0 ? "没有同名 NWD。"
                : (overwrite ? ("其中 " + exist + " 个已有同名 NWD，将被覆盖。")
                             : ("其中 " + exist + " 个已有同名 NWD，将跳过。"));
            ask += "\r\n\r\n开始转换？";

            if (MessageBox.Show(this, ask, "确认", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK) return;

            // Run state is reset only after confirmation, so cancelling the prompt leaves the
            // previous rows and results on screen.
            _rows.Clear();
            _total = files.Count;
            _outDir = outDir;
            _stopRequested = false;
            _running = true;

            pb.Maximum = files.Count;
            pb.Value = 0;
            tbProgress.Text = "0/" + files.Count;
            tbStatus.Text = "正在检测可用的 Navisworks…（首次会把发现到的版本逐个试一遍，可能要等一两分钟）";
            SetRunning(true);

            // files, outDir and overwrite are captured as locals, so the worker never reads the
            // text boxes. As a background thread it does not keep the process alive after
            // shutdown, and its apartment state is set before Start.
            Thread worker = new Thread(delegate () { RunBatch(files, outDir, overwrite); });
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Name = "NwcBatchWorker";
            worker.Start();
        }

        private void RunBatch(List<string> files, string outDir, bool overwrite)
        {
            // done is locked on add because onDone may be called from whatever thread
            // NwcConverter.Run uses. The list is later handed to the UI thread for the CSV and the
            // failure list.
            List<ConvertItem> done = new List<ConvertItem>();
            ConvertSummary summary = null;
            string failure = null;

            // Both callbacks only post work with BeginInvoke, so the worker never waits for the
            // UI, and rows are created and changed only on the UI thread.
            Action<ConvertItem> onStart = delegate (ConvertItem item) { Dispatcher.BeginInvoke(new Action(delegate () { StartRow(item); })); };
            Action<ConvertItem> onDone = delegate (ConvertItem item)
            {
                lock (done) done.Add(item);
                Dispatcher.BeginInvoke(new Action(delegate () { FinishRow(item); }));
            };

            try
            {
                // If Run throws, summary stays null, and OnFinished reports this as a run that
                // could not start.
                summary = NwcConverter.Run(files, outDir, overwrite, onStart, onDone, delegate () { return _stopRequested; });
            }
            catch (Exception ex)
            {
                failure = AppLog.Flatten(ex);
                AppLog.Write("批量转换中断：" + failure);
            }

            // The CSV is written even after a failure or a stop and holds only the items that
            // finished. Its name carries the local time as yyyyMMdd_HHmmss, so two runs collide
            // only if they end in the same second.
            string csvPath = Path.Combine(outDir, "转换结果_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            string csvError = null;
            try
            {
                NwcConverter.WriteCsv(csvPath, done);
            }
            catch (Exception ex)
            {
                csvError = AppLog.Flatten(ex);
                AppLog.Write("写结果表失败：" + csvError);
                // A null path tells OnFinished not to name a result file; csvError carries the
                // reason instead.
                csvPath = null;
            }

            Dispatcher.BeginInvoke(new Action(delegate () { OnFinished(summary, failure, csvError, csvPath, done, outDir); }));
        }

        private void StartRow(ConvertItem item)
        {
            BatchRow row = new BatchRow();
            row.Index = item.Index;
            row.FileName = item.FileName;
            // A skipped item keeps 跳过 as its status. Any other item shows as in progress until
            // FinishRow sets its final status.
            row.Status = item.Status == "跳过" ? "跳过" : "转换中";
            _rows.Add(row);
            // Index starts at 1, so while item 3 of 10 runs, the text reads 2/10, counting only
            // finished items.
            tbProgress.Text = (item.Index - 1) + "/" + _total;
            tbStatus.Text = "正在处理第 " + item.Index + " 个：" + item.FileName;
        }

        private void FinishRow(ConvertItem item)
        {
            // The row is found by position, which relies on rows having been appended in Index
            // order starting at 1. An out-of-range index still advances the progress bar.
            int pos = item.Index - 1;
            if (pos >= 0 && pos < _rows.Count)
            {
                BatchRow row = _rows[pos];
                row.Status = item.Status;
                row.SecondsText = item.Seconds > 0 ? (item.Seconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "s") : "";
                // Zero values leave the cell blank. For example, 5,242,880 bytes becomes 5.0 MB
                // and 12.34 seconds becomes 12.3s; the invariant culture keeps the decimal point
                // fixed across locales.
                row.SizeText = item.SizeBytes > 0 ? ((item.SizeBytes / 1024.0 / 1024.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " MB") : "";
                row.Message = item.Message;
            }
            pb.Value = item.Index;
            tbProgress.Text = item.Index + "/" + _total;
        }

        private void OnFinished(ConvertSummary summary, string failure, string csvError, string csvPath,
                                List<ConvertItem> done, string outDir)
        {
            // Clearing _running re-enables Start and lets the window close without a prompt.
            _running = false;
            SetRunning(false);
            UpdateEngineBadge();
            btnOpenOut.IsEnabled = Directory.Exists(outDir);

            // summary is null only when NwcConverter.Run threw, and failure then holds the
            // flattened exception text.
            if (summary == null)
            {
                tbStatus.Text = "转换没有跑起来：" + failure;
                MessageBox.Show(this,
                    "转换没有跑起来：\r\n" + failure
                    + "\r\n\r\n程序会把发现到的 Navisworks 逐个试一遍，全都起不来才报这句。"
                    + "\r\n常见原因：那一版没激活、安装不完整，或被安全软件挡住。"
                    + "\r\n详细过程记在同目录日志里：%appdata%\\NORBERIOBox\\NwcBatch\\DalriRia.log",
                    "失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string line = "完成：成功 " + summary.Ok + " 个，跳过 " + summary.Skip + " 个，失败 " + summary.Fail
                + " 个，用时 " + summary.Elapsed.TotalMinutes.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " 分钟。";
            if (csvPath != null) line += "　结果表：" + csvPath;
            if (csvError != null) line += "　（结果表没写成：" + csvError + "）";
            // _stopRequested still holds this run's value here; it is reset only when the next run
            // starts.
            if (_stopRequested) line = "已中止。" + line;

            tbStatus.Text = line;

            if (summary.Fail > 0)
            {
                string bad = "";
                // Failed items are found by the exact status text 失败 and listed with their
                // messages.
                foreach (ConvertItem it in done)
                    if (it.Status == "失败") bad += "· " + it.FileName + "\r\n    " + it.Message + "\r\n";

                MessageBox.Show(this,
                    "有 " + summary.Fail + " 个没转成：\r\n\r\n" + bad
                    + "\r\n如果原因里出现「版本」字样，说明这个 NWC 比 2018 新，2018 打不开。",
                    "部分失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            if (!_running) return;
            // Stopping is cooperative: Run reads this flag through its delegate, so the file being
            // converted finishes first.
            _stopRequested = true;
            btnStop.IsEnabled = false;
            tbStatus.Text = "正在停止：当前这个文件转完就停…";
            AppLog.Write("用户点了停止");
        }

        private void BtnOpenOut_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This opens the most recent run's output folder through the shell. A failure is
                // only logged.
                Process.Start(new ProcessStartInfo { FileName = _outDir, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Write("打开输出目录失败：" + AppLog.Flatten(ex));
            }
        }

        private void SetRunning(bool running)
        {
            // Every input that feeds the next run is locked while a run is in progress.
            btnStart.IsEnabled = !running;
            btnStop.IsEnabled = running;
            tbInput.IsEnabled = !running;
            tbOutput.IsEnabled = !running;
            cbOverwrite.IsEnabled = !running;
            cbVersion.IsEnabled = !running;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing is always cancelled during a run. Answering Yes only requests a stop, and a
            // later close succeeds once OnFinished has cleared _running.
            if (_running)
            {
                if (MessageBox.Show(this, "还在转换。现在关掉会中断，确定吗？（确定后请等它停稳再关）", "确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _stopRequested = true;
                    tbStatus.Text = "正在停止，停稳后请再点一次关闭…";
                }
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }
    }
}
