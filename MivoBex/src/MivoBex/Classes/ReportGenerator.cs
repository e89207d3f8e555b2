/*
 * Builds right-to-left Persian HTML reports, writes them next to the executable, logs what was
 * written and confirms it in a message box. MakeFix lays a flat list of items out ten per table
 * row under exam name, date and hoze headings, always writing fix_report.html. MakeCustomReport
 * renders a titled table of header and data rows into a caller-chosen file name, passing every
 * title, header and cell through EscapeHtml. OpenReportInBrowser hands an existing report file to
 * the shell so the default handler opens it, falling back to the fix report path when none is
 * given.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace MivoBex.Classes
{
    public static class ReportGenerator
    {
        /// <summary>
        /// Created on first use of the class, and shares the run's single log file with every other
        /// logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerHelper.GetLogger("ReportGenerator");

        public static void MakeFix(List<string> data, string azmonName, string tarikh, string hoze)
        {
            string reportTitle = "گزارش فیکس";
            string reportHeader = $"لیست کمبود پاسخنامه {azmonName}";
            string examDate = $"تاریخ برگزاری : {tarikh}";
            string hozeName = $"نام حوزه : {hoze}";

            var tableRows = new List<string>();
            // Null or empty data produces an empty table, and the file is still written and
            // reported.
            if (data != null && data.Count > 0)
            {
                // Steps through the items in chunks of ten: 23 items give i = 0, 10, 20 and rows
                // of 10, 10 and 3 cells.
                for (int i = 0; i < data.Count; i += 10)
                {
                    var rowBuilder = new StringBuilder();
                    rowBuilder.AppendLine("<tr>");
                    // Caps the last row at the items left; no filler cells are added, so the last
                    // row can be shorter.
                    int rowItems = Math.Min(10, data.Count - i);
                    for (int j = 0; j < rowItems; j++)
                    {
                        rowBuilder.AppendLine($"<td style=\"padding: 8px; text-align: center; border: 1px solid #ddd;\">{data[i + j]}</td>");
                    }
                    rowBuilder.AppendLine("</tr>");
                    tableRows.Add(rowBuilder.ToString());
                }
            }

            var tableHtml = new StringBuilder();
            tableHtml.AppendLine("<table>");
            foreach (var row in tableRows) tableHtml.Append(row);
            tableHtml.AppendLine("</table>");

            string currentDate = DateTime.Now.ToString("yyyy/MM/dd - HH:mm");
            
            // Verbatim interpolated string: doubled braces become literal CSS braces and doubled
            // quotes become quotes, so any edit to the CSS must keep them doubled.
            string htmlContent = $@"
<!DOCTYPE html>
<html dir=""rtl"" lang=""fa"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>{reportTitle}</title>
    <style>
        body {{
            font-family: 'B Koodak', 'Tahoma', sans-serif;
            margin: 20px;
            background-color: #f5f5f5;
        }}
        .container {{
            max-width: 1200px;
            margin: 0 auto;
            background-color: white;
            border-radius: 10px;
            padding: 20px;
            box-shadow: 0 2px 10px rgba(0,0,0,0.1);
        }}
        h1 {{
            color: #555;
            font-style: italic;
            text-align: center;
            font-size: 20px;
            padding-top: 10px;
            border-bottom: 2px solid #ddd;
            padding-bottom: 10px;
        }}
        .info {{
            color: #666;
            text-align: center;
            font-size: 15px;
            margin: 10px 0;
        }}
        table {{
            width: 100%;
            border-collapse: collapse;
            margin-top: 20px;
        }}
        td {{
            padding: 10px;
            text-align: center;
            border: 1px solid #ddd;
        }}
        tr:hover {{
            background-color: #f9f9f9;
        }}
        .footer {{
            margin-top: 30px;
            text-align: center;
            font-size: 12px;
            color: #999;
            border-top: 1px solid #eee;
            padding-top: 15px;
        }}
    </style>
</head>
<body>
    <div class=""container"">
        <h1>{reportHeader}</h1>
        <div class=""info"">{examDate}</div>
        <div class=""info"">{hozeName}</div>
        {tableHtml}
        <div class=""footer"">
            تاریخ چاپ: {currentDate}
        </div>
    </div>
</body>
</html>";

            // The fixed name means each call overwrites the previous fix report; a write error
            // propagates before any logging or message box.
            string outputFile = Path.Combine(Application.StartupPath, "fix_report.html");
            File.WriteAllText(outputFile, htmlContent, Encoding.UTF8);
            _logger.Info($"گزارش در مسیر {outputFile} ذخیره شد");
            _logger.Info($"تعداد کل آیتم‌ها: {data?.Count ?? 0}");
            if (data != null && data.Count > 0)
            {
                // Ceiling division matching the loop above: 23 items give (23 + 9) / 10 = 3 rows.
                int rowsCount = (data.Count + 10 - 1) / 10;
                _logger.Info($"تعداد سطرهای جدول: {rowsCount}");
            }
            System.Windows.Forms.MessageBox.Show($"گزارش با موفقیت ذخیره شد.\n\nمسیر: {outputFile}\nتعداد آیتم‌ها: {data?.Count ?? 0}", "گزارش فیکس",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        /// <summary>
        /// Headers and data must be non-null for the loops below. Rows may hold different cell
        /// counts, since nothing pads or trims them.
        /// </summary>
        public static void MakeCustomReport(string title, List<string> headers, List<List<string>> data, string outputFile = "report.html")
        {
            var headerBuilder = new StringBuilder();
            headerBuilder.AppendLine("<thead><tr>");
            // Escaping keeps text like "<" in a header from being read as markup.
            foreach (var header in headers) headerBuilder.AppendLine($"<th>{EscapeHtml(header)}</th>");
            headerBuilder.AppendLine("</tr></thead>");

            var bodyBuilder = new StringBuilder();
            bodyBuilder.AppendLine("<tbody>");
            foreach (var row in data)
            {
                bodyBuilder.AppendLine("<tr>");
                // Each inner list becomes one table row, its cells in list order.
                foreach (var cell in row) bodyBuilder.AppendLine($"<td>{EscapeHtml(cell)}</td>");
                bodyBuilder.AppendLine("</tr>");
            }
            bodyBuilder.AppendLine("</tbody>");

            // Same doubled-brace and doubled-quote rules as the fix report template.
            string htmlContent = $@"
<!DOCTYPE html>
<html dir=""rtl"" lang=""fa"">
<head>
    <meta charset=""UTF-8"">
    <title>{EscapeHtml(title)}</title>
    <style>
        body {{ 
            font-family: 'B Koodak', Tahoma, sans-serif; 
            margin: 20px; 
        }}
        table {{ 
            border-collapse: collapse; 
            width: 100%; 
        }}
        th, td {{ 
            border: 1px solid #ddd; 
            padding: 8px; 
            text-align: center; 
        }}
        th {{ 
            background-color: #4CAF50; 
            color: white; 
        }}
        tr:nth-child(even) {{ 
            background-color: #f2f2f2; 
        }}
        h1 {{ 
            text-align: center; 
            color: #333; 
        }}
    </style>
</head>
<body>
    <h1>{EscapeHtml(title)}</h1>
    <table>
        {headerBuilder}
        {bodyBuilder}
    </table>
</body>
</html>";

            // If outputFile is an absolute path, Path.Combine returns it unchanged and the file is
            // written there instead of beside the executable.
            string fullPath = Path.Combine(Application.StartupPath, outputFile);
            File.WriteAllText(fullPath, htmlContent, Encoding.UTF8);
            _logger.Info($"گزارش سفارشی در {fullPath} ذخیره شد");
            System.Windows.Forms.MessageBox.Show($"گزارش سفارشی با موفقیت ذخیره شد.\n\nمسیر: {fullPath}", "گزارش سفارشی",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns "" for null or empty input, so missing cells still render as empty td elements.
        /// </summary>
        private static string EscapeHtml(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // "&" must be replaced first, or the "&" in "&lt;" would become "&amp;lt;"; for
            // example "a<b" becomes "a&lt;b".
            return text.Replace("&", "&amp;")
                       .Replace("<", "&lt;")
                       .Replace(">", "&gt;")
                       .Replace("\"", "&quot;")
                       .Replace("'", "&#39;");
        }

        public static void OpenReportInBrowser(string? reportPath = null)
        {
            // Only null selects the default; an empty string stays empty, fails File.Exists and
            // shows the not-found message.
            string path = reportPath ?? Path.Combine(Application.StartupPath, "fix_report.html");
            if (File.Exists(path))
            {
                try
                {
                    // UseShellExecute lets the shell open the .html file with its associated
                    // program instead of running it as an executable.
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                    _logger.Info($"Report opened in browser: {path}");
                }
                catch (Exception ex)
                {
                    _logger.Error("Error opening report in browser", ex);
                    System.Windows.Forms.MessageBox.Show($"خطا در باز کردن گزارش: {ex.Message}", "خطا",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
            else
            {
                // A missing file is only shown to the user, not written to the log.
                System.Windows.Forms.MessageBox.Show($"فایل گزارش یافت نشد: {path}", "خطا",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
