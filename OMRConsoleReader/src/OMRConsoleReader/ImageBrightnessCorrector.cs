using System;
using OpenCvSharp;

namespace OMRConsoleReader
{
    public static class ImageBrightnessCorrector
    {
        /// <summary>
        /// If the background has a gray shade, this method subtracts that offset to perfectly map the background to 255 (White).
        /// </summary>
        public static Mat CorrectToWhiteBackground(Mat img, double stripPercent = 1.0)
        {
            // An empty input is returned as is, not copied; every other path returns a new Mat.
            if (img.Empty()) return img;

            int w = img.Cols;
            int h = img.Rows;
            
            // Check a 1% vertical strip on the far left and far right
            int stripWidth = (int)(w * stripPercent / 100.0);
            // The strip is at least one pixel wide, so pixelCount is never zero for a non-empty
            // image. With w = 800 and the default 1.0, each strip is 8 pixels.
            if (stripWidth < 1) stripWidth = 1;

            double sum = 0;
            int pixelCount = 0;

            // 1. Calculate the average brightness of the left and right 1% edges
            for (int y = 0; y < h; y++)
            {
                // Left Edge
                for (int x = 0; x < stripWidth; x++)
                {
                    if (img.Channels() == 3)
                    {
                        var pixel = img.At<Vec3b>(y, x);
                        sum += (pixel.Item0 + pixel.Item1 + pixel.Item2) / 3.0;
                    }
                    else
                    {
                        sum += img.At<byte>(y, x);
                    }
                    pixelCount++;
                }

                // Right Edge
                for (int x = w - stripWidth; x < w; x++)
                {
                    if (img.Channels() == 3)
                    {
                        var pixel = img.At<Vec3b>(y, x);
                        sum += (pixel.Item0 + pixel.Item1 + pixel.Item2) / 3.0;
                    }
                    else
                    {
                        sum += img.At<byte>(y, x);
                    }
                    pixelCount++;
                }
            }

            double avgEdges = sum / pixelCount;
            // With an edge average of 230, the offset is 25: background 230 becomes 255, and a
            // mark at 40 becomes 65.
            double diffToAdd = 255.0 - avgEdges;

            Console.Error.WriteLine($"[DEBUG] Average of edges: {avgEdges:F2}, Difference to add: {diffToAdd:F2}");

            // 2. If the background is already roughly 255, skip the math
            if (diffToAdd <= 1.0)
            {
                return img.Clone();
            }

            // 3. Scale all pixels UP so the background becomes 255, leaving marks shifted by the same offset
            Mat resultImg = new Mat();
            // The offset is added to every pixel, and values above 255 saturate to 255.
            img.ConvertTo(resultImg, img.Type(), 1.0, diffToAdd);

            return resultImg;
        }
    }
}
