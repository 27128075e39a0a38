using System.Drawing.Drawing2D;

namespace HouseClient
{
    /// <summary>图标在图形中位置</summary>
    public enum ImagePosition
    {
        /// <summary>左上角  </summary>
        TopLeft = 0x0,
        /// <summary>左下角  </summary>
        BottomLeft = 0x1,
        /// <summary>右下角  </summary>
        BottomRight = 0x2,
        /// <summary>右上角  </summary>
        TopRigth = 0x3
    }
    /// <summary>文字位置</summary>
    public enum StringPosition
    {
        /// <summary>文字在左上角  </summary>
        TopLeft = 0x0,
        /// <summary>文字在左下角  </summary>
        BottomLeft = 0x1
    }
}
