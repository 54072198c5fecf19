using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Imaging;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ScratchDetection
{
    /// <summary>
    /// Image helpers for the scratch check: blur, threshold selection, thresholding, and conversion
    /// between Bitmap and EfficientImage. EfficientImage pixels are indexed as image[column, row].
    /// </summary>
    class ImageProcessing
    {
        /// <summary>
        /// The lower bound never changes. DetectThreshold also uses it as the start of its search
        /// and as the marker that no lower edge has been found yet.
        /// </summary>
        readonly int THRESH_VAL_LOW = 120;  //Default lower threshold value
        /// <summary>
        /// DetectThreshold overwrites this value, so it must run before ThresholdImage for the
        /// computed band to apply.
        /// </summary>
        public int THRESH_VAL_HIGH = 200;   //Dafault upper threshold value
        private Bitmap currentThresholdImage; //Thresholded Image
        private Random random = new Random();   //Random for bitmap reconstruction
        public Bitmap GetThresholdImage { get { return currentThresholdImage; } }
        /// <summary>
        /// This is an integer approximation of a 5x5 Gaussian. It is symmetric, so the order of the
        /// k and l indices in the blur loop does not matter.
        /// </summary>
        private static int[,] prFiveByFiveKernel = new int[5, 5] { { 1, 4, 7, 4, 1 }, { 4, 16, 26, 16, 4 }, { 7, 26, 41, 26, 7 }, { 4, 16, 26, 16, 4 }, { 1, 4, 7, 4, 1 } };
        /// <summary>
        /// Dividing by the kernel sum keeps overall brightness: a flat area of 100 gives
        /// 100*273/273 = 100.
        /// </summary>
        private const int prFiveByFiveKernelSize = 273; //Sum of the 5x5 gaussian blur kernel elements
        /*
         * Threshold the image using a LOW and high threshold value. Sets all pixels
         * outside the threhsold values to white and the pixels within the threshold values
         * to black.
         */
        public void ThresholdImage(EfficientImage aImage, float aDPI)
        {
            // The border width scales with resolution. At 400 DPI it is 50 pixels; at 300 DPI it
            // is 37, because 37.5 is truncated.
            int borderOffset = (int) (aDPI / 8.0f); //Used to delete any noise that creeps in on the borders
            for (int i = 0; i < aImage.height; ++i)
            {
                for (int j = 0; j < aImage.width; ++j)
                {
                    // Pixels in the border strip are forced to white before thresholding, so they
                    // can never become marks.
                    if (j < borderOffset || i < borderOffset || j > (aImage.width-borderOffset) || i > (aImage.height-borderOffset))
                    {
                        aImage.image[j, i] = 255;
                        continue;
                    }

                    // The band is inverted: grey levels inside [low, high] become black marks, and
                    // anything darker or brighter becomes white background. The caller's image is
                    // changed in place.
                    if (aImage.image[j, i] < THRESH_VAL_LOW || aImage.image[j, i] > THRESH_VAL_HIGH)
                    {
                        aImage.image[j, i] = 255;
                    }
                    else
                    {
                        aImage.image[j, i] = 0;
                    }
                }
            }

            // The previous preview is disposed before it is replaced, because each Bitmap holds
            // unmanaged GDI+ memory.
            if (currentThresholdImage != null)
            {
                currentThresholdImage.Dispose();
            }

            currentThresholdImage = ReconstructBitmap(EfficientImage.DeepCopy(aImage));
        }

        /*
         * Applies a gaussian blur on the given image to smooth out noise that would otherwise
         * interfere with our and the readers's processing of the image.
         */
        public EfficientImage GuassianBlur(EfficientImage aImage)
        {
            // The blur starts from a copy so the two-pixel frame the kernel cannot reach keeps its
            // original values. The source is only read, so every output pixel is built from
            // unblurred neighbours.
            EfficientImage blurredImage = EfficientImage.DeepCopy(aImage);
            for (int i = 2; i < aImage.height-2; ++i)
            {
                for (int j = 2; j < aImage.width-2; ++j)
                {
                    int blurredPixel = 0;
                    for (int k = -2; k <= 2; ++k)
                    {
                        for (int l = -2; l <= 2; ++l)
                        {
                            blurredPixel += aImage.image[j + k, i + l] * prFiveByFiveKernel[k + 2, l + 2];
                        }
                    }
                    // Integer division truncates: a weighted sum of 27299 gives 99, not 100.
                    blurredPixel /= prFiveByFiveKernelSize;
                    
                    if (blurredPixel > 255)
                    {
                        blurredPixel = 255;
                    }

                    blurredImage.image[j, i] = Convert.ToByte(blurredPixel);
                }
            }

            return blurredImage;
        }

        /*
         * Algorithm that determines the high and low threshold values to be used
         * during image thresholding.
         */
        public void DetectThreshold(EfficientImage pInImage, Boolean aBlurred)
        {
            int[] histogramArray = new int[256];
            int k = 0;
            Array.Clear(histogramArray, 0, 255);

            //Create histogram
            for (int i = 0; i < pInImage.height; ++i)
            {
                for (int j = 0; j < pInImage.width; ++j)
                {
                    // There is one bin per grey level, so 256 entries cover every byte value.
                    histogramArray[pInImage.image[j, i]]++; //Update the histogram
                }
            }

            // If no dense run of grey levels is found, the lower bound stays at 120.
            int threshLow = THRESH_VAL_LOW;
            int threshHigh = 255;

            int slopeHigh = THRESH_VAL_LOW;
            int max;
            for (k = THRESH_VAL_LOW; k < 255; k++)
            {
                if (histogramArray[k] > histogramArray[slopeHigh])
                {
                    slopeHigh = k;
                }
                // The lower edge is the first level from 120 up where both this bin and the next
                // hold more than 1000 pixels. A single-bin spike does not qualify.
                if (histogramArray[k] > 1000 && threshLow == THRESH_VAL_LOW)
                {
                    if (histogramArray[k + 1] <= 1000)
                        continue;

                    threshLow = k;
                }
                if (threshLow != THRESH_VAL_LOW && histogramArray[k] < 1000)
                {
                    threshHigh = k;
                    break;
                }
            }

            // This totals levels 20 to 254. Near-black levels below 20 are left out of the count
            // used for the percentile.
            max = 0;
            for (k = 20; k < 255; ++k)
            {
                max += histogramArray[k];
            }

            // Two percent of that total, for example 10000 when 500000 pixels are counted.
            int k98 = (max * 2) / 100; //2% of the total
            int j98 = 255;
            max = 0;
            // Walking down from level 249, bins are summed until more than 2% of the total lies at
            // or above the current level. j98 is that level, roughly the 98th percentile.
            for (k = 250; k > 0; --k)
            {
                max += histogramArray[k - 1];
                if (max > k98)
                {
                    j98 = k - 1;
                    break;
                }
            }

            // The upper bound sits 30% of the way from the lower edge to j98. With low 130 and j98
            // 230, it is 130 + (100*0.3) = 160.
            threshHigh = (int)((j98 - threshLow) * 0.3);
            THRESH_VAL_HIGH = threshLow + threshHigh;
        }

        /*
         * Reconstructs a bitmap image from the given efficient image.
         */
        public Bitmap ReconstructBitmap(EfficientImage aInImage)
        {
            // Grey values are written as three equal bytes per pixel into a 24-bit bitmap.
            Bitmap outBitmap = new Bitmap(aInImage.width, aInImage.height, PixelFormat.Format24bppRgb);
            BitmapData outBitmapData = outBitmap.LockBits(new Rectangle(0, 0, aInImage.width, aInImage.height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb );
            
            try
            {
                //Reate the resulting image
                IntPtr outBitmapPtr = outBitmapData.Scan0;
                // Rows of a 24bpp bitmap are padded to a multiple of 4 bytes. Width 101 gives 303
                // bytes plus 1 byte of padding; width 100 gives 300 bytes and no padding.
                int offset = 4 - ((aInImage.width * 3) % 4);
                if (offset == 4)
                {
                    offset = 0;
                }

                int outBitmapBytes = ((aInImage.width * 3) + offset) * aInImage.height;
                byte[] outRgbValues = new byte[outBitmapBytes];

                //Reconstruct the image
                for (int i = 0; i < aInImage.height; ++i)
                {
                    for (int j = 0; j < aInImage.width; ++j)
                    {
                        // The row start includes the padding of every row above it.
                        int k = (i * aInImage.width * 3) + (i * offset) + (j * 3);
                        outRgbValues[k] = aInImage.image[j, i];
                        outRgbValues[k + 1] = aInImage.image[j, i];
                        outRgbValues[k + 2] = aInImage.image[j, i];
                    }
                }

                Marshal.Copy(outRgbValues, 0, outBitmapPtr, outBitmapBytes); //Convert output image byte array to pointer and update output bitmap
            }
            finally
            {
                // UnlockBits runs even if the copy throws, so the bitmap is not left locked.
                outBitmap.UnlockBits(outBitmapData);
            }

            return outBitmap;
        }

        /*
         * Method to convert the given bitmap to an efficient image. Used to convert the reader's
         * output from bitmap to an image we can use.
         */
        public EfficientImage GetUnsafeBitmap(Bitmap pInBitmap)
        {
            int width = pInBitmap.Width;            //Image Width
            int height = pInBitmap.Height;          //Image height

            byte[,] pixelMatrix = new byte[width, height];  //Our final output
            // The bitmap is locked in its own format, so the raw bytes are read without
            // conversion.
            BitmapData bitmapData = pInBitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, pInBitmap.PixelFormat); //Locks the bits so we can deal directly with the memory done to improve performance massivly

            int pixelSize = 0;  //Pixel size
            switch (pInBitmap.PixelFormat)
            {
                case PixelFormat.Format8bppIndexed:
                    pixelSize = 1;
                    break;
                case PixelFormat.Format24bppRgb:
                    pixelSize = 3;
                    break;
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppPArgb:
                    pixelSize = 4;
                    break;
                default:
                    break;
            }

            try
            {
                IntPtr ptrFirstPixel = bitmapData.Scan0; //Set pointer to start in memory of the bitmap
                int bytes = (bitmapData.Stride * height); //Find amount of bytes required by the bitmap based on the stride and height
                byte[] rgbValues = new byte[bytes];     //Create a pixel array
                int offset = bitmapData.Stride - (width * pixelSize);    //Find the offset between padding added by .NET

                Marshal.Copy(ptrFirstPixel, rgbValues, 0, bytes); //Copy the bits from the bitmap into the pixel array

                //Convert the bitmap into our processable data
                for (int i = 0; i < height; ++i)
                {
                    for (int j = 0; j < width; ++j)
                    {
                        // width*pixelSize + offset equals the stride, so this index is row*stride
                        // + column*pixelSize.
                        int value = ((i * ((width * pixelSize) + offset)) + (j * pixelSize)); //Find position in the source bitmap array
                        
                        if (pixelSize == 1)
                        {
                            //If the bitmap is 8bppIndexed then it is a binary image, no
                            //need to convert to greyscale
                            pixelMatrix[j, i] = rgbValues[value];
                        }
                        else
                        {
                            //Convert from RGB to Greyscale
                            int val = (int)(0.07f * rgbValues[value] + 0.71f * rgbValues[value+1] + 0.21f * rgbValues[value+2]);
                            // GDI+ stores pixel bytes as blue, green, red, so blue is weighted
                            // 0.07 and red 0.21. The weights sum to 0.99, so white gives 252 and
                            // always fits a byte.
                            pixelMatrix[j, i] = (byte)val;
                        }
                    }
                }
            }
            finally
            {
                // The unlock sits in finally, so the source bitmap is released even if the copy
                // fails.
                pInBitmap.UnlockBits(bitmapData);
            }

            return new EfficientImage(width, height, pixelMatrix);
        }

        //Used to generate random colors for bitmap reconstruction
        private Color GetRandomColor()
        {
            // The upper bound of Random.Next is exclusive, so each channel is 0 to 254. A
            // component colour is therefore never pure white, the background colour.
            int red = random.Next(0, 255);
            int green = random.Next(0, 255);
            int blue = random.Next(0, 255);
            return Color.FromArgb(red, green, blue);
        }

        /*
         * Same bitmap reconstrcution as above but a little bit different to account for
         * the connected component analysis results.
         */
        public Bitmap ReconstructBitmap(int[,] aImage, int aWidth, int aHeight, int aNumAreas, int[] aStats)
        {
            // Label n is painted with colorList[n], and index 0 is background. The list must end
            // with aNumAreas+1 entries, and aStats must be indexed by label.
            List<Color> colorList = new List<Color>(); 
            colorList.Add(Color.White); //Defulat color for background

            /*
             * Assignment of random colour for each area index. Areas less than certain size are ignored.
             * The size of the components is given in the contour information.
             */

            for (int i = 1; i < aNumAreas + 1; ++i)
            {
                // The problem with this is, it is very possible for a scratch to only have two pixels and 
                // this will discard those pixels from the image
                if (aStats[i] <= ConnectedComponents.AREA_SIZE)
                {
                    colorList.Add(Color.White);
                    continue;
                }

                colorList.Add(GetRandomColor());
            }

            Bitmap outBitmap = new Bitmap(aWidth, aHeight, PixelFormat.Format24bppRgb);
            BitmapData bitmapData = outBitmap.LockBits(new Rectangle(0, 0, aWidth, aHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

            try
            {
                IntPtr bitmapPtr = bitmapData.Scan0;
                int offset = 4 - ((aWidth * 3) % 4);
                if (offset == 4)
                {
                    offset = 0;
                }

                int bytes = ((aWidth * 3) + offset) * aHeight;
                byte[] rgbValues = new byte[bytes];

                for (int i = 0; i < aHeight; ++i)
                {
                    for (int j = 0; j < aWidth; ++j)
                    {
                        // Every label in aImage must lie between 0 and aNumAreas, or this lookup
                        // throws.
                        Color rgbValue = colorList[aImage[j, i]];
                        int value = (i * aWidth * 3) + (i * offset) + (j * 3);
                        // 24bpp pixel bytes are stored in blue, green, red order.
                        rgbValues[value] = rgbValue.B;
                        rgbValues[value + 1] = rgbValue.G;
                        rgbValues[value + 2] = rgbValue.R;
                    }
                }

                Marshal.Copy(rgbValues, 0, bitmapPtr, bytes); //Convert output image byte array to pointer and unlock the bitmap
            }
            finally
            {
                outBitmap.UnlockBits(bitmapData);
            }

            return outBitmap;
        }

        /// <summary>
        /// Stacks two 8bpp indexed images vertically, top above bottom, into one image as wide as
        /// the wider input. Any other pixel format returns null.
        /// </summary>
        public Bitmap StackUnsafeBitmap(Bitmap pTopBitmap, Bitmap pBottomBitmap)
        {
            if (pTopBitmap.PixelFormat != PixelFormat.Format8bppIndexed || pBottomBitmap.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                return null;
            }

            int topWidth = pTopBitmap.Width; //Image Width
            int topHeight = pTopBitmap.Height; //Image Height
            int bottomWidth = pBottomBitmap.Width;
            int bottomHeight = pBottomBitmap.Height;

            BitmapData topBitmapData = pTopBitmap.LockBits(new Rectangle(0, 0, topWidth, topHeight), ImageLockMode.ReadOnly, pTopBitmap.PixelFormat); //Locks the bits so we can deal directly with the memory done to improve performance massivly
            BitmapData bottomBitmapData = pBottomBitmap.LockBits(new Rectangle(0, 0, bottomWidth, bottomHeight), ImageLockMode.ReadOnly, pBottomBitmap.PixelFormat);

            int outWidth = topWidth;
            int topStride = topBitmapData.Stride;

            int outHeight = topHeight + bottomHeight;

            if (bottomWidth > outWidth)
            {
                outWidth = bottomWidth;
                topStride = bottomBitmapData.Stride;
            }

            Bitmap outBitmap = new Bitmap(outWidth, outHeight, PixelFormat.Format8bppIndexed);
            // Only the top image's palette is used, so both inputs are expected to share one.
            outBitmap.Palette = pTopBitmap.Palette;

            BitmapData outBitmapData = outBitmap.LockBits(new Rectangle(0, 0, outWidth, outHeight), ImageLockMode.WriteOnly, pTopBitmap.PixelFormat);
            int outStride = outBitmapData.Stride;

            try
            {
                int outBitmapBytes = topStride * outHeight;
                byte[] outRgbValues = new byte[outBitmapBytes];

                IntPtr ptr = topBitmapData.Scan0;

                int oldOutsidePtr = 0;
                byte[] tempArray = new byte[outWidth];
                for (int i = 0; i < topHeight; ++i)
                {
                    // Only the image's own width is copied from each row. Source padding is
                    // skipped by advancing the pointer by the source stride.
                    Marshal.Copy(ptr, tempArray, 0, topWidth);
                    tempArray.CopyTo(outRgbValues, oldOutsidePtr);
                    ptr += topBitmapData.Stride; //Increment the Pointer
                    // The destination advances by the output stride, so each source row starts at
                    // the beginning of an output row.
                    oldOutsidePtr += outStride;
                }

                ptr = bottomBitmapData.Scan0;
                Array.Clear(tempArray, 0, tempArray.Length);
                for (int i = 0; i < bottomHeight; ++i)
                {
                    Marshal.Copy(ptr, tempArray, 0, bottomWidth);
                    tempArray.CopyTo(outRgbValues, oldOutsidePtr);
                    ptr += bottomBitmapData.Stride; //Increment the Pointer
                    oldOutsidePtr += outStride;
                }

                ptr = outBitmapData.Scan0;
                Marshal.Copy(outRgbValues, 0, ptr, outBitmapBytes); //Convert output image byte array to pointer and update unsafe bitmap.
            }
            finally
            {
                // All three locks are released even if a copy throws.
                pTopBitmap.UnlockBits(topBitmapData);
                pBottomBitmap.UnlockBits(bottomBitmapData);
                outBitmap.UnlockBits(outBitmapData);
            }

            return outBitmap;
        }
    }
}
