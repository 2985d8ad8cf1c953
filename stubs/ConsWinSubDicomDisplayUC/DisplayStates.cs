// Stand-in for the states and small types of the 2D DICOM display control library ConsWinSubDicomDisplayUC
// (also spelled CoreWinSubDicomDisplayUC): the mouse, click, operate and pixel states MyDicomRead takes,
// the records it hands back (RectanglePosition, Line), and UIDGenerator. Only the members callers use.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Windows;

namespace ConsWinSubDicomDisplayUC
{
    /// <summary>Mouse tool handed to MyDicomRead. The *State names (InteractorSelectorViewModel) are aliases of
    /// the names ViewControl3DViewModel sends for the same tool (IsCheckedX toggle → command → state).</summary>
    public enum MouseEventState
    {
        Default, Normal, DefaultPVR, AngleMeasure, AreaMeasure, DrawRect, DrawCircle, DrawAngle, DrawText,
        DrawPolygon, DrawPoint, Zoom, Move, WWWL, Rotate, MouseModeDroping, ELBDoubleClicked,
        ZoomLensState, ArrowState, TurnThePageState,
        BrowseState = Default, NormalState = Normal, WWWLState = WWWL, ZoomState = Zoom, PanState = Move,
        RotateState = Rotate, EllipseState = DrawCircle, LineState = AngleMeasure, PointState = DrawPoint,
        RectangleState = DrawRect, AngleState = DrawAngle, TextAnnotationState = DrawText,
        PolylineState = DrawPolygon, FreehandZeroState = AreaMeasure, DiretionState = DefaultPVR,
    }

    /// <summary>One-shot commands for MyDicomRead (combinable: ShowDICOMState | ShowFunctionState). The Event*
    /// names (Scene) and DeleteRoi/HideRoi (ViewControl3DViewModel) are aliases of the ELB_* commands that the
    /// layout extensions send for the same action.</summary>
    [Flags]
    public enum ClickEventState
    {
        None = 0, ShowDICOMState = 1, ShowFunctionState = 2, ShowOrHideTabelScaleInfo = 4, ShowOrHideLineScaleInfo = 8,
        ELB_Rotate_Left_90 = 16, ELB_Rotate_Right_90 = 32, ELB_Rotate_Right_180 = 64,
        ELB_Mirror_Vertical = 128, ELB_Mirror_Horizontal = 256, ELB_SingleClicked = 512, ELB_RemoveAll = 1024,
        EventReset = 2048, EventHideROI = 4096, EventSmoothSharperOneForIt = 8192, EventSmoothSharperTwoForIt = 16384,
        EventRotateLeft90 = ELB_Rotate_Left_90, EventRotateRight90 = ELB_Rotate_Right_90,
        EventRotate180 = ELB_Rotate_Right_180, EventInvertImage = ELB_SingleClicked,
        EventRemoveAll = ELB_RemoveAll, DeleteRoi = ELB_RemoveAll, HideRoi = EventHideROI,
    }

    /// <summary>The operation a drag does (also the cursor to show for it).</summary>
    public enum OperateState { None, Pan, Zoom, WindowLevel }

    /// <summary>Queued pixel filters: One smooths, Two sharpens.</summary>
    public enum UCPixelState { None, PixelSmoothOrSharper_One, PixelSmoothOrSharper_Two }

    /// <summary>Where the image a MyDicomRead shows comes from: DICOM pixels (windowed) or a ready bitmap.</summary>
    public enum DataFormats { Dicom, Bitmap }

    /// <summary>Raised when a drag operation on a MyDicomRead ends.</summary>
    public delegate void CompleteEvent(MyDicomRead sender, OperateState operation);

    /// <summary>An MPR cut rectangle drawn on the image, in image pixels.</summary>
    public class RectanglePosition
    {
        public int RectangleNumber { get; set; }
        public Rect Bounds { get; set; }
    }

    /// <summary>A numbered CPR line drawn on the image, its points in image pixels.</summary>
    public class Line
    {
        public int Number { get; set; }
        public bool IsBezier { get; set; }
        public List<Point> Points { get; } = new List<Point>();
    }

    /// <summary>A mouse drag in progress on a MyDicomRead.</summary>
    public class Touch
    {
        public Point Start { get; set; }
        public Point Last { get; set; }
        public OperateState Operation { get; set; }
    }

    /// <summary>DICOM UIDs under the UUID root 2.25.</summary>
    public class UIDGenerator
    {
        private static readonly UIDGenerator _instance = new UIDGenerator();
        public static UIDGenerator Instance() { return _instance; }

        public string NewDicomUID()
        {
            byte[] bytes = new byte[17];
            Guid.NewGuid().ToByteArray().CopyTo(bytes, 0);
            return "2.25." + new BigInteger(bytes);
        }
    }
}
