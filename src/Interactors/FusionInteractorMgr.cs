using System.Collections.Generic;
using System.Windows.Controls;

namespace ViewerControlLayout.Interactors
{
    /// <summary>
    /// The tools of one fusion cell and the one whose handlers are hooked to the cell canvas.
    /// </summary>
    public class FusionInteractorMgr
    {
        /// <summary>
        /// The 2D tools lie between IT_NONE and IT_3D; FusionLayoutMgr.ChangeInteractor relies on
        /// that order.
        /// </summary>
        public enum InteractorType
        {
            IT_NONE,
            IT_DEFAULT,
            IT_PAN,
            IT_ZOOM,
            IT_WWWL,
            IT_ANGLE,
            IT_ARROW,
            IT_CIRCLE,
            IT_ELLIPSE,
            IT_POINT,
            IT_POLYGON,
            IT_POLYLINE,
            IT_RECTANGLE,
            IT_TEXT,
            IT_THRESHOLD,
            IT_3D,
        }

        /// <summary>
        /// One tool instance per type, filled by InteractorMgrExtension.
        /// </summary>
        public Dictionary<InteractorType, FusionInteractor> interactorDic = new Dictionary<InteractorType, FusionInteractor>();

        private FusionInteractor _currentInteractor;
        private Canvas _currentCanvas;

        public FusionInteractor GetCurrentInteractor()
        {
            return _currentInteractor;
        }

        /// <summary>
        /// Unhooks the previous tool from the canvas it was hooked to and hooks the tool of this
        /// type to the given canvas. A type with no tool in the table leaves the canvas with none.
        /// </summary>
        public void SetCurrentInteractor(InteractorType type, Canvas canvas)
        {
            if (_currentInteractor != null && _currentCanvas != null)
            {
                _currentCanvas.MouseLeftButtonDown -= _currentInteractor.WorkSpace_MouseLeftButtonDown;
                _currentCanvas.MouseLeftButtonUp -= _currentInteractor.WorkSpace_MouseLeftButtonUp;
                _currentCanvas.MouseMove -= _currentInteractor.WorkSpace_MouseMove;
                _currentCanvas.MouseWheel -= _currentInteractor.WorkSpace_MouseWheel;
                _currentCanvas.MouseDown -= _currentInteractor.WorkSpace_MouseDown;
            }

            interactorDic.TryGetValue(type, out _currentInteractor);
            _currentCanvas = canvas;
            if (_currentInteractor != null && _currentCanvas != null)
            {
                _currentCanvas.MouseLeftButtonDown += _currentInteractor.WorkSpace_MouseLeftButtonDown;
                _currentCanvas.MouseLeftButtonUp += _currentInteractor.WorkSpace_MouseLeftButtonUp;
                _currentCanvas.MouseMove += _currentInteractor.WorkSpace_MouseMove;
                _currentCanvas.MouseWheel += _currentInteractor.WorkSpace_MouseWheel;
                _currentCanvas.MouseDown += _currentInteractor.WorkSpace_MouseDown;
            }
        }
    }
}
