/*
 * Computes one center point per template ratio on each anchor row and appends them row by row,
 * with each row's ratios in template order. It only pairs rows present in both anchor lists, and
 * it uses the same placement formula as AnswerReader's row loop.
 */
using OpenCvSharp;
using System.Collections.Generic;

namespace OMRConsoleReader
{
    /// <summary>
    /// Collects precise bubble center coordinates.
    /// </summary>
    public class BubbleCenterCollector
    {
        public void CollectBubbleCenters(
            List<OpenCvSharp.Point> targetLefts, 
            List<OpenCvSharp.Point> targetRights, 
            List<double> ratios, 
            out List<OpenCvSharp.Point> centers)
        {
            centers = new List<OpenCvSharp.Point>();

            for (int row = 0; row < targetLefts.Count && row < targetRights.Count; row++)
            {
                int startX = targetLefts[row].X;
                int endX = targetRights[row].X;
                int leftY = targetLefts[row].Y;
                int rightY = targetRights[row].Y;
                int lineWidth = endX - startX;
                // The row's Y is the midpoint of its two anchors, so all bubbles of a row share
                // one height.
                int cy = (leftY + rightY) / 2;

                // Calculate the X center of each bubble from its ratio.
                foreach (double ratio in ratios)
                {
                    // For example, startX 50, endX 650 and ratio 0.5 give 50 + 300 = 350.
                    int cx = (int)(startX + ratio * lineWidth);
                    centers.Add(new OpenCvSharp.Point(cx, cy));
                }
            }
        }
    }
}
