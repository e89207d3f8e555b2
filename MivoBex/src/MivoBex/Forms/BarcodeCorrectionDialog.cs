/*
 * Lets an operator type a candidate number for each answer-sheet record returned by
 * DataManager.GetZeroBarcodeRecordsAsync, while viewing the scanned sheet zoomed onto its top
 * band. SetupData stores the exam, user and logger context, then starts LoadRecords, which fills
 * the grid and opens the first record; EditRecord then drives the text box and ShowImage, which
 * hands off to the zoom helpers. SaveAndContinue stores the number locally, uploads the photo,
 * updates the grid cells and moves to the next record. After the last save, OnAllRecordsCorrected
 * uploads pending corrections in bulk, and SubmitAllToServerAsync does the same on demand,
 * matching each server result back to a record. The zoom, fit, top-band and drag code all share
 * _currentZoom, _keepTopBand and the viewport's scroll position, and every control is built in
 * code by InitializeComponent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MivoBex.Classes;

namespace MivoBex.Forms
{
    /// <summary>
    /// Makes the IDE open this class in code view instead of the designer, because every control is
    /// created by hand in InitializeComponent.
    /// </summary>
    [DesignerCategory("Code")]
    public class BarcodeCorrectionDialog : UserControl
    {
        /// <summary>
        /// SetupData assigns this only while it is still null, so the same logger is kept across
        /// repeated SetupData calls.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// Passed to every DataManager query and to the photo upload, so it decides which records
        /// are loaded and sent.
        /// </summary>
        private int _azmonId;
        private int _hozeId;
        /// <summary>
        /// After SetupData this is never null: a null argument is replaced by a User built from
        /// zeros and empty strings. Its UserId goes with each photo upload.
        /// </summary>
        private User _user;

        /// <summary>
        /// Grid rows match this list one-to-one by index, because PopulateDataGridView adds one row
        /// per record in list order. EditRecord, SaveAndContinue and SkipRecord all rely on a row
        /// index also being a list index.
        /// </summary>
        private List<ZeroBarcodeRecord> _records;
        /// <summary>
        /// DataGridView_SelectionChanged compares the selected row with this value, so reselecting
        /// the current row does not reload its image.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// Assigned at the end of EditRecord. SaveAndContinue reads its Id and writes the corrected
        /// barcode and sent flag back into it.
        /// </summary>
        private ZeroBarcodeRecord _currentRecord;
        private string _currentImagePath;

        /// <summary>
        /// Scale from image pixels to picture-box pixels. ZoomImage keeps it within 0.15 to 16, and
        /// ShowCandidateNumberRegion within 0.2 to 16.
        /// </summary>
        private float _currentZoom = 1.0f;
        /// <summary>
        /// True while the top-band view is the active mode. Viewport resizes reapply that view only
        /// while this is set. Manual zoom and fit-to-page clear it.
        /// </summary>
        private bool _keepTopBand = true;
        /// <summary>
        /// ShowCandidateNumberRegion sets this while it resizes the picture box, so a SizeChanged
        /// raised during that work cannot start a second pass.
        /// </summary>
        private bool _applyingTopBand = false; // re-entrancy guard
        /// <summary>
        /// Set by a left-button MouseDown and cleared by MouseUp. MouseMove scrolls only while it
        /// is true.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Checked first in SaveAndContinue, so a second Enter or click while the awaits are still
        /// running is ignored. The finally block resets it.
        /// </summary>
        private bool _saving = false; // re-entrancy guard: one save at a time
        /// <summary>
        /// Held in screen coordinates and moved forward on every MouseMove, so each move scrolls by
        /// the step since the last event, not since the press.
        /// </summary>
        private Point _dragStartPoint;

        /// <summary>
        /// Fraction of the image height shown as the top band. For example, a 3500-pixel-tall scan
        /// gives a 560-pixel band.
        /// </summary>
        private const float NumberBandHeightPercent = 0.16f;
        /// <summary>
        /// Share of the horizontal scroll range used when the viewport lays out left to right. For
        /// example, a 3000-pixel-wide picture in a 1000-pixel viewport can scroll 2000 pixels, and
        /// 0.7 of that gives an offset of 1400.
        /// </summary>
        private const float ScrollFromLeftPercent = 0.7f;
        /// <summary>
        /// Share used when the viewport lays out right to left. With the same 2000-pixel scroll
        /// range, the offset is 600.
        /// </summary>
        private const float ScrollFromRightPercent = 0.3f;

        #region Controls
        private TableLayoutPanel _mainTableLayout;
        private Label _infoLabel;
        private SplitContainer _splitContainer;
        private DataGridView _dataGridView;
        private Label _countLabel;
        private Panel _imagePanel;
        /// <summary>
        /// Scrolling container for the picture box. ApplyZoomSize keeps its AutoScrollMinSize equal
        /// to the zoomed image size, which is what makes the scrollbars appear.
        /// </summary>
        private Panel _imageViewport;
        private PictureBox _pictureBox;
        private Label _imageInfoLabel;
        private GroupBox _inputGroupBox;
        private TextBox _barcodeTextBox;
        private Button _saveButton;
        private Button _skipButton;
        private Button _zoomInButton;
        private Button _zoomOutButton;
        private Button _zoomFitButton;
        private Button _zoomTopButton;
        private Button _submitAllButton;
        private Button _closeButton;
        private TableLayoutPanel _buttonPanel;
        private Panel _bottomPanel;
        #endregion

        /// <summary>
        /// Raised only by ClosePanel when the back button is clicked. The host decides what closing
        /// means, because the control never removes itself.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Builds the controls and an empty record list but loads nothing. Records appear only once
        /// SetupData runs.
        /// </summary>
        public BarcodeCorrectionDialog()
        {
            InitializeComponent();
            _records = new List<ZeroBarcodeRecord>();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the controls exist before SetupData
        /// fills them.
        /// </summary>
        public BarcodeCorrectionDialog(int azmonId, int hozeId, User user) : this()
        {
            SetupData(azmonId, hozeId, user);
        }

        /// <summary>
        /// Can be called again to switch exams. It resets the index and starts LoadRecords. Because
        /// LoadRecords is async void, this returns before any records have arrived.
        /// </summary>
        public void SetupData(int azmonId, int hozeId, User user)
        {
            _azmonId = azmonId;
            _hozeId = hozeId;
            _user = user ?? new User(0, "", "", 0, "", "");

            if (_logger == null)
            {
                _logger = LoggerHelper.GetLogger("BarcodeCorrectionDialog");
            }

            _currentIndex = 0;
            LoadRecords();
        }

        /// <summary>
        /// Only notifies listeners. Nothing in the control is cleared or disposed here.
        /// </summary>
        private void ClosePanel()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        #region Keyboard shortcuts

        /// <summary>
        /// Runs before the focused child handles the key, so these shortcuts work even while the
        /// text box has focus. Escape skips the record, Ctrl with plus or minus zooms using either
        /// the main keyboard or the keypad key, and Ctrl+0 returns to the top band. Returning true
        /// marks the key as handled.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                // The handler ignores its arguments, so null is passed for both.
                SkipButton_Click(null, null);
                return true;
            }

            if (keyData == (Keys.Control | Keys.Oemplus) || keyData == (Keys.Control | Keys.Add))
            {
                ZoomImage(1.2f);
                return true;
            }

            if (keyData == (Keys.Control | Keys.OemMinus) || keyData == (Keys.Control | Keys.Subtract))
            {
                ZoomImage(0.8f);
                return true;
            }

            if (keyData == (Keys.Control | Keys.D0))
            {
                ShowCandidateNumberRegion();
                return true;
            }

            // Other keys go to the base class, so ordinary typing, and Enter through the text
            // box's KeyPress, still reach the focused control.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion

        #region Data loading

        /// <summary>
        /// Declared async void, so every exception is caught inside; otherwise it would escape to
        /// the UI message loop. With no records to correct, it offers to upload pending
        /// corrections, or reports that there is nothing to do. Otherwise it fills the grid and
        /// opens the first record.
        /// </summary>
        private async void LoadRecords()
        {
            try
            {
                _records = await DataManager.GetZeroBarcodeRecordsAsync(_azmonId);

                if (_records.Count == 0)
                {
                    // Runs only when no records need correcting, to check whether earlier
                    // corrections are still waiting to be uploaded.
                    var pendingRecords = await DataManager.GetPendingCorrectionsForUploadAsync(_azmonId);
                    if (pendingRecords.Count > 0)
                    {
                        var result = MessageBox.Show(
                            $"هیچ رکورد جدیدی برای اصلاح وجود ندارد.\n\n{pendingRecords.Count} رکورد اصلاح شده برای ارسال به سرور آماده است.\n\nآیا می‌خواهید داده‌ها را به سرور ارسال کنید؟",
                            "ارسال به سرور",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);

                        if (result == DialogResult.Yes)
                        {
                            await SubmitAllToServerAsync();
                            // The grid is not refilled on this path, whatever the outcome of the
                            // upload.
                            return;
                        }
                    }
                    else
                    {
                        _infoLabel.Text = "هیچ پاسخنامه با بارکد سفید (شماره جدید) یافت نشد.";
                        _countLabel.Text = "۰ رکورد";
                        MessageBox.Show("هیچ پاسخنامه‌ای با بارکد سفید برای داوطلب‌دهی یافت نشد.", "اطلاعات", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    // Reached when the list is empty and the user declined the upload or none was
                    // pending. The grid keeps whatever rows it already had.
                    return;
                }

                PopulateDataGridView();
                _countLabel.Text = $"تعداد کل رکوردها: {_records.Count} | رکورد جاری: 1 از {_records.Count}";

                if (_records.Count > 0)
                {
                    // Opening the record sets _currentIndex to 0 before the row is selected, so
                    // the SelectionChanged raised by the next line does not reload it.
                    EditRecord(0);
                    _dataGridView.Rows[0].Selected = true;
                    // BeginInvoke queues the top-band zoom until after pending layout messages, so
                    // it measures the settled viewport. It needs a window handle, which is why it
                    // is skipped before the handle exists; the Load handler covers that case.
                    if (IsHandleCreated)
                        BeginInvoke(new Action(ShowCandidateNumberRegion));
                }
            }
            catch (Exception ex)
            {
                _logger?.Error("Error loading records", ex);
                MessageBox.Show("خطا در بارگذاری داده‌ها: " + ex.Message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clears the grid and adds one row per record, in list order, which gives the
        /// row-index-equals-list-index match the rest of the class depends on.
        /// </summary>
        private void PopulateDataGridView()
        {
            _dataGridView.Rows.Clear();

            foreach (var record in _records)
            {
                int idx = _dataGridView.Rows.Add();
                var row = _dataGridView.Rows[idx];
                row.Cells["pic_id"].Value = record.PicId;
                row.Cells["original_barcode"].Value = record.OriginalBarcode;
                // Values longer than 19 characters keep only their first 19. A null value makes
                // the comparison false, so it passes through unchanged.
                row.Cells["created_at"].Value = record.CreatedAt?.Length > 19 ? record.CreatedAt.Substring(0, 19) : record.CreatedAt;
                row.Cells["corrected"].Value = !string.IsNullOrEmpty(record.CorrectedBarcode) ? "بله" : "خیر";

                if (!string.IsNullOrEmpty(record.CorrectedBarcode))
                    row.Cells["corrected"].Style.ForeColor = Color.Green;
                else
                    row.Cells["corrected"].Style.ForeColor = Color.Red;

                // Only the value 1 counts as sent; any other value shows as waiting.
                bool sentToServer = record.IsSentToServer == 1;
                row.Cells["sent_to_server"].Value = sentToServer ? "✓ ارسال شد" : "⏳ در انتظار";
                row.Cells["sent_to_server"].Style.ForeColor = sentToServer ? Color.Green : Color.Orange;

                // The record is kept on the row's Tag, although the other methods find records by
                // index.
                row.Tag = record;
            }
        }

        /// <summary>
        /// This event also fires when EditRecord selects a row itself. By then _currentIndex
        /// already equals that row, so the check stops it from calling EditRecord again.
        /// </summary>
        private void DataGridView_SelectionChanged(object sender, EventArgs e)
        {
            if (_dataGridView.SelectedRows.Count > 0)
            {
                int index = _dataGridView.SelectedRows[0].Index;
                if (index != _currentIndex)
                    EditRecord(index);
            }
        }

        /// <summary>
        /// A RowIndex of -1 is the header row. Only clicks on the edit button column open a record.
        /// </summary>
        private void DataGridView_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == _dataGridView.Columns["edit_btn"].Index)
                EditRecord(e.RowIndex);
        }

        /// <summary>
        /// Loads one record into the editor. An index at or past the end of the list is ignored.
        /// The text box shows the stored correction or the placeholder prompt, the image loads, and
        /// the grid row is selected last.
        /// </summary>
        private void EditRecord(int index)
        {
            if (index >= _records.Count) return;

            _currentIndex = index;
            var record = _records[index];

            _countLabel.Text = $"تعداد کل رکوردها: {_records.Count} | رکورد جاری: {index + 1} از {_records.Count}";

            if (!string.IsNullOrEmpty(record.CorrectedBarcode))
            {
                _barcodeTextBox.Text = record.CorrectedBarcode;
            }
            else
            {
                // This exact prompt string is also compared in SaveAndContinue and in the text
                // box's Enter handler, so all of them must stay identical.
                _barcodeTextBox.Text = "شماره داوطلب را وارد کنید";
            }

            ShowImage(record.FilePath);

            // If focus moves into the box, its Enter handler clears the prompt. If the box already
            // had focus, Enter does not fire, so SelectAll lets the first keystroke replace the
            // prompt.
            _barcodeTextBox.Focus();
            _barcodeTextBox.SelectAll();
            _currentRecord = record;

            if (_dataGridView.Rows.Count > index)
                _dataGridView.Rows[index].Selected = true;
        }
        #endregion

        #region Image

        /// <summary>
        /// Shows the image at filePath. A missing file or a load failure clears the picture and
        /// shows the reason in the info label. A successful load sets the top-band zoom.
        /// </summary>
        private void ShowImage(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    _pictureBox.Image?.Dispose();
                    _pictureBox.Image = null;
                    _imageInfoLabel.Text = "فایل تصویر یافت نشد!";
                    return;
                }

                // Image.FromFile keeps the file locked for as long as the image lives. Copying
                // into a new Bitmap and disposing the original releases the file right away.
                using (var originalImage = Image.FromFile(filePath))
                {
                    var bmp = new Bitmap(originalImage);
                    // The new image is assigned before the old one is disposed, so the picture box
                    // never holds a disposed image.
                    var oldImage = _pictureBox.Image;
                    _pictureBox.Image = bmp;
                    oldImage?.Dispose();
                    _currentImagePath = filePath;
                    _imageInfoLabel.Text = $"ابعاد تصویر: {bmp.Width} × {bmp.Height}  |  {Path.GetFileName(filePath)}";
                }

                // Zooms now using the current viewport size, then again after queued layout, in
                // case the size changes once pending messages are processed.
                ShowCandidateNumberRegion();
                if (IsHandleCreated)
                    BeginInvoke(new Action(ShowCandidateNumberRegion));
            }
            catch (Exception ex)
            {
                _logger.Error($"Error showing image: {filePath}", ex);
                _pictureBox.Image?.Dispose();
                _pictureBox.Image = null;
                _imageInfoLabel.Text = "خطا در نمایش تصویر: " + ex.Message;
            }
        }

        /// <summary>
        /// Reapplies the top-band view after a resize, but only in that mode and never while a
        /// top-band pass is already running.
        /// </summary>
        private void ImageViewport_SizeChanged(object sender, EventArgs e)
        {
            if (_applyingTopBand) return;
            if (_keepTopBand && _pictureBox.Image != null)
                ShowCandidateNumberRegion();
        }

        /// <summary>
        /// Multiplies the zoom and clamps it to 0.15 to 16. For example, pressing Ctrl+plus five
        /// times from 1.0 gives about 2.49. It leaves top-band mode, so later resizes keep this
        /// manual zoom.
        /// </summary>
        private void ZoomImage(float factor)
        {
            if (_pictureBox.Image == null) return;

            _keepTopBand = false;

            // AutoScrollPosition reads back as negative offsets. It is negated when set again
            // below, so the same pixel offset is kept after resizing; the view is not recentered
            // on any point.
            Point scrollPosition = _imageViewport != null
                ? _imageViewport.AutoScrollPosition
                : Point.Empty;

            _currentZoom *= factor;
            _currentZoom = Math.Max(0.15f, Math.Min(16f, _currentZoom));

            ApplyZoomSize();

            if (_imageViewport != null)
                _imageViewport.AutoScrollPosition = new Point(-scrollPosition.X, -scrollPosition.Y);
        }

        /// <summary>
        /// Fits the whole page, leaving an 8-pixel margin with at least 80 pixels each way. For
        /// example, a 500x400 viewport and a 2480x3508 image give 492/2480≈0.198 and
        /// 392/3508≈0.112, and the smaller value wins. No floor other than the zero fallback
        /// applies here, so the result can be below ZoomImage's 0.15.
        /// </summary>
        private void FitImageToView()
        {
            if (_pictureBox.Image == null) return;

            _keepTopBand = false;
            var viewport = ViewportSize;
            int viewW = Math.Max(80, viewport.Width - 8);
            int viewH = Math.Max(80, viewport.Height - 8);

            float zoomX = viewW / (float)_pictureBox.Image.Width;
            float zoomY = viewH / (float)_pictureBox.Image.Height;
            _currentZoom = Math.Min(zoomX, zoomY);

            if (_currentZoom <= 0f)
                _currentZoom = 0.2f;

            ApplyZoomSize();
            ScrollImageTo(new Point(0, 0));
        }

        /// <summary>
        /// Zooms so that the candidate-number band at the top of the sheet fills the viewport height.
        /// </summary>
        private void ShowCandidateNumberRegion()
        {
            // Does nothing without an image or while the viewport is smaller than 80 pixels in
            // either direction, because a zoom based on such a size would be meaningless.
            if (_pictureBox == null || _pictureBox.Image == null) return;

            var viewport = ViewportSize;
            if (viewport.Width < 80 || viewport.Height < 80)
                return;

            // The mode is recorded before the re-entrancy check, so a nested call still leaves
            // top-band mode switched on.
            _keepTopBand = true;
            if (_applyingTopBand) return;
            _applyingTopBand = true;

            try
            {
                // Zoom: height of top band fills the image panel height
                float regionHeight = Math.Max(1f, _pictureBox.Image.Height * NumberBandHeightPercent);
                // For example, a 3500-pixel-tall image has a 560-pixel band, and a 400-pixel-high
                // viewport gives a zoom of about 0.714.
                _currentZoom = viewport.Height / regionHeight;

                _currentZoom = Math.Max(0.2f, Math.Min(16f, _currentZoom));
                ApplyZoomSize();
                // Aligns immediately, then again once the viewport has processed the scroll-range
                // change from ApplyZoomSize, which can adjust the scroll position.
                AlignTopHorizontal();

                if (_imageViewport != null && _imageViewport.IsHandleCreated)
                    _imageViewport.BeginInvoke(new Action(AlignTopHorizontal));
            }
            finally
            {
                _applyingTopBand = false;
            }
        }

        /// <summary>
        /// Scrolls to the top of the image and to a fixed share of the horizontal range chosen by
        /// layout direction. The picture box location and the scroll position are both set so that
        /// they agree.
        /// </summary>
        private void AlignTopHorizontal()
        {
            if (_pictureBox.Image == null || _imageViewport == null) return;

            int viewportW = Math.Max(1, ViewportSize.Width);
            int maxScrollX = Math.Max(0, _pictureBox.Width - viewportW);

            float t = StartsFromRight() ? ScrollFromRightPercent : ScrollFromLeftPercent;
            int offsetX = (int)(maxScrollX * t);

            _pictureBox.Location = new Point(-offsetX, 0);
            _imageViewport.AutoScrollPosition = new Point(offsetX, 0);
        }

        /// <summary>
        /// Walks up from the viewport until it finds an explicit Yes or No, skipping Inherit. The
        /// viewport is created with RightToLeft.No, so as built here this returns false and the
        /// left-to-right share is used.
        /// </summary>
        private bool StartsFromRight()
        {
            for (Control c = _imageViewport; c != null; c = c.Parent)
            {
                if (c.RightToLeft == RightToLeft.Yes) return true;
                if (c.RightToLeft == RightToLeft.No) return false;
            }

            return RightToLeft == RightToLeft.Yes;
        }

        /// <summary>
        /// Until the viewport is wider than 20 pixels, meaning not yet laid out, the size is
        /// estimated from _imagePanel minus 56 pixels of height, at least 80 each way. Without
        /// either panel it falls back to 400x300.
        /// </summary>
        private Size ViewportSize => _imageViewport != null
            && _imageViewport.ClientSize.Width > 20
            ? _imageViewport.ClientSize
            : (_imagePanel != null
                ? new Size(
                    Math.Max(80, _imagePanel.ClientSize.Width),
                    Math.Max(80, _imagePanel.ClientSize.Height - 56))
                : new Size(400, 300));

        /// <summary>
        /// StretchImage scales the bitmap to the box, so sizing the box is the zoom itself. For
        /// example, a 2480-pixel-wide image at 0.5 becomes 1240 pixels. Each side is at least 1.
        /// </summary>
        private void ApplyZoomSize()
        {
            if (_pictureBox.Image == null) return;

            int newWidth = Math.Max(1, (int)(_pictureBox.Image.Width * _currentZoom));
            int newHeight = Math.Max(1, (int)(_pictureBox.Image.Height * _currentZoom));
            _pictureBox.Size = new Size(newWidth, newHeight);

            if (_imageViewport != null)
                _imageViewport.AutoScrollMinSize = new Size(newWidth, newHeight);
        }

        /// <summary>
        /// Used by fit-to-page to return to the top-left corner.
        /// </summary>
        private void ScrollImageTo(Point origin)
        {
            if (_imageViewport == null) return;
            _imageViewport.AutoScrollPosition = origin;
        }
        #endregion

        #region Mouse / drag

        /// <summary>
        /// Each wheel notch zooms by 10 percent and leaves top-band mode. In and out do not cancel
        /// exactly: 1.1×0.9 = 0.99.
        /// </summary>
        private void PictureBox_MouseWheel(object sender, MouseEventArgs e)
        {
            if (e.Delta > 0)
                ZoomImage(1.1f);
            else
                ZoomImage(0.9f);
        }

        /// <summary>
        /// Screen coordinates are used because the picture box moves under the cursor while
        /// scrolling, which would distort control-relative deltas.
        /// </summary>
        private void PictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _isDragging = true;
                _dragStartPoint = Control.MousePosition;
                _pictureBox.Cursor = Cursors.SizeAll;
            }
        }

        private void PictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging && _imageViewport != null)
            {
                Point currentPoint = Control.MousePosition;
                int deltaX = currentPoint.X - _dragStartPoint.X;
                int deltaY = currentPoint.Y - _dragStartPoint.Y;
                _dragStartPoint = currentPoint;

                Point current = _imageViewport.AutoScrollPosition;
                // The read position is negated, then the mouse delta is subtracted. For example,
                // dragging 10 pixels right lowers the scroll offset by 10, so the image follows
                // the cursor.
                _imageViewport.AutoScrollPosition = new Point(
                    -current.X - deltaX,
                    -current.Y - deltaY);
            }
        }

        /// <summary>
        /// Also runs for other buttons; clearing the flag twice is harmless.
        /// </summary>
        private void PictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            _isDragging = false;
            _pictureBox.Cursor = Cursors.Default;
        }
        #endregion

        #region Save / send

        /// <summary>
        /// Enter arrives as character 13, which equals (char)Keys.Enter. The event is not marked
        /// handled.
        /// </summary>
        private void BarcodeTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
                SaveAndContinue();
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            SaveAndContinue();
        }

        private void SkipButton_Click(object sender, EventArgs e)
        {
            SkipRecord();
        }

        /// <summary>
        /// Async void, guarded by _saving. An empty entry or the prompt text is ignored silently; a
        /// non-numeric entry shows an error. Parsing only checks the input: the trimmed text, not
        /// the number, is what gets stored and sent. The int range caps input at 2147483647.
        /// </summary>
        private async void SaveAndContinue()
        {
            if (_saving) return;
            string barcode = _barcodeTextBox.Text.Trim();

            if (string.IsNullOrEmpty(barcode)
                || barcode == "شماره داوطلب را وارد کنید")
            {
                return;
            }

            if (!int.TryParse(barcode, out int candidateNumber))
            {
                MessageBox.Show("شماره داوطلب وارد شده معتبر نیست!",
                    "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                _saving = true;
                // The local update comes first. Only if it succeeds is the photo uploaded, so a
                // failed upload still leaves the correction stored and the row marked corrected,
                // with its sent state unchanged.
                bool updateSuccess = await DataManager.UpdateBarcodeCorrectionAsync(_currentRecord.Id, barcode);

                if (updateSuccess)
                {
                    _currentRecord.CorrectedBarcode = barcode;

                    bool photoSent = await SendPhotoToServerAsync(_currentRecord, barcode);
                    if (photoSent)
                    {
                        _logger.Info($"عکس برای رکورد {_currentRecord.Id} به سرور ارسال شد");
                        await DataManager.MarkPhotoSentToServerAsync(_currentRecord.Id);

                        // Rows are addressed by _currentIndex, which EditRecord set together with
                        // _currentRecord, so this is the row for the record just saved.
                        _dataGridView.Rows[_currentIndex].Cells["sent_to_server"].Value = "✓ ارسال شد";
                        _dataGridView.Rows[_currentIndex].Cells["sent_to_server"].Style.ForeColor = Color.Green;
                        _currentRecord.IsSentToServer = 1;
                    }
                    else
                    {
                        _logger.Warning($"Failed to send photo for record {_currentRecord.Id}");
                    }

                    _dataGridView.Rows[_currentIndex].Cells["corrected"].Value = "بله";
                    _dataGridView.Rows[_currentIndex].Cells["corrected"].Style.ForeColor = Color.Green;

                    // Resets the box. EditRecord then overwrites it with the next record's value,
                    // unless this was the last record.
                    _barcodeTextBox.Text = "شماره داوطلب را وارد کنید";

                    _logger.Info($"Barcode corrected for record {_currentRecord.Id}: {barcode}");

                    // After the last record, any pending corrections are uploaded in bulk instead
                    // of moving on.
                    if (_currentIndex + 1 < _records.Count)
                        EditRecord(_currentIndex + 1);
                    else
                        await OnAllRecordsCorrected();
                }
                else
                {
                    MessageBox.Show("خطا در ذخیره‌سازی شماره داوطلب!", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error saving correction", ex);
                MessageBox.Show("خطا در ذخیره‌سازی: " + ex.Message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _saving = false;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and sends it with its extension minus the dot, using
        /// jpg when there is none. It returns false instead of throwing on a missing file, a
        /// non-numeric barcode or any exception, so the caller only logs the failure.
        /// </summary>
        private async Task<bool> SendPhotoToServerAsync(ZeroBarcodeRecord record, string correctedBarcode)
        {
            try
            {
                if (string.IsNullOrEmpty(record.FilePath) || !File.Exists(record.FilePath))
                {
                    _logger.Warning("فایل عکس وجود ندارد: " + record.FilePath);
                    return false;
                }

                byte[] imageBytes = File.ReadAllBytes(record.FilePath);
                string extension = Path.GetExtension(record.FilePath).TrimStart('.');
                if (string.IsNullOrEmpty(extension)) extension = "jpg";

                if (!int.TryParse(correctedBarcode, out int fixedBarcode))
                {
                    _logger.Warning("بارکد اصلاحی معتبر نیست: " + correctedBarcode);
                    return false;
                }

                var result = await DataManager.SendFixedPhotoAsync(
                    _azmonId,
                    fixedBarcode,
                    extension,
                    imageBytes,
                    _user.UserId);

                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                _logger.Error("Error sending photo to server", ex);
                return false;
            }
        }

        /// <summary>
        /// Uploads every pending correction and marks as sent only the records the server reports
        /// as successful. Each success is matched back by exam id and picture id to its ResultId.
        /// Unmatched results map to 0 and are dropped. For example, 5 pending records and 4
        /// reported successes, one of them unmatched, gives 3 successes and 2 failures in the
        /// report.
        /// </summary>
        private async Task<bool> SubmitAllToServerAsync()
        {
            try
            {
                List<PendingCorrectionRecord> pendingRecords =
                    await DataManager.GetPendingCorrectionsForUploadAsync(_azmonId);

                // This return happens before the buttons are disabled, but the finally block still
                // runs and rewrites the count label.
                if (pendingRecords.Count == 0)
                {
                    MessageBox.Show("هیچ رکورد تصحیح شده‌ای برای ارسال وجود ندارد!", "اطلاعات", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                _submitAllButton.Enabled = false;
                _saveButton.Enabled = false;
                _skipButton.Enabled = false;
                _closeButton.Enabled = false;

                _countLabel.Text = $"در حال ارسال {pendingRecords.Count} رکورد به سرور...";
                Cursor = Cursors.WaitCursor;

                // Both the overall flag and a non-null parsed result are required before any
                // records are marked.
                var (success, result) = await DataManager.SendCorrectionsToServerWithResultAsync(pendingRecords);

                if (success && result != null)
                {
                    // A null results collection yields an empty list, which is reported as a total
                    // failure.
                    var successfulIds = result.results?
                        .Where(r => r.success)
                        .Select(r => pendingRecords.FirstOrDefault(p => p.AzmonId == r.azmon_id && p.PicId == r.pic_id)?.ResultId ?? 0)
                        .Where(id => id > 0)
                        .ToList() ?? new List<int>();

                    if (successfulIds.Count > 0)
                    {
                        await DataManager.MarkAsSentToServerAsync(successfulIds);
                        MessageBox.Show(
                            $"عملیات ارسال به پایان رسید:\n" +
                            $"موفق: {successfulIds.Count}\n" +
                            $"ناموفق: {pendingRecords.Count - successfulIds.Count}",
                            "گزارش ارسال", MessageBoxButtons.OK,
                            successfulIds.Count == pendingRecords.Count ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show("هیچ رکوردی با موفقیت ارسال نشد!", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                else
                {
                    MessageBox.Show("خطا در ارسال به سرور!", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Error submitting to server", ex);
                MessageBox.Show("خطا در ارسال به سرور: " + ex.Message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                // Runs on every exit path. The buttons come back and the label loses its
                // current-record part.
                _submitAllButton.Enabled = true;
                _saveButton.Enabled = true;
                _skipButton.Enabled = true;
                _closeButton.Enabled = true;
                _countLabel.Text = $"تعداد کل رکوردها: {_records.Count}";
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Moves on without saving. At the last record it only shows a message; it does not wrap
        /// back to the first.
        /// </summary>
        private void SkipRecord()
        {
            if (_currentIndex + 1 < _records.Count)
                EditRecord(_currentIndex + 1);
            else
                MessageBox.Show("به انتهای لیست رسیدید!", "پایان", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Bulk-uploads pending corrections after the final save. SendCorrectionsToServerAsync
        /// returns only a flag, so on success every pending ResultId is marked as sent. Exceptions
        /// are not caught here and reach SaveAndContinue's catch.
        /// </summary>
        private async Task OnAllRecordsCorrected()
        {
            var pendingRecords = await DataManager.GetPendingCorrectionsForUploadAsync(_azmonId);
            if (pendingRecords.Count == 0)
            {
                MessageBox.Show("تمامی رکوردها تصحیح شدند!", "پایان", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _submitAllButton.Enabled = false;
            _saveButton.Enabled = false;
            _skipButton.Enabled = false;
            _closeButton.Enabled = false;

            _countLabel.Text = $"در حال ارسال {pendingRecords.Count} رکورد به سرور...";
            Cursor = Cursors.WaitCursor;

            bool success = await DataManager.SendCorrectionsToServerAsync(pendingRecords);

            _submitAllButton.Enabled = true;
            _saveButton.Enabled = true;
            _skipButton.Enabled = true;
            _closeButton.Enabled = true;
            Cursor = Cursors.Default;

            if (success)
            {
                var successIds = pendingRecords.Select(r => r.ResultId).ToList();
                await DataManager.MarkAsSentToServerAsync(successIds);
                MessageBox.Show($"{successIds.Count} رکورد با موفقیت به سرور ارسال شد!", "موفق", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("خطا در ارسال به سرور!\nمی‌توانید بعداً از دکمه 'ارسال همه به سرور' دوباره تلاش کنید.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Wraps the Task-returning upload for the Click event. Its result is ignored.
        /// </summary>
        private async void SubmitAllButton_Click(object sender, EventArgs e)
        {
            await SubmitAllToServerAsync();
        }
        #endregion

        #region UI construction

        /// <summary>
        /// Builds the layout in code: a 32-pixel info row, a split area that fills the space
        /// between, and a 112-pixel bottom row. The control is right-to-left, but the split
        /// container, viewport, picture box and text box are set to left-to-right, so image
        /// scrolling and typed digits run left to right. The designer split distance of 522 is
        /// replaced on Load by ApplySplitRatio.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            Dock = DockStyle.Fill;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(245, 247, 250);
            Padding = new Padding(5);
            RightToLeft = RightToLeft.Yes;
            Size = new Size(922, 594);
            Name = "BarcodeCorrectionDialog";
            Font = new Font("Segoe UI", 8.5f);

            _mainTableLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(4),
                ColumnCount = 1,
                RowCount = 3
            };
            _mainTableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            _mainTableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _mainTableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112f));

            _infoLabel = new Label
            {
                Text = "بارکد سفید / شماره جدید. این برگه‌ها قرائت شده‌اند؛ فقط شماره داوطلب را وارد کنید:",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(13, 110, 253),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };
            _mainTableLayout.Controls.Add(_infoLabel, 0, 0);

            _splitContainer = new SplitContainer
            {
                Size = new Size(900, 450),
                Orientation = Orientation.Vertical,
                RightToLeft = RightToLeft.No,
                SplitterWidth = 7,
                BackColor = Color.FromArgb(230, 234, 240)
            };
            _splitContainer.Panel1MinSize = 180;
            _splitContainer.Panel2MinSize = 200;
            _splitContainer.SplitterDistance = 522;
            _splitContainer.Dock = DockStyle.Fill;

            SetupImagePanel();
            _splitContainer.Panel1.Padding = new Padding(0, 0, 4, 0);
            _splitContainer.Panel1.Controls.Add(_imagePanel);

            SetupDataGridView();

            var rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(4, 0, 0, 0),
                BackColor = Color.White
            };

            _countLabel = new Label
            {
                Text = "۰ رکورد",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(73, 80, 87),
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Top,
                Height = 25,
                Padding = new Padding(5, 0, 5, 0)
            };

            rightPanel.Controls.Add(_dataGridView);
            rightPanel.Controls.Add(_countLabel);
            _splitContainer.Panel2.Controls.Add(rightPanel);

            _mainTableLayout.Controls.Add(_splitContainer, 0, 1);

            SetupBottomChrome();
            _mainTableLayout.Controls.Add(_bottomPanel, 0, 2);

            Controls.Add(_mainTableLayout);
            Load += CorrectionDialog_Load;
            ResumeLayout(false);
        }

        /// <summary>
        /// The handle exists by Load time, so the split can be set. The top-band zoom is queued
        /// until after the first layout.
        /// </summary>
        private void CorrectionDialog_Load(object sender, EventArgs e)
        {
            ApplySplitRatio();
            BeginInvoke(new Action(ShowCandidateNumberRegion));
        }

        /// <summary>
        /// Gives the image pane about 58 percent of the width, kept within both panels' minimum
        /// sizes. For example, at a width of 1000: the minimum total is 180+200+7+8 = 395, the
        /// maximum distance is 1000−200−7 = 793, and 580 falls inside. If SplitterDistance rejects
        /// the value, the exception is caught and the previous distance stays.
        /// </summary>
        private void ApplySplitRatio()
        {
            if (_splitContainer == null || !_splitContainer.IsHandleCreated)
                return;

            int minBoth = _splitContainer.Panel1MinSize + _splitContainer.Panel2MinSize
                          + _splitContainer.SplitterWidth + 8;
            if (_splitContainer.Width < minBoth)
                return;

            int minD = _splitContainer.Panel1MinSize;
            int maxD = _splitContainer.Width - _splitContainer.Panel2MinSize - _splitContainer.SplitterWidth;
            if (maxD < minD)
                return;

            int left = (int)(_splitContainer.Width * 0.58);
            if (left < minD) left = minD;
            if (left > maxD) left = maxD;

            try
            {
                _splitContainer.SplitterDistance = left;
            }
            catch (InvalidOperationException)
            {
            }

            ShowCandidateNumberRegion();
        }

        /// <summary>
        /// The column names added here are the keys PopulateDataGridView and SaveAndContinue use to
        /// find cells, so they must stay in step. FillWeight values are relative shares of the
        /// width. The grid is read-only; records are opened by selection or by the button column.
        /// </summary>
        private void SetupDataGridView()
        {
            _dataGridView = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                EnableHeadersVisualStyles = false,
                Font = new Font("Segoe UI", 8.5f),
                RowTemplate = { Height = 23 },
                ColumnHeadersHeight = 27,
                RightToLeft = RightToLeft.Yes
            };

            _dataGridView.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _dataGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(233, 236, 239);
            _dataGridView.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(33, 37, 41);
            _dataGridView.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _dataGridView.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _dataGridView.DefaultCellStyle.SelectionBackColor = Color.FromArgb(13, 110, 253);
            _dataGridView.DefaultCellStyle.SelectionForeColor = Color.White;
            _dataGridView.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 249, 250);

            _dataGridView.Columns.Add("pic_id", "شناسه عکس");
            _dataGridView.Columns.Add("original_barcode", "شماره اصلی");
            _dataGridView.Columns.Add("created_at", "تاریخ اسکن");
            _dataGridView.Columns.Add("corrected", "تصحیح");
            _dataGridView.Columns.Add("sent_to_server", "ارسال");

            _dataGridView.Columns["pic_id"].FillWeight = 90;
            _dataGridView.Columns["original_barcode"].FillWeight = 90;
            _dataGridView.Columns["created_at"].FillWeight = 110;
            _dataGridView.Columns["corrected"].FillWeight = 70;
            _dataGridView.Columns["sent_to_server"].FillWeight = 90;

            var editButtonColumn = new DataGridViewButtonColumn
            {
                Name = "edit_btn",
                HeaderText = "عملیات",
                Text = "ویرایش",
                UseColumnTextForButtonValue = true,
                FillWeight = 70
            };
            // UseColumnTextForButtonValue gives every row the same button caption.
            // DataGridView_CellClick finds this column by its name.
            _dataGridView.Columns.Add(editButtonColumn);

            _dataGridView.SelectionChanged += DataGridView_SelectionChanged;
            _dataGridView.CellClick += DataGridView_CellClick;
        }

        /// <summary>
        /// The Fill-docked viewport is added before the Top header and the Bottom info label, so it
        /// is docked last and takes the space left between them.
        /// </summary>
        private void SetupImagePanel()
        {
            _imagePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(248, 249, 250),
                BorderStyle = BorderStyle.FixedSingle
            };

            var headerLabel = new Label
            {
                Text = "بالای پاسخنامه (شماره داوطلب)",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(25, 135, 84),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 25,
                BackColor = Color.FromArgb(232, 245, 233)
            };

            _imageInfoLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(108, 117, 125),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Bottom,
                Height = 20,
                BackColor = Color.FromArgb(248, 249, 250)
            };

            _imageViewport = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                RightToLeft = RightToLeft.No,
                BackColor = Color.FromArgb(33, 37, 41)
            };

            // Not docked, so it can grow past the viewport and be scrolled. StretchImage makes its
            // size the zoom.
            _pictureBox = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.FromArgb(33, 37, 41),
                Location = new Point(0, 0),
                RightToLeft = RightToLeft.No,
                TabStop = true
            };
            // Focusing on mouse enter lets the wheel reach this control. It also takes focus from
            // the text box, whose Leave handler then restores the prompt if the box is empty.
            _pictureBox.MouseEnter += (s, e) => _pictureBox.Focus();
            _pictureBox.MouseWheel += PictureBox_MouseWheel;
            _pictureBox.MouseDown += PictureBox_MouseDown;
            _pictureBox.MouseMove += PictureBox_MouseMove;
            _pictureBox.MouseUp += PictureBox_MouseUp;

            // The viewport handles the wheel too, so zooming works when the pointer is over the
            // dark area around a small image.
            _imageViewport.MouseWheel += PictureBox_MouseWheel;
            _imageViewport.MouseEnter += (s, e) => _imageViewport.Focus();
            _imageViewport.SizeChanged += ImageViewport_SizeChanged;
            _imageViewport.Controls.Add(_pictureBox);

            _imagePanel.Controls.Add(_imageViewport);
            _imagePanel.Controls.Add(headerLabel);
            _imagePanel.Controls.Add(_imageInfoLabel);
        }

        /// <summary>
        /// Builds the bottom area: an input row with the label, text box, save and skip buttons,
        /// and below it six equal columns of zoom, upload and back buttons.
        /// </summary>
        private void SetupBottomChrome()
        {
            _bottomPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(5, 4, 5, 4)
            };

            _inputGroupBox = new GroupBox
            {
                Text = "ورود شماره داوطلب",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(33, 37, 41),
                Padding = new Padding(5, 3, 5, 4)
            };

            var innerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            innerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            innerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var inputRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Margin = new Padding(0)
            };
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 106));
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 133));
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 97));

            Label candidateLabel = new Label
            {
                Text = "شماره داوطلب:",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 5, 0)
            };
            inputRow.Controls.Add(candidateLabel, 0, 0);

            _barcodeTextBox = new TextBox
            {
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = HorizontalAlignment.Center,
                RightToLeft = RightToLeft.No,
                Margin = new Padding(4, 5, 7, 5)
            };
            // Clears the prompt on entry and switches to the normal text colour, so the operator
            // types into an empty box.
            _barcodeTextBox.Enter += (s, e) =>
            {
                if (_barcodeTextBox.Text == "شماره داوطلب را وارد کنید")
                    _barcodeTextBox.Text = "";
                _barcodeTextBox.ForeColor = Color.FromArgb(33, 37, 41);
            };
            // An empty or whitespace-only box shows the grey prompt again when focus leaves.
            _barcodeTextBox.Leave += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(_barcodeTextBox.Text))
                {
                    _barcodeTextBox.Text = "شماره داوطلب را وارد کنید";
                    _barcodeTextBox.ForeColor = Color.Gray;
                }
            };
            // Starts in prompt state, matching what the Enter and Leave handlers expect.
            _barcodeTextBox.Text = "شماره داوطلب را وارد کنید";
            _barcodeTextBox.ForeColor = Color.Gray;
            _barcodeTextBox.KeyPress += BarcodeTextBox_KeyPress;
            inputRow.Controls.Add(_barcodeTextBox, 1, 0);

            _saveButton = MakeActionButton("ذخیره (Enter)", Color.FromArgb(25, 135, 84), Color.White);
            _saveButton.Click += SaveButton_Click;
            inputRow.Controls.Add(_saveButton, 2, 0);

            _skipButton = MakeActionButton("رد (Esc)", Color.FromArgb(255, 193, 7), Color.FromArgb(33, 37, 41));
            _skipButton.Click += SkipButton_Click;
            inputRow.Controls.Add(_skipButton, 3, 0);

            innerLayout.Controls.Add(inputRow, 0, 0);

            _buttonPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 1,
                Margin = new Padding(0, 2, 0, 0)
            };
            // Six columns of 16.66 percent each add up to about 100 percent, so the buttons share
            // the width equally.
            for (int i = 0; i < 6; i++)
                _buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66f));

            _zoomInButton = MakeActionButton("بزرگنمایی +", Color.FromArgb(108, 117, 125), Color.White);
            // The zoom buttons use the same 1.2 and 0.8 factors as the keyboard shortcuts.
            _zoomInButton.Click += (s, e) => ZoomImage(1.2f);
            _zoomOutButton = MakeActionButton("کوچکنمایی −", Color.FromArgb(108, 117, 125), Color.White);
            _zoomOutButton.Click += (s, e) => ZoomImage(0.8f);
            _zoomTopButton = MakeActionButton("زوم شماره", Color.FromArgb(13, 110, 253), Color.White);
            _zoomTopButton.Click += (s, e) => ShowCandidateNumberRegion();
            _zoomFitButton = MakeActionButton("کل صفحه", Color.FromArgb(108, 117, 125), Color.White);
            _zoomFitButton.Click += (s, e) => FitImageToView();
            _submitAllButton = MakeActionButton("ارسال به سرور", Color.FromArgb(13, 202, 240), Color.FromArgb(33, 37, 41));
            _submitAllButton.Click += SubmitAllButton_Click;
            _closeButton = MakeActionButton("بازگشت", Color.FromArgb(220, 53, 69), Color.White);
            _closeButton.Click += (s, e) => ClosePanel();

            _buttonPanel.Controls.Add(_zoomInButton, 0, 0);
            _buttonPanel.Controls.Add(_zoomOutButton, 1, 0);
            _buttonPanel.Controls.Add(_zoomTopButton, 2, 0);
            _buttonPanel.Controls.Add(_zoomFitButton, 3, 0);
            _buttonPanel.Controls.Add(_submitAllButton, 4, 0);
            _buttonPanel.Controls.Add(_closeButton, 5, 0);

            innerLayout.Controls.Add(_buttonPanel, 0, 1);
            _inputGroupBox.Controls.Add(innerLayout);
            _bottomPanel.Controls.Add(_inputGroupBox);
        }

        /// <summary>
        /// Shared factory for every action button: flat, borderless and docked to fill its cell,
        /// with only text and colours differing.
        /// </summary>
        private static Button MakeActionButton(string text, Color back, Color fore)
        {
            return new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Margin = new Padding(3, 3, 3, 3),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
        }
        #endregion
    }
}
