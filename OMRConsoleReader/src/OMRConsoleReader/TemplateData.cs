namespace OMRConsoleReader
{
    /// <summary>
    /// Template data for OMR page alignment and mark detection.
    /// Contains reference positions and expected Y-coordinates of time marks.
    /// </summary>
    public class TemplateData
    {
        // Barcode fields (optional)
        public bool has_barcode { get; set; } = false;
        /// <summary>
        /// The barcode box is stored as percentages of the page, like the other positions.
        /// </summary>
        public double barcode_x_percent { get; set; }
        public double barcode_y_percent { get; set; }
        public double barcode_width_percent { get; set; }
        public double barcode_height_percent { get; set; }
        
        /// <summary>Number of mark rows in the grid</summary>
        public int num_rows { get; set; }
        
        /// <summary>Number of questions (derived from ratios count)</summary>
        public int num_questions => ratios.Count;
        
        /// <summary>List of OMR mark ratios between left and right references</summary>
        public List<double> ratios { get; set; } = new();
        
        /// <summary>List of reference markers left Y-coordinates percentage</summary>
        public List<double> left_rect_center_y_percent { get; set; } = new();
        
        /// <summary>List of reference markers right Y-coordinates percentage</summary>
        public List<double> right_rect_center_y_percent { get; set; } = new();
        
        /// <summary>List of expected left target Y-coordinates (approx. for Smart Detection)</summary>
        public List<double> target_left_y_percent { get; set; } = new();

        /// <summary>List of expected right target Y-coordinates (approx. for Smart Detection)</summary>
        public List<double> target_right_y_percent { get; set; } = new();
        
        /// <summary>Left column start percentage in page</summary>
        public double left_column_start_percent { get; set; }
        /// <summary>
        /// Cell size is in template pixels. SmartTimeMarkDetector replaces non-positive values with
        /// 15x8, and the patcher uses cell_w only when cell_w_percent is not positive.
        /// </summary>
        public int cell_w { get; set; } = 20;
        public int cell_h { get; set; } = 5;
        /// <summary>
        /// Row spacing is a percentage of image height. The patcher sizes marks from the median and
        /// treats 0 as absent.
        /// </summary>
        public double median_y_spacing_percent { get; set; }
        public double min_y_spacing_percent { get; set; }
        public double max_y_spacing_percent { get; set; }
        /// <summary>
        /// This is the size of the image the template was measured on. A value of 0 makes the
        /// patcher assume 830x1144.
        /// </summary>
        public int image_width { get; set; }
        public int image_height { get; set; }
        
        /// <summary>Cell width as percentage of image width</summary>
        public double cell_w_percent { get; set; }
        
        /// <summary>Left column end percentage in page</summary>
        public double left_column_end_percent { get; set; } = 5.0;
        
        /// <summary>Reference markers % horizontally for left column</summary>
        public double left_rect_x_percent { get; set; }

        /// <summary>Reference markers % horizontally for right column</summary>
        public double right_rect_x_percent { get; set; }
        
        /// <summary>Right column start percentage in page</summary>
        public double right_column_start_percent { get; set; } = 95.0;
        
        /// <summary>Right column end percentage in page</summary>
        public double right_column_end_percent { get; set; } = 100.0;
    }
}
