namespace ScratchDetection
{
    /// <summary>
    /// A grey-level image held as a plain byte matrix, indexed image[column, row].
    /// </summary>
    class EfficientImage
    {
        public int width;
        public int height;
        public byte[,] image;

        public EfficientImage(int aWidth, int aHeight, byte[,] aImage)
        {
            width = aWidth;
            height = aHeight;
            image = aImage;
        }

        public static EfficientImage DeepCopy(EfficientImage aImage)
        {
            return new EfficientImage(aImage.width, aImage.height, (byte[,])aImage.image.Clone());
        }
    }
}
