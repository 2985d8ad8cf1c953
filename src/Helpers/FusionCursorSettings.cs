using System.Windows.Input;
using ViewerControlLayout.Interactors;

namespace ViewerControlLayout.Helpers
{
    /// <summary>
    /// The cursor a fusion tool shows while it drags: move for pan, up-down for zoom, a cross for
    /// window/level, a hand for rotating the volume, the arrow otherwise.
    /// </summary>
    public static class FusionCursorSettings
    {
        public static Cursor CreateCursor(FusionInteractorMgr.InteractorType type)
        {
            switch (type)
            {
                case FusionInteractorMgr.InteractorType.IT_PAN:
                    return Cursors.SizeAll;
                case FusionInteractorMgr.InteractorType.IT_ZOOM:
                    return Cursors.SizeNS;
                case FusionInteractorMgr.InteractorType.IT_WWWL:
                    return Cursors.Cross;
                case FusionInteractorMgr.InteractorType.IT_3D:
                    return Cursors.Hand;
                default:
                    return Cursors.Arrow;
            }
        }
    }
}
