/*
 * Admin panel for the reading workflow. It lists the scan-queue folder, the scanner-test folder
 * and, for the chosen exam, its problem folders and four-digit archive subfolders with image
 * counts and sizes. Picking a row fills the file list, and picking a file shows an unlocked
 * preview. Files can be copied back into the scan queue or deleted, and local reading data can be
 * removed per batch or per exam. The panel also checks the scanner, compacts or prunes the
 * database and pushes pending results to the server. Everything reads `_azmonId`, and `RefreshAll`
 * rebuilds the folder grid, the statistics and the batch list after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MivoBex.Classes;
using MivoBex.Services;

namespace MivoBex.Controls
{
    /// <summary>
    /// ابزار مدیریتی: پوشه‌های اسکن/قرائت، تصاویر قرائت شده، صف مجدد قرائت،
    /// پیش‌نمایش، حذف فایل، بررسی اسکنر، دیتابیس محلی و ارسال مجدد به سرور.
    /// </summary>
    public class ToolsControl : UserControl
    {
        /// <summary>
        /// Every `AddLog` message is written here as well as to the on-screen log list.
        /// </summary>
        private readonly ILogger _logger = LoggerHelper.GetLogger(nameof(ToolsControl));
        /// <summary>
        /// Lower-case extensions. `GetImageFiles` lower-cases each file's extension before
        /// comparing, so ".JPG" also matches.
        /// </summary>
        private static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp" };

        /// <summary>
        /// Placeholder user. `SetupData` replaces it only when it receives a user whose `UserId` is
        /// above zero.
        /// </summary>
        private User _user = new User(0, "", "", 0, "", "");
        private List<AzmonItem> _azmonList = new List<AzmonItem>();
        /// <summary>
        /// Currently selected exam id. Zero means no exam: the exam-specific folders, batches and
        /// statistics are skipped, and the send and delete-exam actions refuse to run.
        /// </summary>
        private int _azmonId;
        private string _selectedFolderPath;
        /// <summary>
        /// True while `LoadFolders` is rebuilding the grid. `DgvFolders_SelectionChanged` then
        /// ignores the selection events raised by the rebuild.
        /// </summary>
        private bool _loadingFolders;

        private IContainer components;
        private Panel pnlTop;
        private Label lblTitle;
        private Label lblHint;
        private Label lblAzmon;
        private ComboBox comboAzmon;
        private Button btnRefresh;
        private SplitContainer splitMain;
        private GroupBox grpFolders;
        private DataGridView dgvFolders;
        private DataGridViewTextBoxColumn colFolderTitle;
        private DataGridViewTextBoxColumn colFolderCount;
        private DataGridViewTextBoxColumn colFolderSize;
        private GroupBox grpFiles;
        private ListBox lstFiles;
        private Panel pnlFileBtns;
        private Button btnOpenFolder;
        private Button btnRequeueSelected;
        private Button btnRequeueAll;
        private Button btnDeleteFiles;
        private GroupBox grpPreview;
        private PictureBox picPreview;
        private Label lblFileInfo;
        private GroupBox grpActions;
        private Label lblStats;
        private Label lblScanner;
        private Button btnCheckScanner;
        private Button btnSendServer;
        private Button btnVacuum;
        private Button btnClearOld;
        private Button btnOpenLogs;
        private Label lblBatchManage;
        private ComboBox comboBatchManage;
        private Button btnDeleteBatch;
        private Button btnDeleteExamData;
        private GroupBox grpLog;
        private ListBox lstLog;

        /// <summary>بارگذاری لیست آزمون‌های کاربر از فرم اصلی</summary>
        public void SetupData(List<AzmonItem> azmons, User user, int preferredAzmonId)
        {
            // A null user or one with a non-positive id keeps the previous `_user`.
            if (user != null && user.UserId > 0)
                _user = user;

            _azmonList = azmons ?? new List<AzmonItem>();

            // The handler is detached so that setting `DataSource` and `SelectedIndex` below does
            // not start a `RefreshAll` for each change. It is reattached afterwards, and exactly
            // one `RefreshAll` runs at the end.
            comboAzmon.SelectedIndexChanged -= ComboAzmon_SelectedIndexChanged;
            comboAzmon.DataSource = null;
            if (_azmonList.Count > 0)
            {
                comboAzmon.DataSource = _azmonList;
                comboAzmon.DisplayMember = "AzmonName";
                comboAzmon.ValueMember = "AzmonId";

                // `FindIndex` returns -1 when the preferred id is absent. For example, preferred
                // id 17 with a list of exams 5 and 9 selects index 0, which is exam 5.
                var idx = _azmonList.FindIndex(a => a.AzmonId == preferredAzmonId);
                comboAzmon.SelectedIndex = idx >= 0 ? idx : 0;
                _azmonId = ((AzmonItem)comboAzmon.SelectedItem).AzmonId;
            }
            comboAzmon.SelectedIndexChanged += ComboAzmon_SelectedIndexChanged;

            RefreshAll();
        }

        /// <summary>
        /// `InitializeComponent` builds the controls and wires every event handler. The
        /// runtime-only tweaks below are skipped when the control is hosted in the designer.
        /// </summary>
        public ToolsControl()
        {
            InitializeComponent();

            // `LicenseManager.UsageMode` is checked because `DesignMode` is not yet reliable
            // inside a constructor.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            splitMain.SplitterWidth = 7;
            dgvFolders.DefaultCellStyle.Font = new Font("Segoe UI", 8.5f);
            dgvFolders.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        }

        /// <summary>
        /// When `SetupData` was called before the control loaded, this load refresh is the second
        /// `RefreshAll`.
        /// </summary>
        private void ToolsControl_Load(object sender, EventArgs e)
        {
            if (DesignMode) return;

            // Falls back to the first exam when `SetupData` left no exam selected but a list
            // exists.
            if (_azmonId == 0 && _azmonList.Count > 0)
                _azmonId = _azmonList[0].AzmonId;

            RefreshAll();
        }

        private void ComboAzmon_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The type test also filters out the null `SelectedItem` that can appear while the
            // data source is being swapped.
            if (comboAzmon.SelectedItem is AzmonItem azmon)
            {
                _azmonId = azmon.AzmonId;
                RefreshAll();
            }
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            RefreshAll();
        }

        /// <summary>
        /// The order is folders, then database statistics, then batches. Each step queries disk or
        /// `DataManager` again, so the call costs a full rescan.
        /// </summary>
        private void RefreshAll()
        {
            LoadFolders();
            LoadDbStats();
            LoadBatches();
            AddLog("لیست پوشه‌ها و آمار بروزرسانی شد.");
        }

        #region مدیریت بچ‌های اسکن و حذف قرائت‌ها

        /// <summary>
        /// The list is cleared before the zero-exam check, so switching to no exam leaves it empty
        /// instead of showing the previous exam's batches.
        /// </summary>
        private void LoadBatches()
        {
            if (comboBatchManage == null) return;
            comboBatchManage.Items.Clear();
            if (_azmonId == 0) return;
            foreach (var b in DataManager.ListScanBatches(_azmonId))
                comboBatchManage.Items.Add(b);
            if (comboBatchManage.Items.Count > 0) comboBatchManage.SelectedIndex = 0;
        }

        private void BtnDeleteBatch_Click(object sender, EventArgs e)
        {
            // A missing selection and a non-positive `BatchId` both count as "nothing selected".
            if (!(comboBatchManage.SelectedItem is ScanBatchInfo b) || b.BatchId <= 0)
            {
                MessageBox.Show("یک بچ را انتخاب کنید.", "حذف بچ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (MessageBox.Show("تمام قرائت‌های این بچ از دیتابیس محلی و تصاویر مربوط حذف شود؟\n" + b,
                "حذف بچ", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // The returned number is the count of deleted images. It appears only in the log.
            int n = DataManager.DeleteResultsByBatch(b.BatchId, deleteImages: true);
            AddLog($"بچ #{b.BatchId} حذف شد ({n} تصویر).");
            RefreshAll();
        }

        private void BtnDeleteExamData_Click(object sender, EventArgs e)
        {
            if (_azmonId == 0) { MessageBox.Show("آزمونی انتخاب نشده.", "حذف آزمون", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The exam name for the prompt is taken from the combo's display text, while the
            // delete uses `_azmonId`.
            string name = comboAzmon.Text;
            if (MessageBox.Show("همه قرائت‌ها و بچ‌های آزمون «" + name + "» از سیستم محلی حذف شود؟\nاین کار قابل برگشت نیست.",
                "حذف کل قرائت آزمون", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            int n = DataManager.DeleteResultsByExam(_azmonId, deleteImages: true);
            AddLog($"قرائت‌های آزمون {_azmonId} حذف شد ({n} تصویر).");
            RefreshAll();
        }

        #endregion

        #region پوشه‌ها و فایل‌ها

        /// <summary>
        /// Rebuilds the grid from scratch. There are two fixed rows (scan queue and scanner test),
        /// plus eight rows when an exam is chosen: seven problem subfolders under the exam
        /// directory and an archive row. The archive row points at the exam directory itself and
        /// counts only images in four-digit subfolders. Each row's `FolderRow` goes into `Tag` so
        /// that later handlers can read its path and requeue rule.
        /// </summary>
        private void LoadFolders()
        {
            // Clearing the file list and the preview first means no stale file from the old grid
            // stays visible while counts are computed.
            _loadingFolders = true;
            dgvFolders.Rows.Clear();
            lstFiles.Items.Clear();
            ClearPreview();

            var folders = new List<FolderRow>
            {
                new FolderRow { Title = "صف قرائت (SCAN)", Path = PathManager.GetScanQueueDir(), AllowRequeue = false },
                new FolderRow { Title = "تست اسکنر", Path = PathManager.GetTestScanDir(), AllowRequeue = true }
            };

            if (_azmonId > 0)
            {
                string azmonDir = PathManager.GetAzmonDir(_azmonId);
                folders.Add(new FolderRow { Title = "نخوانده (NotRead)", Path = Path.Combine(azmonDir, "NotRead"), AllowRequeue = true });
                folders.Add(new FolderRow { Title = "برگ سفید", Path = Path.Combine(azmonDir, "WhiteImages"), AllowRequeue = true });
                folders.Add(new FolderRow { Title = "وارونه", Path = Path.Combine(azmonDir, "UpsideDown"), AllowRequeue = true });
                folders.Add(new FolderRow { Title = "وضوح پایین", Path = Path.Combine(azmonDir, "LowResolution"), AllowRequeue = true });
                folders.Add(new FolderRow { Title = "برگه کج", Path = Path.Combine(azmonDir, "Skewed"), AllowRequeue = true });
                folders.Add(new FolderRow { Title = "خط هد اسکنر", Path = Path.Combine(azmonDir, "ScannerLine"), AllowRequeue = true });
                folders.Add(new FolderRow { Title = "جدید / پردازش‌نشده", Path = Path.Combine(azmonDir, "New"), AllowRequeue = true });
                folders.Add(new FolderRow { Title = "آرشیو خوانده‌شده", Path = azmonDir, AllowRequeue = false });
            }

            foreach (var f in folders)
            {
                // Archive mode is chosen by the title prefix, so the archive row's title must keep
                // that prefix.
                CountImages(f.Path, archiveOnly: f.Title.StartsWith("آرشیو"), out int count, out long bytes);
                int rowIdx = dgvFolders.Rows.Add(f.Title, count.ToString("N0"), FormatSize(bytes));
                dgvFolders.Rows[rowIdx].Tag = f;
                // Highlights only non-empty folders whose files may be requeued, meaning images
                // waiting for attention.
                if (count > 0 && f.AllowRequeue)
                    dgvFolders.Rows[rowIdx].DefaultCellStyle.ForeColor = Color.FromArgb(192, 57, 43);
            }

            dgvFolders.ClearSelection();   // جدول ردیف اول را خودش انتخاب کرده؛ انتخاب دوباره رویداد را برمی‌انگیزد
            // The flag is reset before the first row is selected, so that selection does fire
            // `SelectionChanged` and loads the first folder's files.
            _loadingFolders = false;
            if (dgvFolders.Rows.Count > 0)
                dgvFolders.Rows[0].Selected = true;
        }

        /// <summary>شمارش تصاویر؛ در حالت آرشیو فقط پوشه‌های چهار رقمی</summary>
        private static void CountImages(string dir, bool archiveOnly, out int count, out long bytes)
        {
            // Every failure (a missing directory, access denied) is swallowed and leaves zero or a
            // partial total, so one bad folder cannot break the grid.
            count = 0;
            bytes = 0;
            try
            {
                if (!Directory.Exists(dir)) return;

                // In archive mode only direct four-digit subfolders are scanned, for example
                // "1402" but not "old" or "12345". Images placed directly in the exam directory
                // are not counted here.
                IEnumerable<string> files = archiveOnly
                    ? Directory.GetDirectories(dir).Where(d => IsArchiveFolder(Path.GetFileName(d)))
                          .SelectMany(GetImageFiles)
                    : GetImageFiles(dir);

                foreach (var f in files)
                {
                    count++;
                    // A file whose length cannot be read is still counted, but it adds no bytes.
                    try { bytes += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
        }

        private static bool IsArchiveFolder(string name)
        {
            // Accepts names of exactly four characters that parse as an `int`.
            return !string.IsNullOrEmpty(name) && name.Length == 4 && int.TryParse(name, out _);
        }

        /// <summary>فقط فایل‌های تصویری داخل یک پوشه (بدون زیرپوشه)</summary>
        private static IEnumerable<string> GetImageFiles(string dir)
        {
            // Only the top level is listed, newest first by last write time. Callers apply their
            // `Take` limits after this sort.
            if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
            return Directory.GetFiles(dir)
                .Where(f => ImageExt.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderByDescending(f => File.GetLastWriteTime(f));
        }

        /// <summary>
        /// Binary units with one decimal and no GB step. For example, 512 gives "512 B", 1536 gives
        /// "1.5 KB" and 5,242,880 gives "5.0 MB", and larger sizes stay in MB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1048576) return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        private void DgvFolders_SelectionChanged(object sender, EventArgs e)
        {
            if (_loadingFolders) return;
            LoadSelectedFolderFiles();
        }

        /// <summary>
        /// `MultiSelect` is off on the grid, so there is at most one selected row.
        /// </summary>
        private FolderRow SelectedFolder()
        {
            if (dgvFolders.SelectedRows.Count == 0) return null;
            return dgvFolders.SelectedRows[0].Tag as FolderRow;
        }

        /// <summary>
        /// Loads the file list for the selected grid row. Archive listings go through the
        /// four-digit subfolders in directory order, each sorted newest first, and stop at 400
        /// images in total. Other folders show their newest 800. The count in the group title is
        /// the number listed after these caps, not the folder total.
        /// </summary>
        private void LoadSelectedFolderFiles()
        {
            lstFiles.Items.Clear();
            ClearPreview();

            var folder = SelectedFolder();
            if (folder == null)
            {
                _selectedFolderPath = null;
                grpFiles.Text = "فایل‌های پوشه";
                return;
            }

            _selectedFolderPath = folder.Path;

            IEnumerable<string> files;
            if (folder.Title.StartsWith("آرشیو"))
            {
                // در آرشیو تصاویر پوشه‌های چهار رقمی نمایش داده می‌شود (حداکثر 400 مورد)
                if (!Directory.Exists(folder.Path))
                    files = Enumerable.Empty<string>();
                else
                    files = Directory.GetDirectories(folder.Path)
                        .Where(d => IsArchiveFolder(Path.GetFileName(d)))
                        .SelectMany(GetImageFiles)
                        .Take(400);
            }
            else
            {
                files = GetImageFiles(folder.Path).Take(800);
            }

            foreach (var f in files)
                lstFiles.Items.Add(new FileItem { Path = f });

            grpFiles.Text = "فایل‌های پوشه (" + lstFiles.Items.Count + ")";

            // Selecting the first item raises `SelectedIndexChanged`, which loads its preview.
            if (lstFiles.Items.Count > 0)
                lstFiles.SelectedIndex = 0;
        }

        private void LstFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The list allows multi-select, and `SelectedItem` gives only the first selected
            // entry, so only that one is previewed.
            string path = (lstFiles.SelectedItem as FileItem)?.Path;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                ClearPreview();
                return;
            }

            try
            {
                // بدون قفل نگه داشتن فایل: تصویر کپی می‌شود
                var old = picPreview.Image;
                picPreview.Image = null;
                old?.Dispose();

                // `FileShare.ReadWrite` allows opening a file that another process still has open
                // for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var decoded = Image.FromStream(fs))
                {
                    picPreview.Image = new Bitmap(decoded);
                }

                var info = new FileInfo(path);
                lblFileInfo.Text = Path.GetFileName(path) + "  |  " + FormatSize(info.Length) + "  |  " + info.LastWriteTime.ToString("yyyy/MM/dd HH:mm");
            }
            catch (Exception ex)
            {
                lblFileInfo.Text = "خطا در نمایش تصویر: " + ex.Message;
            }
        }

        /// <summary>
        /// Disposes the displayed bitmap as well as hiding it. Every path that replaces the preview
        /// goes through this pattern to release memory.
        /// </summary>
        private void ClearPreview()
        {
            var old = picPreview.Image;
            picPreview.Image = null;
            old?.Dispose();
            lblFileInfo.Text = "تصویری انتخاب نشده";
        }

        /// <summary>
        /// Files removed from disk since the list was filled are dropped silently, so the result
        /// can be shorter than the selection or empty.
        /// </summary>
        private List<string> SelectedFilePaths()
        {
            var paths = new List<string>();
            foreach (var item in lstFiles.SelectedItems)
            {
                if (item is FileItem fi && File.Exists(fi.Path))
                    paths.Add(fi.Path);
            }
            return paths;
        }

        private void BtnOpenFolder_Click(object sender, EventArgs e)
        {
            var folder = SelectedFolder();
            // With no folder selected, the scan-queue directory is opened. A missing directory is
            // created first so Explorer gets a valid path.
            string path = folder?.Path ?? PathManager.GetScanQueueDir();
            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                Process.Start("explorer.exe", path);
            }
            catch (Exception ex)
            {
                AddLog("باز کردن پوشه ناموفق: " + ex.Message);
            }
        }

        private void BtnRequeueSelected_Click(object sender, EventArgs e)
        {
            // `confirmed` is false, so `RequeueFiles` shows its own confirmation.
            RequeueFiles(SelectedFilePaths(), confirmed: false);
        }

        private void BtnRequeueAll_Click(object sender, EventArgs e)
        {
            var folder = SelectedFolder();
            if (folder == null || !folder.AllowRequeue)
            {
                MessageBox.Show("این پوشه برای ارسال مجدد به صف قرائت مناسب نیست.", "توجه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Uses the paths currently in the list, so the count is limited by the listing caps
            // and skips files that no longer exist.
            var files = lstFiles.Items.Cast<object>().Select(x => x as FileItem)
                .Where(x => x != null && File.Exists(x.Path)).Select(x => x.Path).ToList();
            if (files.Count == 0)
            {
                MessageBox.Show("فایلی در این پوشه نیست.", "توجه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(files.Count + " فایل به پوشه SCAN کپی می‌شود تا در قرائت بعدی دوباره خوانده شود.\nادامه می‌دهید؟",
                "صف قرائت مجدد", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The user has already confirmed above, so passing true avoids a second prompt.
            RequeueFiles(files, confirmed: true);
        }

        /// <summary>
        /// Copies, never moves, the given images into the scan-queue directory so the next reading
        /// run picks them up again. Rows with `AllowRequeue` false, which are the scan queue itself
        /// and the archive, are refused. A null selected folder passes this check. Each copy gets a
        /// unique name, and a failed copy is counted without stopping the loop.
        /// </summary>
        private void RequeueFiles(List<string> files, bool confirmed)
        {
            if (files == null || files.Count == 0)
            {
                MessageBox.Show("ابتدا فایل را انتخاب کنید.", "توجه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var folder = SelectedFolder();
            if (folder != null && !folder.AllowRequeue)
            {
                MessageBox.Show("فایل‌های صف قرائت یا آرشیو موفق را دوباره به صف نفرستید.", "توجه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!confirmed && MessageBox.Show(files.Count + " فایل انتخاب‌شده به پوشه SCAN کپی شود؟",
                    "صف قرائت مجدد", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            string scanDir = PathManager.GetScanQueueDir();
            PathManager.EnsureDirectory(scanDir);

            int ok = 0, fail = 0;
            foreach (var f in files)
            {
                try
                {
                    string dest = UniqueDest(scanDir, Path.GetFileName(f));
                    // `overwrite: false` makes a name collision created after `UniqueDest` checked
                    // throw. That file is then counted as failed rather than replacing another.
                    File.Copy(f, dest, overwrite: false);
                    ok++;
                }
                catch { fail++; }
            }

            AddLog("ارسال به صف SCAN: موفق " + ok + "  ناموفق " + fail);
            MessageBox.Show(ok + " فایل به صف قرائت (پوشه SCAN) کپی شد.\nبرای خواندن، از پنل قرائت «شروع قرائت» را بزنید.", "صف قرائت", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // A full refresh updates the scan-queue count along with the other rows and
            // statistics.
            RefreshAll();
        }

        /// <summary>
        /// Appends `_1`, `_2` and so on until the name is free. For example, if "a.jpg" and
        /// "a_1.jpg" exist, the result is "a_2.jpg".
        /// </summary>
        private static string UniqueDest(string dir, string fileName)
        {
            string dest = Path.Combine(dir, fileName);
            if (!File.Exists(dest)) return dest;
            string name = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            int i = 1;
            do {
                dest = Path.Combine(dir, name + "_" + i + ext);
                i++;
            } while (File.Exists(dest));
            return dest;
        }

        private void BtnDeleteFiles_Click(object sender, EventArgs e)
        {
            var files = SelectedFilePaths();
            if (files.Count == 0)
            {
                MessageBox.Show("ابتدا فایل را انتخاب کنید.", "توجه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(files.Count + " فایل برای همیشه حذف شود؟\nاین کار قابل برگشت نیست.",
                "حذف فایل", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            int ok = 0;
            foreach (var f in files)
            {
                try { File.Delete(f); ok++; }
                catch (Exception ex) { AddLog("حذف ناموفق: " + Path.GetFileName(f) + " — " + ex.Message); }
            }
            AddLog(ok + " فایل حذف شد.");
            // Only the folder grid is reloaded; database statistics and batches are untouched by a
            // file delete.
            LoadFolders();
        }

        #endregion

        #region اسکنر، ارسال و دیتابیس

        /// <summary>
        /// Runs on the UI thread and blocks it while probing. `Refresh` paints the "checking" text
        /// before the blocking call starts.
        /// </summary>
        private void BtnCheckScanner_Click(object sender, EventArgs e)
        {
            lblScanner.ForeColor = Color.FromArgb(230, 126, 34);
            lblScanner.Text = "⏳ در حال بررسی اتصال اسکنر...";
            lblScanner.Refresh();
            try
            {
                string found;
                using (var scanService = new ConnectScanner.ScanService())
                {
                    // Names from `GetScannerNames` are narrowed by `PhysicalOnly`, and
                    // `ProbeSource` is passed as a callback while the `ScanService` is still
                    // undisposed inside the `using` block. A null or empty result is treated as
                    // "not connected".
                    found = ScannerCatalog.FindConnected(
                        ScannerCatalog.PhysicalOnly(scanService.GetScannerNames()),
                        null, scanService.ProbeSource);
                }

                if (string.IsNullOrEmpty(found))
                {
                    lblScanner.ForeColor = Color.FromArgb(192, 57, 43);
                    lblScanner.Text = "✖ اسکنر متصل نیست";
                    AddLog("اسکنر متصل نیست.");
                }
                else
                {
                    lblScanner.ForeColor = Color.FromArgb(39, 174, 96);
                    lblScanner.Text = "✔ اسکنر متصل است: " + found;
                    AddLog("اسکنر متصل است: " + found);
                }
            }
            catch (Exception ex)
            {
                lblScanner.ForeColor = Color.FromArgb(192, 57, 43);
                lblScanner.Text = "✖ خطا در بررسی اسکنر";
                AddLog("خطا در بررسی اسکنر: " + ex.Message);
            }
        }

        /// <summary>
        /// `async void` event handler. The button stays disabled until the send finishes, which
        /// prevents overlapping sends, and the `finally` block re-enables it even after an
        /// exception.
        /// </summary>
        private async void BtnSendServer_Click(object sender, EventArgs e)
        {
            if (_azmonId == 0)
            {
                MessageBox.Show("آزمون را انتخاب کنید.", "توجه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            btnSendServer.Enabled = false;
            AddLog("ارسال مانده‌ها به سرور شروع شد...");
            try
            {
                // The send is started inside `Task.Run` and waited there, so the UI thread only
                // awaits. The continuation comes back on the UI thread, so `LoadDbStats` can touch
                // labels. The lambda reads `_azmonId` when the task runs. `default` is passed for
                // the second argument.
                bool ok = await Task.Run(() =>
                    DataManager.SendDataToServerAsync(_azmonId, default).GetAwaiter().GetResult());
                // A false result covers both an incomplete send and having nothing to send; the
                // two are not told apart.
                AddLog(ok ? "ارسال به سرور انجام شد." : "ارسال به سرور کامل نشد یا داده‌ای نبود.");
                LoadDbStats();
            }
            catch (Exception ex)
            {
                AddLog("خطا در ارسال: " + ex.Message);
            }
            finally
            {
                btnSendServer.Enabled = true;
            }
        }

        private void BtnVacuum_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("دیتابیس محلی فشرده می‌شود (VACUUM).\nممکن است چند ثانیه طول بکشد. ادامه؟",
                "فشرده‌سازی", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Statistics are reloaded only on success, so the shown database size changes only
            // after a real compaction.
            if (DataManager.CompactDatabase())
            {
                AddLog("فشرده‌سازی دیتابیس انجام شد.");
                LoadDbStats();
            }
            else
            {
                AddLog("فشرده‌سازی ناموفق بود. اگر قرائت در حال اجراست بعداً دوباره تلاش کنید.");
            }
        }

        private void BtnClearOld_Click(object sender, EventArgs e)
        {
            if (_azmonList == null || _azmonList.Count == 0)
            {
                MessageBox.Show("لیست آزمون خالی است.", "توجه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Ids of every exam in the current list are passed as the set to keep.
            var currentIds = _azmonList.Select(a => a.AzmonId).ToList();
            if (MessageBox.Show(
                "رکوردهای آزمون‌هایی که در لیست فعلی نیستند از دیتابیس محلی حذف می‌شوند.\nآزمون‌های فعال حفظ می‌شوند. ادامه؟",
                "پاکسازی آزمون قدیم", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            if (DataManager.ClearOldData(currentIds))
            {
                AddLog("داده‌های آزمون‌های خارج از لیست فعلی پاک شد.");
                LoadDbStats();
            }
            else
            {
                AddLog("پاکسازی ناموفق بود.");
            }
        }

        private void BtnOpenLogs_Click(object sender, EventArgs e)
        {
            string logsDir = PathManager.GetLogsDir();
            try
            {
                if (!Directory.Exists(logsDir))
                    Directory.CreateDirectory(logsDir);
                Process.Start("explorer.exe", logsDir);
            }
            catch (Exception ex)
            {
                AddLog("باز کردن پوشه لاگ ناموفق: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the statistics line. Without an exam it shows only the database file size and
        /// free disk space. With one it adds `total`, `successful` and `sent` from the dashboard
        /// dictionary and the unread-list count. A failure of the unread query alone leaves 0,
        /// while any other failure puts the error text into the label.
        /// </summary>
        private void LoadDbStats()
        {
            try
            {
                string dbPath = DataManager.GetDatabasePath();
                string dbSize = File.Exists(dbPath) ? FormatSize(new FileInfo(dbPath).Length) : "—";
                string disk = DiskFree(Application.StartupPath);

                if (_azmonId <= 0)
                {
                    lblStats.Text = "دیتابیس: " + dbSize + "   |   فضای آزاد دیسک: " + disk;
                    return;
                }

                var stats = DataManager.GetLiveDashboardStats(_azmonId);
                int unread = 0;
                try { unread = DataManager.GetUnreadRecordsList(_azmonId).Count; } catch { }

                lblStats.Text =
                    "آمار کلی قرائت  |  دیتابیس " + dbSize +
                    "  |  کل " + Stat(stats, "total") +
                    "  |  موفق " + Stat(stats, "successful") +
                    "  |  ارسال‌شده " + Stat(stats, "sent") +
                    "  |  نخوانده/مشکل‌دار " + unread +
                    "  |  دیسک آزاد " + disk;
            }
            catch (Exception ex)
            {
                lblStats.Text = "خطا در آمار دیتابیس: " + ex.Message;
            }
        }

        /// <summary>
        /// A missing key or null dictionary shows "0" rather than failing the whole line.
        /// </summary>
        private static string Stat(Dictionary<string, int> stats, string key)
        {
            return stats != null && stats.TryGetValue(key, out int v) ? v.ToString("N0") : "0";
        }

        /// <summary>
        /// Measures the drive that holds the given path. The root is taken from the full path, for
        /// example "C:\" from "C:\App". Any failure returns a dash.
        /// </summary>
        private static string DiskFree(string path)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                return FormatSize(drive.AvailableFreeSpace);
            }
            catch { return "—"; }
        }

        #endregion

        /// <summary>
        /// Safe to call from worker threads. Off the UI thread it re-posts itself with
        /// `BeginInvoke` and returns at once. Entries are inserted at the top, newest first, and
        /// the oldest are trimmed from the bottom so at most 200 remain.
        /// </summary>
        private void AddLog(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AddLog(message)));
                return;
            }
            lstLog.Items.Insert(0, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message);
            while (lstLog.Items.Count > 200)
                lstLog.Items.RemoveAt(lstLog.Items.Count - 1);
            _logger.Info(message);
        }

        /// <summary>
        /// `components` is null unless something was added to the container, so it is checked
        /// before disposing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region طراحی فرم

        /// <summary>
        /// Builds the control tree and wires every event handler, including the combo's
        /// `SelectedIndexChanged` that `SetupData` temporarily detaches, and the `Load` handler. At
        /// the end `splitMain` is added before `grpLog` and `pnlTop`. Docking lays out the
        /// later-added controls first, so the top panel and the log box claim their edges and the
        /// split container fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            pnlTop = new Panel();
            lblTitle = new Label();
            lblAzmon = new Label();
            comboAzmon = new ComboBox();
            btnRefresh = new Button();
            lblHint = new Label();
            splitMain = new SplitContainer();
            grpFolders = new GroupBox();
            dgvFolders = new DataGridView();
            colFolderTitle = new DataGridViewTextBoxColumn();
            colFolderCount = new DataGridViewTextBoxColumn();
            colFolderSize = new DataGridViewTextBoxColumn();
            grpFiles = new GroupBox();
            lstFiles = new ListBox();
            pnlFileBtns = new Panel();
            btnOpenFolder = new Button();
            btnRequeueSelected = new Button();
            btnRequeueAll = new Button();
            btnDeleteFiles = new Button();
            grpPreview = new GroupBox();
            picPreview = new PictureBox();
            lblFileInfo = new Label();
            grpActions = new GroupBox();
            lblStats = new Label();
            lblScanner = new Label();
            btnCheckScanner = new Button();
            btnSendServer = new Button();
            btnVacuum = new Button();
            btnClearOld = new Button();
            btnOpenLogs = new Button();
            lblBatchManage = new Label();
            comboBatchManage = new ComboBox();
            btnDeleteBatch = new Button();
            btnDeleteExamData = new Button();
            grpLog = new GroupBox();
            lstLog = new ListBox();
            pnlTop.SuspendLayout();
            ((ISupportInitialize)splitMain).BeginInit();
            splitMain.Panel1.SuspendLayout();
            splitMain.Panel2.SuspendLayout();
            splitMain.SuspendLayout();
            grpFolders.SuspendLayout();
            ((ISupportInitialize)dgvFolders).BeginInit();
            grpFiles.SuspendLayout();
            pnlFileBtns.SuspendLayout();
            grpPreview.SuspendLayout();
            ((ISupportInitialize)picPreview).BeginInit();
            grpActions.SuspendLayout();
            grpLog.SuspendLayout();
            SuspendLayout();

            // pnlTop
            pnlTop.BackColor = Color.White;
            pnlTop.Controls.Add(lblTitle);
            pnlTop.Controls.Add(lblHint);
            pnlTop.Controls.Add(comboAzmon);
            pnlTop.Controls.Add(lblAzmon);
            pnlTop.Controls.Add(btnRefresh);
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Location = new Point(0, 0);
            pnlTop.Name = "pnlTop";
            pnlTop.Size = new Size(936, 50);
            pnlTop.TabIndex = 0;

            // lblTitle
            lblTitle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblTitle.AutoSize = true;
            lblTitle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(41, 128, 185);
            lblTitle.Location = new Point(747, 7);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(178, 22);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "🧰 ابزارهای مدیریت";

            // lblHint
            lblHint.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblHint.Font = new Font("Segoe UI", 7.5f);
            lblHint.ForeColor = Color.FromArgb(127, 140, 141);
            lblHint.Location = new Point(468, 29);
            lblHint.Name = "lblHint";
            lblHint.Size = new Size(457, 20);
            lblHint.TabIndex = 1;
            lblHint.Text = "پوشه‌های مشکل‌دار، صف قرائت مجدد، دیتابیس و ارسال به سرور";
            lblHint.TextAlign = ContentAlignment.MiddleRight;

            // comboAzmon
            comboAzmon.BackColor = Color.FromArgb(255, 255, 192);
            comboAzmon.DropDownStyle = ComboBoxStyle.DropDownList;
            comboAzmon.Font = new Font("Segoe UI", 9f);
            comboAzmon.Location = new Point(106, 14);
            comboAzmon.Name = "comboAzmon";
            comboAzmon.Size = new Size(225, 25);
            comboAzmon.TabIndex = 2;
            comboAzmon.SelectedIndexChanged += ComboAzmon_SelectedIndexChanged;

            // lblAzmon
            lblAzmon.AutoSize = true;
            lblAzmon.Font = new Font("Segoe UI", 9f);
            lblAzmon.Location = new Point(335, 17);
            lblAzmon.Name = "lblAzmon";
            lblAzmon.Size = new Size(42, 18);
            lblAzmon.TabIndex = 3;
            lblAzmon.Text = "آزمون:";

            // btnRefresh
            btnRefresh.BackColor = Color.FromArgb(41, 128, 185);
            btnRefresh.FlatStyle = FlatStyle.Flat;
            btnRefresh.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            btnRefresh.ForeColor = Color.White;
            btnRefresh.Location = new Point(7, 11);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(92, 25);
            btnRefresh.TabIndex = 4;
            btnRefresh.Text = "↻ بروزرسانی";
            btnRefresh.UseVisualStyleBackColor = false;
            btnRefresh.Click += BtnRefresh_Click;

            // splitMain
            splitMain.Dock = DockStyle.Fill;
            splitMain.Location = new Point(0, 58);
            splitMain.Name = "splitMain";
            splitMain.RightToLeft = RightToLeft.No;
            splitMain.Panel1.Controls.Add(grpFiles);
            splitMain.Panel1.Controls.Add(grpFolders);
            splitMain.Panel1.Padding = new Padding(0, 0, 5, 0);
            splitMain.Panel1.RightToLeft = RightToLeft.Yes;
            splitMain.Panel2.Controls.Add(grpPreview);
            splitMain.Panel2.Controls.Add(grpActions);
            splitMain.Panel2.Padding = new Padding(5, 0, 0, 0);
            splitMain.Panel2.RightToLeft = RightToLeft.Yes;
            splitMain.Size = new Size(936, 419);
            splitMain.SplitterDistance = 468;
            splitMain.SplitterWidth = 7;
            splitMain.TabIndex = 1;

            // grpFolders
            grpFolders.Controls.Add(dgvFolders);
            grpFolders.Dock = DockStyle.Top;
            grpFolders.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            grpFolders.Location = new Point(0, 0);
            grpFolders.Name = "grpFolders";
            grpFolders.Padding = new Padding(5, 4, 5, 5);
            grpFolders.Size = new Size(455, 169);
            grpFolders.TabIndex = 0;
            grpFolders.TabStop = false;
            grpFolders.Text = "پوشه‌های اسکن و قرائت";

            // dgvFolders
            dgvFolders.AllowUserToAddRows = false;
            dgvFolders.AllowUserToDeleteRows = false;
            dgvFolders.BackgroundColor = Color.White;
            dgvFolders.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvFolders.Columns.AddRange(new DataGridViewColumn[] { colFolderTitle, colFolderCount, colFolderSize });
            dgvFolders.Dock = DockStyle.Fill;
            dgvFolders.MultiSelect = false;
            dgvFolders.Name = "dgvFolders";
            dgvFolders.ReadOnly = true;
            dgvFolders.RightToLeft = RightToLeft.Yes;
            dgvFolders.RowHeadersVisible = false;
            dgvFolders.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvFolders.TabIndex = 0;
            dgvFolders.SelectionChanged += DgvFolders_SelectionChanged;

            // colFolderTitle
            colFolderTitle.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            colFolderTitle.HeaderText = "پوشه";
            colFolderTitle.Name = "colFolderTitle";
            colFolderTitle.ReadOnly = true;

            // colFolderCount
            colFolderCount.HeaderText = "تعداد";
            colFolderCount.Name = "colFolderCount";
            colFolderCount.ReadOnly = true;
            colFolderCount.Width = 63;

            // colFolderSize
            colFolderSize.HeaderText = "حجم";
            colFolderSize.Name = "colFolderSize";
            colFolderSize.ReadOnly = true;
            colFolderSize.Width = 81;

            // grpFiles
            grpFiles.Controls.Add(lstFiles);
            grpFiles.Controls.Add(pnlFileBtns);
            grpFiles.Dock = DockStyle.Fill;
            grpFiles.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            grpFiles.Location = new Point(0, 169);
            grpFiles.Name = "grpFiles";
            grpFiles.Padding = new Padding(5, 4, 5, 5);
            grpFiles.Size = new Size(455, 250);
            grpFiles.TabIndex = 1;
            grpFiles.TabStop = false;
            grpFiles.Text = "فایل‌های پوشه";

            // lstFiles
            lstFiles.Dock = DockStyle.Fill;
            lstFiles.Font = new Font("Segoe UI", 8.5f);
            lstFiles.FormattingEnabled = true;
            lstFiles.ItemHeight = 15;
            lstFiles.Location = new Point(5, 20);
            lstFiles.Name = "lstFiles";
            lstFiles.SelectionMode = SelectionMode.MultiExtended;
            lstFiles.Size = new Size(445, 185);
            lstFiles.TabIndex = 0;
            lstFiles.SelectedIndexChanged += LstFiles_SelectedIndexChanged;

            // pnlFileBtns
            pnlFileBtns.Controls.Add(btnOpenFolder);
            pnlFileBtns.Controls.Add(btnRequeueSelected);
            pnlFileBtns.Controls.Add(btnRequeueAll);
            pnlFileBtns.Controls.Add(btnDeleteFiles);
            pnlFileBtns.Dock = DockStyle.Bottom;
            pnlFileBtns.Location = new Point(5, 205);
            pnlFileBtns.Name = "pnlFileBtns";
            pnlFileBtns.Size = new Size(445, 40);
            pnlFileBtns.TabIndex = 1;

            // btnOpenFolder
            btnOpenFolder.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnOpenFolder.BackColor = Color.FromArgb(52, 73, 94);
            btnOpenFolder.FlatStyle = FlatStyle.Flat;
            btnOpenFolder.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            btnOpenFolder.ForeColor = Color.White;
            btnOpenFolder.Location = new Point(331, 5);
            btnOpenFolder.Name = "btnOpenFolder";
            btnOpenFolder.Size = new Size(106, 29);
            btnOpenFolder.TabIndex = 0;
            btnOpenFolder.Text = "باز کردن پوشه";
            btnOpenFolder.UseVisualStyleBackColor = false;
            btnOpenFolder.Click += BtnOpenFolder_Click;

            // btnRequeueSelected
            btnRequeueSelected.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRequeueSelected.BackColor = Color.FromArgb(39, 174, 96);
            btnRequeueSelected.FlatStyle = FlatStyle.Flat;
            btnRequeueSelected.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            btnRequeueSelected.ForeColor = Color.White;
            btnRequeueSelected.Location = new Point(209, 5);
            btnRequeueSelected.Name = "btnRequeueSelected";
            btnRequeueSelected.Size = new Size(117, 29);
            btnRequeueSelected.TabIndex = 1;
            btnRequeueSelected.Text = "صف قرائت (انتخاب)";
            btnRequeueSelected.UseVisualStyleBackColor = false;
            btnRequeueSelected.Click += BtnRequeueSelected_Click;

            // btnRequeueAll
            btnRequeueAll.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRequeueAll.BackColor = Color.FromArgb(22, 160, 133);
            btnRequeueAll.FlatStyle = FlatStyle.Flat;
            btnRequeueAll.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            btnRequeueAll.ForeColor = Color.White;
            btnRequeueAll.Location = new Point(99, 5);
            btnRequeueAll.Name = "btnRequeueAll";
            btnRequeueAll.Size = new Size(104, 29);
            btnRequeueAll.TabIndex = 2;
            btnRequeueAll.Text = "صف قرائت (همه)";
            btnRequeueAll.UseVisualStyleBackColor = false;
            btnRequeueAll.Click += BtnRequeueAll_Click;

            // btnDeleteFiles
            btnDeleteFiles.BackColor = Color.FromArgb(192, 57, 43);
            btnDeleteFiles.FlatStyle = FlatStyle.Flat;
            btnDeleteFiles.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            btnDeleteFiles.ForeColor = Color.White;
            btnDeleteFiles.Location = new Point(5, 5);
            btnDeleteFiles.Name = "btnDeleteFiles";
            btnDeleteFiles.Size = new Size(88, 29);
            btnDeleteFiles.TabIndex = 3;
            btnDeleteFiles.Text = "حذف انتخاب";
            btnDeleteFiles.UseVisualStyleBackColor = false;
            btnDeleteFiles.Click += BtnDeleteFiles_Click;

            // grpPreview
            grpPreview.Controls.Add(picPreview);
            grpPreview.Controls.Add(lblFileInfo);
            grpPreview.Dock = DockStyle.Fill;
            grpPreview.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            grpPreview.Location = new Point(5, 0);
            grpPreview.Name = "grpPreview";
            grpPreview.Padding = new Padding(5, 4, 5, 5);
            grpPreview.Size = new Size(455, 234);
            grpPreview.TabIndex = 0;
            grpPreview.TabStop = false;
            grpPreview.Text = "پیش‌نمایش تصویر";

            // picPreview
            picPreview.BackColor = Color.FromArgb(236, 240, 241);
            picPreview.Dock = DockStyle.Fill;
            picPreview.Location = new Point(5, 20);
            picPreview.Name = "picPreview";
            picPreview.Size = new Size(445, 187);
            picPreview.SizeMode = PictureBoxSizeMode.Zoom;
            picPreview.TabIndex = 0;
            picPreview.TabStop = false;

            // lblFileInfo
            lblFileInfo.Dock = DockStyle.Bottom;
            lblFileInfo.Font = new Font("Segoe UI", 8f);
            lblFileInfo.ForeColor = Color.FromArgb(52, 73, 94);
            lblFileInfo.Location = new Point(5, 207);
            lblFileInfo.Name = "lblFileInfo";
            lblFileInfo.Size = new Size(445, 22);
            lblFileInfo.TabIndex = 1;
            lblFileInfo.Text = "تصویری انتخاب نشده";
            lblFileInfo.TextAlign = ContentAlignment.MiddleRight;

            // grpActions
            grpActions.Controls.Add(lblStats);
            grpActions.Controls.Add(lblScanner);
            grpActions.Controls.Add(btnCheckScanner);
            grpActions.Controls.Add(btnSendServer);
            grpActions.Controls.Add(btnVacuum);
            grpActions.Controls.Add(btnClearOld);
            grpActions.Controls.Add(btnOpenLogs);
            grpActions.Controls.Add(lblBatchManage);
            grpActions.Controls.Add(comboBatchManage);
            grpActions.Controls.Add(btnDeleteBatch);
            grpActions.Controls.Add(btnDeleteExamData);
            grpActions.Dock = DockStyle.Bottom;
            grpActions.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            grpActions.Location = new Point(5, 184);
            grpActions.Name = "grpActions";
            grpActions.Padding = new Padding(7, 5, 7, 7);
            grpActions.Size = new Size(455, 235);
            grpActions.TabIndex = 1;
            grpActions.TabStop = false;
            grpActions.Text = "عملیات مدیریتی";

            // lblStats
            lblStats.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblStats.Font = new Font("Segoe UI", 8f);
            lblStats.Location = new Point(11, 25);
            lblStats.Name = "lblStats";
            lblStats.Size = new Size(434, 36);
            lblStats.TabIndex = 0;
            lblStats.Text = "آمار دیتابیس: —";
            lblStats.TextAlign = ContentAlignment.TopRight;

            // lblScanner
            lblScanner.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblScanner.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            lblScanner.Location = new Point(144, 65);
            lblScanner.Name = "lblScanner";
            lblScanner.Size = new Size(301, 25);
            lblScanner.TabIndex = 1;
            lblScanner.Text = "اسکنر: هنوز بررسی نشده";
            lblScanner.TextAlign = ContentAlignment.MiddleRight;

            // btnCheckScanner
            btnCheckScanner.BackColor = Color.FromArgb(230, 126, 34);
            btnCheckScanner.FlatStyle = FlatStyle.Flat;
            btnCheckScanner.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnCheckScanner.ForeColor = Color.White;
            btnCheckScanner.Location = new Point(11, 63);
            btnCheckScanner.Name = "btnCheckScanner";
            btnCheckScanner.Size = new Size(126, 29);
            btnCheckScanner.TabIndex = 2;
            btnCheckScanner.Text = "بررسی اسکنر";
            btnCheckScanner.UseVisualStyleBackColor = false;
            btnCheckScanner.Click += BtnCheckScanner_Click;

            // btnSendServer
            btnSendServer.BackColor = Color.FromArgb(142, 68, 173);
            btnSendServer.FlatStyle = FlatStyle.Flat;
            btnSendServer.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnSendServer.ForeColor = Color.White;
            btnSendServer.Location = new Point(301, 101);
            btnSendServer.Name = "btnSendServer";
            btnSendServer.Size = new Size(144, 31);
            btnSendServer.TabIndex = 3;
            btnSendServer.Text = "ارسال مانده به سرور";
            btnSendServer.UseVisualStyleBackColor = false;
            btnSendServer.Click += BtnSendServer_Click;

            // btnVacuum
            btnVacuum.BackColor = Color.FromArgb(52, 73, 94);
            btnVacuum.FlatStyle = FlatStyle.Flat;
            btnVacuum.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnVacuum.ForeColor = Color.White;
            btnVacuum.Location = new Point(155, 101);
            btnVacuum.Name = "btnVacuum";
            btnVacuum.Size = new Size(140, 31);
            btnVacuum.TabIndex = 4;
            btnVacuum.Text = "فشرده‌سازی دیتابیس";
            btnVacuum.UseVisualStyleBackColor = false;
            btnVacuum.Click += BtnVacuum_Click;

            // btnClearOld
            btnClearOld.BackColor = Color.FromArgb(192, 57, 43);
            btnClearOld.FlatStyle = FlatStyle.Flat;
            btnClearOld.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnClearOld.ForeColor = Color.White;
            btnClearOld.Location = new Point(11, 101);
            btnClearOld.Name = "btnClearOld";
            btnClearOld.Size = new Size(139, 31);
            btnClearOld.TabIndex = 5;
            btnClearOld.Text = "پاکسازی آزمون قدیم";
            btnClearOld.UseVisualStyleBackColor = false;
            btnClearOld.Click += BtnClearOld_Click;

            // btnOpenLogs
            btnOpenLogs.BackColor = Color.FromArgb(127, 140, 141);
            btnOpenLogs.FlatStyle = FlatStyle.Flat;
            btnOpenLogs.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnOpenLogs.ForeColor = Color.White;
            btnOpenLogs.Location = new Point(11, 139);
            btnOpenLogs.Name = "btnOpenLogs";
            btnOpenLogs.Size = new Size(139, 31);
            btnOpenLogs.TabIndex = 6;
            btnOpenLogs.Text = "پوشه لاگ‌ها";
            btnOpenLogs.UseVisualStyleBackColor = false;
            btnOpenLogs.Click += BtnOpenLogs_Click;

            // lblBatchManage
            lblBatchManage.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblBatchManage.AutoSize = true;
            lblBatchManage.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            lblBatchManage.Location = new Point(390, 145);
            lblBatchManage.Name = "lblBatchManage";
            lblBatchManage.Size = new Size(50, 13);
            lblBatchManage.TabIndex = 7;
            lblBatchManage.Text = "انتخاب بچ";

            // comboBatchManage
            comboBatchManage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            comboBatchManage.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBatchManage.Font = new Font("Segoe UI", 8f);
            comboBatchManage.FormattingEnabled = true;
            comboBatchManage.Location = new Point(155, 141);
            comboBatchManage.Name = "comboBatchManage";
            comboBatchManage.Size = new Size(229, 21);
            comboBatchManage.TabIndex = 8;

            // btnDeleteBatch
            btnDeleteBatch.BackColor = Color.FromArgb(192, 57, 43);
            btnDeleteBatch.FlatStyle = FlatStyle.Flat;
            btnDeleteBatch.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnDeleteBatch.ForeColor = Color.White;
            btnDeleteBatch.Location = new Point(155, 175);
            btnDeleteBatch.Name = "btnDeleteBatch";
            btnDeleteBatch.Size = new Size(140, 31);
            btnDeleteBatch.TabIndex = 9;
            btnDeleteBatch.Text = "حذف بچ انتخاب‌شده";
            btnDeleteBatch.UseVisualStyleBackColor = false;
            btnDeleteBatch.Click += BtnDeleteBatch_Click;

            // btnDeleteExamData
            btnDeleteExamData.BackColor = Color.FromArgb(155, 89, 182);
            btnDeleteExamData.FlatStyle = FlatStyle.Flat;
            btnDeleteExamData.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnDeleteExamData.ForeColor = Color.White;
            btnDeleteExamData.Location = new Point(301, 175);
            btnDeleteExamData.Name = "btnDeleteExamData";
            btnDeleteExamData.Size = new Size(144, 31);
            btnDeleteExamData.TabIndex = 10;
            btnDeleteExamData.Text = "حذف کل قرائت آزمون";
            btnDeleteExamData.UseVisualStyleBackColor = false;
            btnDeleteExamData.Click += BtnDeleteExamData_Click;

            // grpLog
            grpLog.Controls.Add(lstLog);
            grpLog.Dock = DockStyle.Bottom;
            grpLog.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            grpLog.Location = new Point(0, 477);
            grpLog.Name = "grpLog";
            grpLog.Padding = new Padding(5, 4, 5, 5);
            grpLog.Size = new Size(936, 99);
            grpLog.TabIndex = 2;
            grpLog.TabStop = false;
            grpLog.Text = "گزارش عملیات";

            // lstLog
            lstLog.Dock = DockStyle.Fill;
            lstLog.Font = new Font("Segoe UI", 8f);
            lstLog.FormattingEnabled = true;
            lstLog.ItemHeight = 14;
            lstLog.Location = new Point(5, 20);
            lstLog.Name = "lstLog";
            lstLog.Size = new Size(925, 74);
            lstLog.TabIndex = 0;

            // ToolsControl
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(245, 247, 250);
            Controls.Add(splitMain);
            Controls.Add(grpLog);
            Controls.Add(pnlTop);
            Name = "ToolsControl";
            RightToLeft = RightToLeft.Yes;
            Size = new Size(936, 576);
            Load += ToolsControl_Load;

            pnlTop.ResumeLayout(false);
            pnlTop.PerformLayout();
            splitMain.Panel1.ResumeLayout(false);
            splitMain.Panel2.ResumeLayout(false);
            ((ISupportInitialize)splitMain).EndInit();
            splitMain.ResumeLayout(false);
            grpFolders.ResumeLayout(false);
            ((ISupportInitialize)dgvFolders).EndInit();
            grpFiles.ResumeLayout(false);
            pnlFileBtns.ResumeLayout(false);
            grpPreview.ResumeLayout(false);
            ((ISupportInitialize)picPreview).EndInit();
            grpActions.ResumeLayout(false);
            grpLog.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// One grid row's data. `Title` is also checked by prefix to recognise the archive row, and
        /// `AllowRequeue` decides whether its files may be copied back to the scan queue.
        /// </summary>
        private class FolderRow
        {
            public string Title { get; set; }
            public string Path { get; set; }
            public bool AllowRequeue { get; set; }
        }

        /// <summary>
        /// List entry that keeps the full path while `ToString` lets the list box display only the
        /// file name.
        /// </summary>
        private class FileItem
        {
            public string Path { get; set; }
            public override string ToString() => Path != null ? System.IO.Path.GetFileName(Path) : "";
        }
    }
}
