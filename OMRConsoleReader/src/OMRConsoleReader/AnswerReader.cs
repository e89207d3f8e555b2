/*
 * Turns the left and right anchor points of each answer row on a grayscale sheet into an answer
 * string with one character per question. ReadAnswers places bubble centers from the template
 * ratios and measures every bubble with BubbleFillerChecker at an automatically detected dark
 * cutoff. DropNeighborSpillover then damps ink that bleeds in from a neighbor. Column and page
 * brightness baselines are built from all rows, so every row must be measured before any block is
 * decided. Each block of four options becomes "0" for blank, "1" to "4" for one choice, or "5" for
 * an unresolvable multiple mark, and chosen bubbles can be reported as BubbleMark entries.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;

namespace OMRConsoleReader
{
    /// <summary>
    /// Reads answers from detected bubbles.
    /// </summary>
    public class AnswerReader
    {
        private TemplateData _template;
        private Mat _grayImg;
        /// <summary>
        /// Left anchors, one per question row; index r pairs with the same index in _targetRights,
        /// and the count of this list sets how many rows are read.
        /// </summary>
        private List<OpenCvSharp.Point> _targetLefts;
        private List<OpenCvSharp.Point> _targetRights;
        private DebugLogger _logger;

        /// <summary>
        /// The image and anchor lists are stored by reference and only read when ReadAnswers runs.
        /// </summary>
        public AnswerReader(Mat grayImg, TemplateData template, List<OpenCvSharp.Point> targetLefts, List<OpenCvSharp.Point> targetRights)
        {
            _grayImg = grayImg;
            _template = template;
            _targetLefts = targetLefts;
            _targetRights = targetRights;
            _logger = DebugLogger.Instance;
        }

        /// <summary>
        /// A non-null marks list gets one BubbleMark per chosen bubble, or one per competing bubble
        /// with Ambiguous set when a block becomes "5"; passing null skips mark collection. Returns
        /// null when the template has no ratios.
        /// </summary>
        public string ReadAnswers(List<BubbleMark> marks = null)
        {
            _logger.Step(11, "AnswerReader.ReadAnswers");
            _logger.StartTimer("ReadAnswers");

            BubbleCenterCollector centerCollector = new BubbleCenterCollector();
            ThresholdDetector thresholdDetector = new ThresholdDetector(_grayImg);
            BubbleFillerChecker fillerChecker = new BubbleFillerChecker(_grayImg);

            // Each ratio is a fractional position between a row's left and right anchor X;
            // consecutive groups of four ratios form the four options of one question block.
            List<double> ratios = _template.ratios;
            int cell_w = _template.cell_w;

            if (ratios.Count == 0)
            {
                _logger.Error("No ratios found in template");
                return null;
            }

            // Collect bubble centers
            centerCollector.CollectBubbleCenters(_targetLefts, _targetRights, ratios, out var bubbleCenters);
            // These centers feed only threshold detection and the debug image; the per-row loop
            // below recomputes the same positions itself.
            _logger.Var("Total bubble centers", bubbleCenters.Count);
            _logger.SaveImageWithPoints(_grayImg, "all_bubble_centers", bubbleCenters, new Scalar(0, 255, 255), 2);

            // Auto-detect threshold
            int autoThreshold = thresholdDetector.AutoDetectThreshold(bubbleCenters, cell_w);
            // This value is passed to Measure as the dark-pixel cutoff for every bubble.
            _logger.Var("Auto-detected threshold", autoThreshold);

            int totalCols = ratios.Count;
            int rowCount = _targetLefts.Count;
            // Integer division groups the columns in fours, so 20 ratios give 5 question blocks
            // per row.
            int blockCount = totalCols / 4;

            string[][] rawAnswers = new string[rowCount][];
            int emptyCount = 0;
            int ambiguousCount = 0;
            int resolvedAmbiguousCount = 0;
            int filledCount = 0;

            // Initialize raw answers array
            for (int r = 0; r < rowCount; r++)
            {
                rawAnswers[r] = new string[blockCount];
            }

            // Process each row and block
            BubbleFillMetrics[][] rowBubbleMetrics = new BubbleFillMetrics[rowCount][];
            List<int>[] rowCenterXs = new List<int>[rowCount];
            int[] rowCenterYs = new int[rowCount];

            for (int r = 0; r < rowCount; r++)
            {
                // Get the row center Y
                int rowStartX = _targetLefts[r].X;
                int rowEndX = _targetRights[r].X;
                int leftY = _targetLefts[r].Y;
                int rightY = _targetRights[r].Y;
                int rowWidth = rowEndX - rowStartX;
                // Both anchors' Y values are averaged, so a slightly tilted row is sampled at its
                // mid height for all of its options.
                int cy_exact = (leftY + rightY) / 2;

                // Get the X center of each studied bubble in this row.
                List<int> cxs = new List<int>();
                foreach (double ratio in ratios)
                {
                    // For example, left X 100, right X 900 and ratio 0.25 give 100 + 0.25 × 800 =
                    // 300; the cast truncates any fraction.
                    int x_exact = (int)(rowStartX + ratio * rowWidth);
                    cxs.Add(x_exact);
                }

                rowCenterXs[r] = cxs;
                rowCenterYs[r] = cy_exact;

                rowBubbleMetrics[r] = new BubbleFillMetrics[totalCols];

                for (int b = 0; b < blockCount; b++)
                {
                    int startCol = b * 4;

                    // Compute metrics for all 4 options
                    BubbleFillMetrics[] optionMetrics = new BubbleFillMetrics[4];

                    for (int opt = 0; opt < 4; opt++)
                    {
                        int x_exact = cxs[startCol + opt];

                        // Calculate exact radius based on template cell width and spacing.
                        int maxRadius = cell_w / 2;
                        if (opt > 0)
                        {
                            maxRadius = Math.Min(maxRadius, (cxs[startCol + opt] - cxs[startCol + opt - 1]) / 2 - 1);
                        }
                        if (opt < 3)
                        {
                            maxRadius = Math.Min(maxRadius, (cxs[startCol + opt + 1] - cxs[startCol + opt]) / 2 - 1);
                        }
                        if (maxRadius < 3)
                        {
                            maxRadius = 3;
                        }

                        optionMetrics[opt] = fillerChecker.Measure(x_exact, cy_exact, cell_w, autoThreshold, maxRadius);
                    }

                    // Remove spillover between neighboring bubbles.
                    DropNeighborSpillover(optionMetrics);

                    // The stored metrics are the ones after spillover damping, so the baselines
                    // and decisions below all see the damped values.
                    for (int opt = 0; opt < 4; opt++)
                    {
                        rowBubbleMetrics[r][startCol + opt] = optionMetrics[opt];
                    }
                }
            }

            // Build column-relative baselines to normalize for lighting differences across the sheet.
            double[] columnBackgroundInnerMean = new double[totalCols];
            // Each column's baseline is the 70th percentile of its inner means over all rows.
            // Filled bubbles are darker, so while fewer than about 30% of rows mark a column this
            // value comes from an unmarked bubble. With 10 rows the sorted index is 7; Math.Min
            // keeps the index valid for very small counts.
            for (int c = 0; c < totalCols; c++)
            {
                List<double> innerMeans = new List<double>(rowCount);
                for (int r = 0; r < rowCount; r++)
                {
                    innerMeans.Add(rowBubbleMetrics[r][c].InnerMean);
                }
                innerMeans.Sort();
                columnBackgroundInnerMean[c] = innerMeans[Math.Min(innerMeans.Count - 1, (int)(innerMeans.Count * 0.7))];
            }

            List<double> allInnerMeans = new List<double>(rowCount * totalCols);
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < totalCols; c++)
                {
                    allInnerMeans.Add(rowBubbleMetrics[r][c].InnerMean);
                }
            }
            allInnerMeans.Sort();

            // pageFillRef averages the darkest max(10, n/12) inner means on the page; for example,
            // 1000 measured bubbles give the darkest 83.
            int sampleCount = Math.Max(10, allInnerMeans.Count / 12);
            double pageFillRef = 0;
            for (int i = 0; i < sampleCount; i++)
            {
                pageFillRef += allInnerMeans[i];
            }
            pageFillRef /= sampleCount;

            // pageEmptyRef is the page-wide 70th percentile, taken the same way as the column
            // baselines.
            double pageEmptyRef = allInnerMeans[Math.Min(allInnerMeans.Count - 1, (int)(allInnerMeans.Count * 0.7))];
            double pageFillDelta = pageEmptyRef - pageFillRef;
            // For example, a fill reference of 90 and an empty reference of 210 give a delta of
            // 120, which marks a high-contrast sheet. That switches on the page contrast check and
            // raises the local and fallback margins.
            bool highContrastSheet = pageFillDelta >= 55 && pageFillRef <= 145;

            _logger.Var("Page fill ref", pageFillRef);
            _logger.Var("Page empty ref", pageEmptyRef);
            _logger.Var("High-contrast sheet", highContrastSheet);

            // Evaluate answers with both local and column-relative contrast.
            for (int r = 0; r < rowCount; r++)
            {
                List<int> centerXs = rowCenterXs[r];
                int cy = rowCenterYs[r];

                for (int b = 0; b < blockCount; b++)
                {
                    int startCol = b * 4;

                    BubbleFillMetrics[] optionMetrics = new BubbleFillMetrics[4];
                    for (int opt = 0; opt < 4; opt++)
                    {
                        optionMetrics[opt] = rowBubbleMetrics[r][startCol + opt];
                    }

                    List<int> filledOptions = new List<int>();
                    double[] sortedInnerMeans = new double[4];
                    for (int i = 0; i < 4; i++)
                    {
                        sortedInnerMeans[i] = optionMetrics[i].InnerMean;
                    }
                    Array.Sort(sortedInnerMeans);
                    Array.Reverse(sortedInnerMeans);
                    // Despite its name, this is the mean of the two brightest inner means in the
                    // block. For means 200, 190, 120 and 180 it is (200 + 190) / 2 = 195, so the
                    // 120 option has a competitor delta of 75.
                    double secondBestInnerMean = (sortedInnerMeans[0] + sortedInnerMeans[1]) / 2.0;

                    for (int opt = 0; opt < 4; opt++)
                    {
                        BubbleFillMetrics metric = optionMetrics[opt];
                        // A positive value means this bubble is darker than its column's usual
                        // unmarked level.
                        double colBackgroundDelta = columnBackgroundInnerMean[startCol + opt] - metric.InnerMean;
                        double competitorMeanDelta = secondBestInnerMean - metric.InnerMean;
                        // Starts at white, then takes the darkest inner mean among the other three
                        // options, so bestCompetitorDelta is how far this option undercuts the
                        // closest rival.
                        double bestCompetitorInnerMean = 255;
                        for (int other = 0; other < 4; other++)
                        {
                            if (other == opt)
                            {
                                continue;
                            }
                            if (optionMetrics[other].InnerMean < bestCompetitorInnerMean)
                            {
                                bestCompetitorInnerMean = optionMetrics[other].InnerMean;
                            }
                        }
                        double bestCompetitorDelta = bestCompetitorInnerMean - metric.InnerMean;
                        // Applied only on high-contrast sheets, where the bubble must beat its
                        // column baseline by 34% of the page fill delta; a delta of 120 requires
                        // 40.8.
                        bool passesPageContrast = !highContrastSheet || colBackgroundDelta >= (pageFillDelta * 0.34);
                        // The bubble must be darker than every other option by 22 on high-contrast
                        // sheets or 12 otherwise. It can pass instead if at least 42% of its inner
                        // disc is below the cutoff.
                        bool passesLocalContrast = bestCompetitorDelta >= (highContrastSheet ? 22 : 12) || metric.DarkRatio >= 0.42;

                        // All six conditions must hold. Options are recorded 1-based so they can
                        // go straight into the answer string.
                        bool isFilled =
                            colBackgroundDelta >= 30 &&
                            competitorMeanDelta >= 22 &&
                            metric.Quality >= 26 &&
                            (metric.DarkRatio >= 0.28 || colBackgroundDelta >= 42) &&
                            passesPageContrast &&
                            passesLocalContrast;

                        if (isFilled)
                        {
                            filledOptions.Add(opt + 1);
                        }
                    }

                    // When no option passes, only the darkest option gets a second look. Its
                    // column and competitor gates and its Quality floor are lower, but it must
                    // lead the next darkest option by 20, or 26 on high-contrast sheets. On equal
                    // means the lower option index stays darkest because the comparison is strict.
                    if (filledOptions.Count == 0)
                    {
                        int darkestOption = 0;
                        for (int opt = 1; opt < 4; opt++)
                        {
                            if (optionMetrics[opt].InnerMean < optionMetrics[darkestOption].InnerMean)
                            {
                                darkestOption = opt;
                            }
                        }

                        double darkestCompetitorMean = 255;
                        for (int opt = 0; opt < 4; opt++)
                        {
                            if (opt == darkestOption)
                            {
                                continue;
                            }
                            if (optionMetrics[opt].InnerMean < darkestCompetitorMean)
                            {
                                darkestCompetitorMean = optionMetrics[opt].InnerMean;
                            }
                        }

                        BubbleFillMetrics darkest = optionMetrics[darkestOption];
                        double darkestCompetitorDelta = darkestCompetitorMean - darkest.InnerMean;
                        double colBackgroundDeltaDarkest = columnBackgroundInnerMean[startCol + darkestOption] - darkest.InnerMean;
                        double competitorMeanDeltaDarkest = secondBestInnerMean - darkest.InnerMean;
                        double minimumDarkDelta = highContrastSheet ? 26 : 20;
                        bool passesPageContrast = !highContrastSheet || colBackgroundDeltaDarkest >= (pageFillDelta * 0.34);
                        bool passesDarkFallback =
                            darkestCompetitorDelta >= minimumDarkDelta &&
                            colBackgroundDeltaDarkest >= 24 &&
                            competitorMeanDeltaDarkest >= 18 &&
                            darkest.Quality >= 20 &&
                            passesPageContrast;

                        if (passesDarkFallback)
                        {
                            filledOptions.Add(darkestOption + 1);
                        }
                    }

                    // Decides the block's character: none found is "0", exactly one is its option
                    // number, and two or more are settled below.
                    if (filledOptions.Count == 0)
                    {
                        rawAnswers[r][b] = "0";
                        emptyCount++;
                    }
                    else if (filledOptions.Count == 1)
                    {
                        rawAnswers[r][b] = filledOptions[0].ToString();
                        filledCount++;
                        AddMark(marks, centerXs, startCol, cy, filledOptions[0], false);
                    }
                    else
                    {
                        // Candidates are sorted by Quality in descending order; the stored option
                        // numbers are 1-based, hence the -1 when indexing. Only the top two take
                        // part in the decision.
                        filledOptions.Sort((a, b) => optionMetrics[b - 1].Quality.CompareTo(optionMetrics[a - 1].Quality));
                        int first = filledOptions[0];
                        int second = filledOptions[1];
                        BubbleFillMetrics firstMetric = optionMetrics[first - 1];
                        BubbleFillMetrics secondMetric = optionMetrics[second - 1];

                        double qualityGap = firstMetric.Quality - secondMetric.Quality;
                        double coreGap = secondMetric.CoreMean - firstMetric.CoreMean;
                        double darkRatioGap = firstMetric.DarkRatio - secondMetric.DarkRatio;
                        // The leader counts as a clear winner if it is 8 or more Quality points
                        // ahead, its core is 14 or more levels darker, or its dark ratio is 0.14
                        // higher. It also wins when the two are adjacent, the runner-up's dark
                        // mass is off center beyond 0.18 and the leader's is within 0.16, which is
                        // the pattern of ink bleeding sideways.
                        bool looksLikeStrongWinner = qualityGap >= 8.0 || coreGap >= 14.0 || darkRatioGap >= 0.14 ||
                                                     (Math.Abs(first - second) == 1 &&
                                                      Math.Abs(secondMetric.OffsetX) > 0.18 &&
                                                      Math.Abs(firstMetric.OffsetX) < 0.16);

                        // "5" is used only when both bubbles are heavily dark, close in Quality,
                        // both centered and neither is a clear winner. Otherwise the
                        // highest-quality option is taken and counted as a resolved multiple.
                        if (firstMetric.DarkRatio >= 0.44 &&
                            secondMetric.DarkRatio >= 0.42 &&
                            qualityGap < 7.0 &&
                            Math.Abs(firstMetric.OffsetX) < 0.18 &&
                            Math.Abs(secondMetric.OffsetX) < 0.18 &&
                            !looksLikeStrongWinner)
                        {
                            rawAnswers[r][b] = "5";
                            ambiguousCount++;
                            _logger.Warning($"Multiple bubbles at row {r + 1}, block {b + 1}: [{string.Join(",", filledOptions)}] - Ambiguous, marked as 5");
                            if (marks != null)
                            {
                                foreach (int opt in filledOptions)
                                {
                                    AddMark(marks, centerXs, startCol, cy, opt, true);
                                }
                            }
                        }
                        else
                        {
                            rawAnswers[r][b] = first.ToString();
                            resolvedAmbiguousCount++;
                            _logger.Debug($"Multiple bubbles at row {r + 1}, block {b + 1}: resolved to option {first} (quality {firstMetric.Quality:0.0} vs {secondMetric.Quality:0.0})");
                            AddMark(marks, centerXs, startCol, cy, first, false);
                        }
                    }
                }
            }

            _logger.Info($"Bubble statistics: Filled={filledCount}, Empty={emptyCount}, Multiple={ambiguousCount}, MultipleResolved={resolvedAmbiguousCount}");

            // Concatenate in column-major order (block by block)
            string resultString = "";
            for (int b = 0; b < blockCount; b++)
            {
                for (int r = 0; r < rowCount; r++)
                {
                    resultString += rawAnswers[r][b];
                }
            }

            _logger.Var("Answers string length", resultString.Length);
            _logger.EndTimer("ReadAnswers");

            return resultString;
        }

        /// <summary>
        /// Walks adjacent option pairs from left to right. When both bubbles look filled and one
        /// bubble's dark centroid leans toward the other, that bubble is damped. A damped right
        /// bubble becomes the left member of the next pair with reduced values, which can stop it
        /// from qualifying there.
        /// </summary>
        private static void DropNeighborSpillover(BubbleFillMetrics[] metrics)
        {
            for (int i = 0; i < metrics.Length - 1; i++)
            {
                BubbleFillMetrics left = metrics[i];
                BubbleFillMetrics right = metrics[i + 1];
                bool leftStrong = left.Quality >= 20 && left.DarkRatio >= 0.26;
                bool rightStrong = right.Quality >= 20 && right.DarkRatio >= 0.26;

                if (!leftStrong || !rightStrong)
                {
                    continue;
                }

                // OffsetX is the dark centroid's horizontal shift as a fraction of the inner
                // radius, and negative means leftward. The right bubble looks like spillover when
                // its ink leans left by more than 0.12 and the left bubble does not lean further
                // left than that offset minus 0.04.
                bool rightLooksLikeSpillover = right.OffsetX < -0.12 && left.OffsetX > right.OffsetX - 0.04;
                bool leftLooksLikeSpillover = left.OffsetX > 0.12 && right.OffsetX < left.OffsetX + 0.04;

                // The spilled bubble is damped only if its neighbor's Quality is within 3 points
                // of it or higher. Scaling by 0.35 takes, for example, Quality 40 to 14 and
                // DarkRatio 0.5 to 0.175, below the 26 and 0.28 gates used in ReadAnswers.
                if (rightLooksLikeSpillover && left.Quality + 3.0 >= right.Quality)
                {
                    right.DarkRatio *= 0.35;
                    right.Quality *= 0.35;
                    metrics[i + 1] = right;
                }
                else if (leftLooksLikeSpillover && right.Quality + 3.0 >= left.Quality)
                {
                    left.DarkRatio *= 0.35;
                    left.Quality *= 0.35;
                    metrics[i] = left;
                }
            }
        }

        /// <summary>
        /// Does nothing when marks is null. Option is 1-based, so its center X is found at startCol
        /// + option - 1.
        /// </summary>
        private static void AddMark(List<BubbleMark> marks, List<int> centersX, int startCol, int cy, int option, bool ambiguous)
        {
            if (marks == null)
            {
                return;
            }

            marks.Add(new BubbleMark
            {
                Center = new OpenCvSharp.Point(centersX[startCol + option - 1], cy),
                Option = option,
                Ambiguous = ambiguous
            });
        }
    }
}
