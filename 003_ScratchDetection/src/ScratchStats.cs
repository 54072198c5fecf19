/*
 * Holds the results of one labelling run: the rebuilt bitmap, region count, biggest, average and
 * median sizes, the coverage percentage, and the region areas, which ConnectedComponents.Run
 * passes in descending order.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ScratchDetection
{
    class ScratchStats
    {
        public Bitmap puImage;
        public int puNumAreas;
        public int puBiggestArea;
        public int puAvgSize;
        public double puScore;
        public int puMedian;
        public List<int> puAreas;

        public ScratchStats(Bitmap aImage, int aNumAreas, int aBiggestArea, int aAvgSize, double aScore, int aMedian, List<int> aAreas)
        {
            puImage = aImage;
            puNumAreas = aNumAreas;
            puBiggestArea = aBiggestArea;
            puAvgSize = aAvgSize;
            puScore = aScore;
            puMedian = aMedian;
            puAreas = aAreas;
        }
    }
}
