using ConsWinSubDicomDisplayUC;
using System.Windows.Input;

namespace ViewerControlLayout.Helper
{
    /// <summary>
    /// The cursor shown while a drag does an operation: move for pan, up-down for zoom, a cross for
    /// window/level, the arrow otherwise.
    /// </summary>
    public static class CursorSettings
    {
        public static Cursor CreateCursor(OperateState state)
        {
            switch (state)
            {
                case OperateState.Pan:
                    return Cursors.SizeAll;
                case OperateState.Zoom:
                    return Cursors.SizeNS;
                case OperateState.WindowLevel:
                    return Cursors.Cross;
                default:
                    return Cursors.Arrow;
            }
        }
    }
}
