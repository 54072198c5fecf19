/*
 * Lists three camera brightness methods, numbered 0 to 2.
 */
namespace AviCore
{
    #region wrapper define

    /// <summary>
    /// 相机图像源白平衡
    /// </summary>
    public enum ENUM_AUTOBRIGHTNESS_METHOD
    {
        //OCR、PDF、Copy保持现有的方式，使用相机默认的白平衡
        //身份证复印，按自动拍照，用相机默认白平衡，不要流程作特殊处理
        AVIWRAPPERIP_AUTOBRIGHTNESS_METHOD_AUTOEXPOSURE = 0,
        /// <summary>
        /// RGB and LAB take the values 1 and 2 by implicit numbering.
        /// </summary>
        AVIWRAPPERIP_AUTOBRIGHTNESS_METHOD_RGB,
        AVIWRAPPERIP_AUTOBRIGHTNESS_METHOD_LAB,
    }

    #endregion

}
