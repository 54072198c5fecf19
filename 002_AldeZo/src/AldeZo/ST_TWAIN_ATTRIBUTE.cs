/*
 * TWAIN scan attributes: brightness, contrast, gamma, threshold and rotation. Int flags cover auto
 * rotate, crop and deskew, and a nested struct holds blank page removal.
 */
namespace AldeZo;

public struct ST_TWAIN_ATTRIBUTE
{
    public int nBrightness;
    public int nContrast;
    public double fGamma;
    public int nThreshold;
    public int nRotate;
    public int fEnableAutoRotate;
    public int fEnableAutoCrop;
    public int fEnableAutoDeskew;
    public _RemoveBlankPage RemoveBlankPage;
    public struct _RemoveBlankPage
    {
        public int nEnable;
        public int nSensitivity;
    };
};
