/*
 * Keeps one MouseEventState and shows it as a set of bool properties, one per toolbar option, so
 * each option can be bound as a checked state. Each bool getter and setter passes its own name,
 * through CallerMemberName, into CheckInteractor or SetInteractor, which look up the matching
 * state in _map. Writing any option changes CurrentInteractor, whose setter then raises a change
 * notification for every mapped name, so all bound options refresh together. The constructor must
 * fill _map before any option is read or written, because a name missing from _map makes the
 * lookup throw KeyNotFoundException.
 */
using ConsWinSubDicomDisplayUC;
using Melvevan.WS.Model.Mvvm;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ViewerControlLayout
{
    public class InteractorSelectorViewModel : BindableObject
    {
        /// <summary>
        /// Holds the default value of MouseEventState until something first sets it; the
        /// constructor does not set it.
        /// </summary>
        private MouseEventState _currentInteractor;

        public MouseEventState CurrentInteractor
        {
            get => _currentInteractor;
            set
            {
                // Skipping equal values avoids a burst of notifications, one per key in _map, when
                // a binding writes back the state already held.
                if (_currentInteractor != value)
                {
                    _currentInteractor = value;
                    UpdateCheckedState();
                }
            }
        }

        /// <summary>
        /// Keys are property names of this class and values may repeat, so several names can map to
        /// one state.
        /// </summary>
        private readonly Dictionary<string, MouseEventState> _map = new Dictionary<string, MouseEventState>();

        public InteractorSelectorViewModel()
        {
            _map.Add(nameof(IsCheckedDefault), MouseEventState.BrowseState);       //无状态
            _map.Add(nameof(IsCheckedWWWL), MouseEventState.WWWLState);            //窗宽窗位
            _map.Add(nameof(IsCheckedZoom), MouseEventState.ZoomState);            //放大
            _map.Add(nameof(IsCheckedEllipse), MouseEventState.EllipseState);      //椭圆
            _map.Add(nameof(IsCheckedLine), MouseEventState.LineState);            //直线
            _map.Add(nameof(IsCheckedPoint), MouseEventState.PointState);          //点
            _map.Add(nameof(IsCheckedRect), MouseEventState.RectangleState);       //矩形
            _map.Add(nameof(IsCheckedRotate), MouseEventState.RotateState);        //旋转
            _map.Add(nameof(IsCheckedPan), MouseEventState.PanState);              //漫游
            _map.Add(nameof(IsCheckedAngle), MouseEventState.AngleState);          //角度
            _map.Add(nameof(IsCheckedText), MouseEventState.TextAnnotationState);  //文本 
            _map.Add(nameof(IsCheckedZoomLens), MouseEventState.ZoomLensState);    //放大镜 
            _map.Add(nameof(IsCheckedPolyline), MouseEventState.PolylineState);    //多边形线    
            _map.Add(nameof(IsCheckedFreehand), MouseEventState.FreehandZeroState);//自由手绘 
            _map.Add(nameof(IsCheckedArrow), MouseEventState.ArrowState);          //箭头
            _map.Add(nameof(IsCheckedDiretion), MouseEventState.DiretionState);    //方位
            _map.Add(nameof(IsCheckedNormal), MouseEventState.NormalState);        //正常
            _map.Add(nameof(IsCheckedTurnThePage), MouseEventState.TurnThePageState);        //翻页
            // Circle, Polygon and Curve reuse the states of Ellipse, Polyline and Freehand. While
            // one of those states is current, both properties of its pair read true; for example,
            // setting IsCheckedCircle to true makes IsCheckedEllipse read true as well.
            _map.Add(nameof(IsCheckedCircle), MouseEventState.EllipseState);       //圆
            _map.Add(nameof(IsCheckedPolygon), MouseEventState.PolylineState);     //多边形
            _map.Add(nameof(IsCheckedCurve), MouseEventState.FreehandZeroState);   //曲线
        }

        /// <summary>
        /// The compiler fills propertyName with the calling property's name, so this works only
        /// when called directly from a property setter whose name is a key of _map.
        /// </summary>
        private void SetInteractor(bool value, [CallerMemberName] string propertyName=null)
        {
            if (value)
            {
                CurrentInteractor = _map[propertyName];
            }
            else
            {
                // Unchecking any option, not just the current one, falls back to BrowseState,
                // which makes IsCheckedDefault read true. Clearing IsCheckedDefault itself also
                // leaves BrowseState in place, so that option cannot be unchecked this way.
                CurrentInteractor = MouseEventState.BrowseState;
            }
        }

        /// <summary>
        /// An option reads as checked exactly when its mapped state equals CurrentInteractor; the
        /// comparison is by state, not by name.
        /// </summary>
        private bool CheckInteractor([CallerMemberName] string propertyName = null)
        {
            return CurrentInteractor == _map[propertyName];
        }

        public bool IsCheckedDefault
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedWWWL
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedZoom
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedEllipse
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedLine
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedPoint 
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedCircle
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedRect
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedRotate
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedPan
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedAngle
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedText
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedZoomLens
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedPolyline
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedPolygon
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedFreehand
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedCurve
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        public bool IsCheckedArrow
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }
        public bool IsCheckedDiretion
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }
        public bool IsCheckedNormal
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }
        public bool IsCheckedTurnThePage
        {
            get { return CheckInteractor(); }
            set { SetInteractor(value); }
        }

        private void UpdateCheckedState()
        {
            foreach (var key in _map.Keys)
            {
                // Every key is raised, not just the old and new option, because any number of
                // names can share the old or the new state; with 21 keys, each change sends 21
                // notifications.
                RaisePropertyChanged(key);
            }
        }
    }
}
