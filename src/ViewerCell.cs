/*
 * Connects a Scene to a ViewerControl's drawing canvas and writes the plane, slice and mode labels
 * of that control. Attach clears the canvas, adds every scene object through AttachTo and records
 * the scene as ActiveScene; AttachScene does the same without changing ActiveScene, and Detach
 * removes the objects and then clears the canvas. The plane type starts as Transverse.
 */
using MelveVanRenderer;
using ViewerControlLayout;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ViewerControlLayout
{
    public class ViewerCell
    {
        private ViewerControl _viewerControl;
        private string SliceThicknessFormat = "SliceThickness: {0} mm";

        public ViewerCell(ViewerControl viewerControl)
        {
            PlanTypeIns = DicomPlanes.Transverse;
            _viewerControl = viewerControl;
        }

        public Scene ActiveScene
        {
            get;
            private set;
        }

        public DicomPlanes PlanTypeIns
        {
            get;
            private set;
        }

        public Canvas Host
        {
            get { return _viewerControl.DrawingArea; }

        }

        public Label SliceMode
        {
            get { return _viewerControl.SliceModeLabel; }
        }

        public Label SliceThickness
        {
            get { return _viewerControl.SliceThicknessLabel; }
        }

       
        //get Host_ViewPort_Size
        public Vector GetViewPort()
        {
            // Width comes from the rendered ActualWidth, height from the declared Height property.
            return new Vector(Host.ActualWidth, Host.Height);
        }
        public void Attach(Scene scene)
        {
            // Clearing first also removes elements that belong to no scene object; a null scene
            // leaves the canvas empty and ActiveScene null.
            Host.Children.Clear();

            if (scene != null)
            {
                foreach (var obj in scene.SceneObjList)
                {
                    obj.AttachTo(Host);
                }
            }

            ActiveScene = scene;
        }
        public void AttachScene(Scene scene)
        {
            Host.Children.Clear();

            if (scene != null)
            {
                foreach (var obj in scene.SceneObjList)
                {
                    obj.AttachTo(Host);
                }
            }

        }

        public void Detach(Scene scene)
        {
            if (scene != null)
            {
                foreach (var obj in scene.SceneObjList)
                {
                    obj.DetachFrom(Host);
                }
            }

            // Clearing afterwards removes anything the objects did not own.
            Host.Children.Clear();
        }

        public void SetPlaneType(DicomPlanes planeType)
        {
            // Stored before the control restyles its plane lines.
            PlanTypeIns = planeType;

            _viewerControl.SetPlaneLineStyle(planeType);
        }

        public void SetSliceThickness(double sliceThickness)
        {
            var sliceThicknessText = "";

            // Zero leaves the label empty; otherwise two decimals are shown, e.g. 2.5 becomes
            // "SliceThickness: 2.50 mm"; NaN or infinity makes Convert.ToDecimal throw
            // OverflowException.
            if (sliceThickness != 0)
            {
                sliceThicknessText = string.Format(SliceThicknessFormat, (string.IsNullOrEmpty(sliceThickness.ToString()) ? "0.00" : Convert.ToDecimal(sliceThickness).ToString("0.00")));
            }

            _viewerControl.SliceThicknessLabel.Content = (sliceThicknessText);


        }

        public void SetSliceMode(string sliceMode)
        {
            _viewerControl.SliceModeLabel.Content = sliceMode;
        }

        public void Set3dMode(string mode)
        {
            _viewerControl.ModeLabel.Content = mode;
        }

        public ViewerControl GetViewer()
        {
            return _viewerControl;
        }
    }
}
