using System;
using System.Collections.Generic;
using OpenCvSharp;
using OMRConsoleReader;

namespace OMRConsoleReader.Tests
{
    /// <summary>
    /// Draws answer sheets from the library's embedded template: time marks, bubbles (filled per the
    /// answer string) and a Code 39 barcode in the barcode region. Test helper only, free of xunit so
    /// that other test projects can link this file.
    /// </summary>
    public static class SheetDrawer
    {
        /// <summary>Sheets are drawn at this multiple of the template size, like a scan that the reader scales down.</summary>
        public const int Scale = 2;

        // Code 39 for the characters a candidate number needs: 9 elements (bar, space, ...), 1 = wide.
        private static readonly Dictionary<char, string> Code39 = new Dictionary<char, string>
        {
            ['0'] = "000110100", ['1'] = "100100001", ['2'] = "001100001", ['3'] = "101100000",
            ['4'] = "000110001", ['5'] = "100110000", ['6'] = "001110000", ['7'] = "000100101",
            ['8'] = "100100100", ['9'] = "001100100", ['*'] = "010010100",
        };

        /// <summary>350 answers ('0' = blank, '1'..'4' = option), varied per seed.</summary>
        public static string SampleAnswers(int seed = 0)
        {
            var chars = new char[350];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = (char)('0' + (i * 7 + i / 50 + seed) % 5);
            return new string(chars);
        }

        /// <summary>Writes a sheet image (format from the extension, e.g. .jpg or .png).</summary>
        public static void Write(string path, string barcode, string answers, bool timeMarks = true, int missingLeftMark = -1)
        {
            using (Mat sheet = Draw(barcode, answers, timeMarks, missingLeftMark))
                Cv2.ImWrite(path, sheet);
        }

        /// <summary>
        /// barcode: digits, or null/empty for a blank barcode region. answers: one char per question
        /// (question q is block q / 50, row q % 50). missingLeftMark: index of a left time mark to leave out.
        /// </summary>
        public static Mat Draw(string barcode, string answers, bool timeMarks = true, int missingLeftMark = -1)
        {
            TemplateData t = EmbeddedTemplate.Load();
            int w = t.image_width * Scale, h = t.image_height * Scale;
            var sheet = new Mat(h, w, MatType.CV_8UC3, new Scalar(250, 250, 250));
            // Both time-mark columns are placed by width percent; bubble columns lie between them.
            double leftX = w * t.left_rect_x_percent / 100.0, rightX = w * t.right_rect_x_percent / 100.0;

            if (timeMarks)
            {
                for (int i = 0; i < t.left_rect_center_y_percent.Count; i++)
                {
                    // Only a left mark can be left out; the right one of each row is always drawn.
                    if (i != missingLeftMark) Mark(sheet, t, leftX, h * t.left_rect_center_y_percent[i] / 100.0);
                    Mark(sheet, t, rightX, h * t.right_rect_center_y_percent[i] / 100.0);
                }
            }

            int radius = t.cell_w * Scale / 2;
            for (int row = 0; row < t.num_rows; row++)
            {
                double y = h * t.target_left_y_percent[row] / 100.0;
                for (int col = 0; col < t.ratios.Count; col++)
                {
                    // ratios[col] places the bubble on the line from the left mark column to the
                    // right one.
                    var c = new Point((int)Math.Round(leftX + t.ratios[col] * (rightX - leftX)), (int)Math.Round(y));
                    Cv2.Circle(sheet, c, radius, new Scalar(200, 200, 200), Scale, LineTypes.AntiAlias);
                    // Four columns per block. E.g. with 50 rows, col 5 in row 3 is in block 1, so
                    // q = 50 + 3 = 53.
                    int q = col / 4 * t.num_rows + row;
                    // Fills the column whose option (col % 4 + 1) matches the answer; '0' and
                    // questions past the string's end stay blank.
                    if (answers != null && q < answers.Length && answers[q] - '0' == col % 4 + 1)
                        Cv2.Circle(sheet, c, radius - 1, new Scalar(45, 45, 45), -1, LineTypes.AntiAlias);
                }
            }

            if (!string.IsNullOrEmpty(barcode))
                DrawCode39(sheet, barcode, new Rect((int)(w * t.barcode_x_percent / 100), (int)(h * t.barcode_y_percent / 100),
                    (int)(w * t.barcode_width_percent / 100), (int)(h * t.barcode_height_percent / 100)));
            return sheet;
        }

        private static void Mark(Mat sheet, TemplateData t, double cx, double cy)
        {
            int mw = t.cell_w * Scale, mh = t.cell_h * Scale;
            Cv2.Rectangle(sheet, new Rect((int)Math.Round(cx - mw / 2.0), (int)Math.Round(cy - mh / 2.0), mw, mh), new Scalar(20, 20, 20), -1);
        }

        private static void DrawCode39(Mat sheet, string digits, Rect region)
        {
            // At Scale 2: narrow = 4 px, wide = 12 px.
            int narrow = 2 * Scale, wide = 3 * narrow;
            string text = "*" + digits + "*";
            // Each char has 6 narrow and 3 wide elements plus a narrow gap, and the last gap is
            // dropped. E.g. 7 digits: 9 × (24 + 36 + 4) − 4 = 572 px.
            int total = text.Length * (6 * narrow + 3 * wide + narrow) - narrow;
            int x = region.X + (region.Width - total) / 2;
            // Bars take 60% of the region height, centred vertically.
            int barH = region.Height * 6 / 10, y = region.Y + (region.Height - barH) / 2;
            foreach (char ch in text)
            {
                // Only digits and '*' are in the table; any other char throws
                // KeyNotFoundException.
                string pattern = Code39[ch];
                for (int e = 0; e < 9; e++)
                {
                    int width = pattern[e] == '1' ? wide : narrow;
                    // Even elements are bars and odd ones spaces, so only even ones are painted.
                    if (e % 2 == 0) Cv2.Rectangle(sheet, new Rect(x, y, width, barH), Scalar.Black, -1);
                    x += width;
                }
                // Narrow gap between characters.
                x += narrow;
            }
        }
    }
}
