/*
 * For each TWAIN setting, reports whether it is supported and its value or enable state. Each
 * setting is a small nested struct stored inline in declaration order, so that order fixes the
 * layout.
 */
namespace AldeZo;

public struct ST_TWAIN_CAPABILITY
{
    public _Brightness Brightness;
    public _Contrast Contrast;
    public _Gamma Gamma;
    public _Threshold Threshold;
    public _Rotate Rotate;
    public _AutoRotate AutoRotate;
    public _AutoCrop AutoCrop;
    public _AutoDeskew AutoDeskew;
    public _RemoveBlankPage RemoveBlankPage;
    public _MultiFeedDetect MultiFeedDetect;
    /// <summary>
    /// Each nested struct starts with an int fSupported flag, four bytes wide, followed by that
    /// setting's value.
    /// </summary>
    public struct _Brightness
    {
        public int fSupported;
        public int nValue;
    };
    public struct _Contrast
    {
        public int fSupported;
        public int nValue;
    };
    /// <summary>
    /// Gamma holds a double, so under default packing four bytes of padding follow fSupported, and
    /// this member is wider than the others.
    /// </summary>
    public struct _Gamma
    {
        public int fSupported;
        public double fValue;
    };
    public struct _Threshold
    {
        public int fSupported;
        public int nValue;
    };
    public struct _Rotate
    {
        public int fSupported;
        public int nValue;
    };
    public struct _AutoRotate
    {
        public int fSupported;
        public int nEnable;
    };
    public struct _AutoCrop
    {
        public int fSupported;
        public int nEnable;
    };
    public struct _AutoDeskew
    {
        public int fSupported;
        public int nEnable;
    };
    /// <summary>
    /// Blank page removal adds a sensitivity value besides its enable flag.
    /// </summary>
    public struct _RemoveBlankPage
    {
        public int fSupported;
        public int nEnable;
        public int nSensitivity;
    };
    public struct _MultiFeedDetect
    {
        public int fSupported;
        public int nEnable;
    };
};
