/*
 * Labels the connected non-255 pixels of an image in two passes and summarises the sizes of the
 * resulting regions. The first pass scans rows from top to bottom. It gives each foreground pixel
 * the label of its left or upper neighbour, or a new label, and records which labels are
 * equivalent in a lookup table. A second pass resolves every label to its root, relabels the
 * pixels and counts the area of each region. Regions larger than AREA_SIZE give the count,
 * biggest, average and median sizes and the coverage score, which are kept in fields and returned
 * with the bitmap built by the ImageProcessing instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScratchDetection
{
    class ConnectedComponents
    {
        /// <summary>
        /// Regions need more than this many pixels, so at least 3, to count in the statistics;
        /// smaller regions are still labelled and their areas counted.
        /// </summary>
        public static readonly int AREA_SIZE = 2;

        private ImageProcessing prImageProcessor;
        private int prNumAreas;
        private int prMedian;
        private int prBiggestArea;
        private int prAvgSize;
        private double prScore;
        /// <summary>
        /// Areas of the kept regions in label order; cleared on every Run, so each call replaces
        /// the previous results.
        /// </summary>
        private List<int> prAreas = new List<int>();

        public ConnectedComponents(ImageProcessing aImageProcessor)
        {
            prImageProcessor = aImageProcessor;
        }

        public ScratchStats Run(EfficientImage aImage)
        {
            int lNumLabels = 0;
            int lWidth, lHeight;

            lWidth = aImage.width;
            lHeight = aImage.height;

            // Label for each pixel, indexed [x, y] like the image; 0 marks background.
            int[,] lIdentIndex = new int[lWidth, lHeight];
            // Equivalence table: entry i points to a label merged with i, and i is a root when it
            // points to itself. It is sized for one new label per pixel, the most the first pass
            // can create.
            int[] lLabelLUT = new int[lWidth * lHeight];
            int[] lLabelArea;

            int lBiggestArea, lTotalArea;

            // Initiate the LUT
            for (int i = 0; i < lWidth * lHeight; i++)
            {
                lLabelLUT[i] = i;
            }

            // Begin Algorithm
            for (int lVRow = 0; lVRow < lHeight; lVRow++)
            {
                for (int lHCol = 0; lHCol < lWidth; lHCol++)
                {
                    // Pixels equal to 255 are background and never get a label.
                    if (aImage.image[lHCol, lVRow] == 255)
                    {
                        lIdentIndex[lHCol, lVRow] = 0;
                        continue;
                    }

                    if (lHCol == 0 && lVRow == 0)
                    {
                        lNumLabels++;
                        lIdentIndex[lHCol, lVRow] = lNumLabels;
                        continue;
                    }

                    // On the top row only the left neighbour exists, and in the first column only
                    // the upper neighbour exists.
                    if (lHCol == 0 || lVRow == 0)
                    {
                        if (lHCol == 0)
                        {
                            if (lIdentIndex[lHCol, lVRow - 1] != 0)
                            {
                                lIdentIndex[lHCol, lVRow] = lIdentIndex[lHCol, lVRow - 1];
                            }
                            else
                            {
                                lNumLabels++;
                                lIdentIndex[lHCol, lVRow] = lNumLabels;
                            }
                        }
                        else if (lVRow == 0)
                        {
                            if (lIdentIndex[lHCol - 1, lVRow] != 0)
                            {
                                lIdentIndex[lHCol, lVRow] = lIdentIndex[lHCol - 1, lVRow];
                            }
                            else
                            {
                                lNumLabels++;
                                lIdentIndex[lHCol, lVRow] = lNumLabels;
                            }
                        }

                        continue;
                    }

                    // Neither neighbour is labelled, so a new region starts with the next label.
                    if (lIdentIndex[lHCol - 1, lVRow] == 0 && lIdentIndex[lHCol, lVRow - 1] == 0)
                    {
                        lNumLabels++;
                        lIdentIndex[lHCol, lVRow] = lNumLabels;
                    }
                    else if (lIdentIndex[lHCol - 1, lVRow] != 0 && lIdentIndex[lHCol, lVRow - 1] != 0)
                    {
                        // Two different labels meet at this pixel, so both belong to one region
                        // and their equivalence must be stored.
                        if (lIdentIndex[lHCol - 1, lVRow] != lIdentIndex[lHCol, lVRow - 1])
                        {
                            lIdentIndex[lHCol, lVRow] = Math.Min(lIdentIndex[lHCol - 1, lVRow], lIdentIndex[lHCol, lVRow - 1]);
                            int lLower = Math.Min(lIdentIndex[lHCol - 1, lVRow], lIdentIndex[lHCol, lVRow - 1]);
                            int lHigher = Math.Max(lIdentIndex[lHCol - 1, lVRow], lIdentIndex[lHCol, lVRow - 1]);

                            // Here we should update the LUT
                            if (lLabelLUT[lHigher] == lHigher)
                            {
                                // A higher label that is still its own root simply points at the
                                // lower one. For example, left 3 and up 5 give this pixel 3 and
                                // set entry 5 to 3.
                                lLabelLUT[lHigher] = lIdentIndex[lHCol, lVRow];
                            }
                            else
                            {
                                // The higher label already points elsewhere, so the roots of both
                                // labels are found by following the table, and the larger root is
                                // pointed at the smaller one to join the two chains.
                                if (lLabelLUT[lHigher] != lLower)
                                {
                                    // Follow the LUT up to the end, to find the highest number for this
                                    // label and then update the new looping variable to point here.
                                    int lTemp;
                                    int lTemp2;
                                    lTemp = lLabelLUT[lHigher];
                                    lTemp2 = lHigher;
                                    while (lTemp2 != lTemp)
                                    {
                                        lTemp2 = lTemp;
                                        lTemp = lLabelLUT[lTemp2];
                                    }

                                    // Root of the higher label.
                                    int A = lTemp2;

                                    lTemp = lLabelLUT[lLower];
                                    lTemp2 = lLower;

                                    while (lTemp2 != lTemp)
                                    {
                                        lTemp2 = lTemp;
                                        lTemp = lLabelLUT[lTemp2];
                                    }

                                    // Root of the lower label.
                                    int B = lTemp2;

                                    if (A > B)
                                    {
                                        lLabelLUT[A] = B;
                                    }
                                    else
                                    {
                                        lLabelLUT[B] = A;
                                    }

                                    lLabelLUT[lHigher] = lLower;
                                }
                            }
                        }
                        else
                        {
                            lIdentIndex[lHCol, lVRow] = lIdentIndex[lHCol - 1, lVRow];
                        }
                    }
                    else if (lIdentIndex[lHCol - 1, lVRow] != 0 || lIdentIndex[lHCol, lVRow - 1] != 0)
                    {
                        // If first one is zero, then the second one is not since they have diff values.
                        if (lIdentIndex[lHCol - 1, lVRow] != 0)
                        {
                            lIdentIndex[lHCol, lVRow] = lIdentIndex[lHCol - 1, lVRow];
                        }
                        else if (lIdentIndex[lHCol, lVRow - 1] != 0)
                        {
                            lIdentIndex[lHCol, lVRow] = lIdentIndex[lHCol, lVRow - 1];
                        }
                    }
                }
            }

            lLabelArea = new int[lNumLabels + 1];

            // Each label that is not a root is followed to the end of its chain and rewritten to
            // point directly at that root.
            for (int i = 1; i < lNumLabels + 1; i++)
            {
                if (lLabelLUT[i] != i)
                {
                    int lTemp = lLabelLUT[i];
                    int lTemp2 = i;

                    while (lTemp2 != lTemp)
                    {
                        lTemp2 = lTemp;
                        lTemp = lLabelLUT[lTemp2];
                    }

                    lLabelLUT[i] = lTemp;
                }
            }


            for (int y = 0; y < lHeight; y++)
            {
                for (int x = 0; x < lWidth; x++)
                {
                    int lValue = lIdentIndex[x, y];
                    // Entry 0 of the table is 0, so background pixels are skipped and keep label
                    // 0, and index 0 of lLabelArea stays 0.
                    if (lLabelLUT[lValue] > 0)
                    {
                        lIdentIndex[x, y] = lLabelLUT[lValue];
                        // Areas accumulate under root labels only, so merged labels add to a
                        // single count.
                        lLabelArea[lIdentIndex[x, y]]++;
                    }
                }
            }

            lBiggestArea = 0;
            lTotalArea = 0;

            prAreas.Clear();

            // Only regions above AREA_SIZE contribute to the total, the maximum and the area list.
            for (int i = 0; i < lNumLabels + 1; i++)
            {
                if (lLabelArea[i] > AREA_SIZE)
                {
                    lTotalArea += lLabelArea[i];

                    if (lLabelArea[i] > lBiggestArea)
                    {
                        lBiggestArea = lLabelArea[i];
                    }

                    prAreas.Add(lLabelArea[i]);
                }
            }

            prNumAreas = prAreas.Count;

            // Sorted copy in descending order; prAreas itself keeps label order.
            List<int> lSortedAreas = new List<int>(prAreas);
            lSortedAreas.Sort();
            lSortedAreas.Reverse();

            if (prNumAreas == 0)
            {
                prMedian = 0;
            }
            else if(prNumAreas % 2 == 0)
            {
                // An even count averages the two middle values with integer division, so 10, 6, 4,
                // 3 gives (6 + 4) / 2 = 5. An odd count takes the middle value, so 10, 5, 3 gives
                // 5.
                prMedian = (lSortedAreas[prNumAreas / 2 - 1] + lSortedAreas[prNumAreas / 2]) / 2;
            }
            else
            {
                prMedian = lSortedAreas[prNumAreas / 2];
            }

            // Integer average, or 0 when no region passes the size filter.
            prAvgSize = prNumAreas > 0 ? lTotalArea / prNumAreas : 0;
            prBiggestArea = lBiggestArea;
            // Percentage of all pixels covered by kept regions; for example, 18 pixels in a
            // 100x100 image give 0.18.
            prScore = ((double)lTotalArea) / ((double)(lWidth * lHeight)) * 100.0;

            // The label grid, label count and per-label areas, including regions too small to
            // count, go to the image processor. The returned list is the descending copy.
            return new ScratchStats(prImageProcessor.ReconstructBitmap(lIdentIndex, lWidth, lHeight, lNumLabels, lLabelArea), prNumAreas, prBiggestArea, prAvgSize, prScore, prMedian, lSortedAreas);
        }
    }
}
