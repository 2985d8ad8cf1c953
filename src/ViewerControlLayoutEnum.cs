namespace ViewerControlLayout
{
    /// <summary>
    /// Cross控件状态
    /// </summary>
    public enum CrossStatus
    {
        /// <summary>
        /// 定位
        /// </summary>
        Locate,
        /// <summary>
        /// 旋转
        /// </summary>
        Rotate, 
        /// <summary>
        /// 平行移动
        /// </summary>
        Move, 
        /// <summary>
        /// 正常未操作状态
        /// </summary>
        Normal,
    }
    #region Overlay
    /// <summary>
    /// The window/level drag updates fused cells only for tabs other than DTT_2D and DTT_FILM.
    /// </summary>
    public enum DisplayTabType
    {
        DTT_2D, // 2D文件
        DTT_3D, // 3D文件
        DTT_FILM, // 影像胶片
        DTT_AI, // 人工智能
        /// <summary>
        /// Sentinel meaning no tab type; keep it last so the earlier values keep their numbers.
        /// </summary>
        DTT_NONE,
    }
    // 1.Overlay布局类型
    public enum LayoutType
    {
        /// <summary>
        /// 1分屏布局
        /// </summary>
        LT_1X1,
        /// <summary>
        /// 4分屏布局
        /// </summary>
        LT_2X2,
        /// <summary>
        /// 9分屏布局
        /// </summary>
        LT_3X3,
        /// <summary>
        /// 16分屏布局
        /// </summary>
        LT_4X4,
        /// <summary>
        /// 自定义布局
        /// </summary>
        LT_CUSTOM
    }


    #endregion

    #region 3D
    /// <summary>
    /// 3D 显示模式
    /// </summary>
    public enum Volume3DType
    {
        /// <summary>
        /// 表面重建
        /// </summary>
        VRT,
        /// <summary>
        /// 多平面重建
        /// </summary>
        MPR,
        /// <summary>
        /// 拉直曲面重建
        /// </summary>
        CPR,
        /// <summary>
        /// 最大密度投影
        /// </summary>
        MIP,
        /// <summary>
        /// 最小密度投影
        /// </summary>
       MinIP,
        /// <summary>
        /// 表面阴影
        /// </summary>
       SSD,
        /// <summary>
        /// 横断面重建
        /// </summary>
        ESP,
        /// <summary>
        /// 容积再现成像
        /// </summary>
        PVR,
        /// <summary>
        /// No volume: the empty view
        /// </summary>
        None
    }

    #endregion
    /// <summary>
    /// DICOM信息显示一级角码方位
    /// </summary>
    public enum ShowOrHideCornerInfoEnum
    {
        /// <summary>
        /// 显示角码信息
        /// </summary>
        Show,
        /// <summary>
        /// 隐藏角码信息
        /// </summary>
        Hide
    }


}
