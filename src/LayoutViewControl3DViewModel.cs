using Autofac;
using ConsWinSubDicomDisplayUC;
using Dicom;
using MelveVanRenderer;
using Melvevan.WS.Service;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using ViewerControlLayout.Events;
using Point = System.Windows.Point;

namespace ViewerControlLayout
{
    /// <summary>
    /// The 3D viewer's layout: one volume cell (plane NONE) and the transverse, sagittal and coronal
    /// cells. It reads a folder's series into a renderer volume, renders the volume cell in the
    /// chosen view type, reformats the planes, the MPR cut rectangles and the CPR lines, cuts the
    /// VRT with drawn masks and saves the reformatted series.
    /// </summary>
    public class LayoutViewControl3DViewModel : LayoutViewControlViewModel
    {
        private const int FrameSize = 512;
        private static readonly DicomPlanes[] CellPlanes = { DicomPlanes.NONE, DicomPlanes.Axial, DicomPlanes.Sagittal, DicomPlanes.Coronal };

        private Volume _volume;
        private IVrtLUT _lut;
        private bool _isLinkage;
        private bool _isLightOn;
        private bool _canDrawMask;
        private bool _isInternaAreaCutting = true;
        private Polyline _maskLine;
        /// <summary>
        /// The cut masks in the order drawn, each with the view rotation it was drawn in.
        /// </summary>
        private readonly List<Tuple<byte[], float[]>> _masks = new List<Tuple<byte[], float[]>>();
        private readonly Dictionary<DicomPlanes, int> _planeIndex = new Dictionary<DicomPlanes, int>();
        private readonly Dictionary<DicomPlanes, Size> _planeSize = new Dictionary<DicomPlanes, Size>();
        private readonly Dictionary<DicomPlanes, Action<IEnumerable<Point>>> _cprCallbacks = new Dictionary<DicomPlanes, Action<IEnumerable<Point>>>();
        /// <summary>
        /// The drawn height in mm of each MPR rectangle, which the slices are spread over.
        /// </summary>
        private readonly Dictionary<int, float> _mprExtents = new Dictionary<int, float>();
        private int _mprRectangleNumber;
        private int _mprPage = 1;
        private float _mprThickness = 0.5f;
        private float _cprThickness;
        private MprPixelData _cprData;
        private ImageBrush _pvrBrush;

        public LayoutViewControl3DViewModel(LayoutViewControl layoutView) : base(layoutView, DisplayTabType.DTT_3D)
        {
            LayoutView.PreviewMouseDown += (sender, e) => IsButtonPressed = true;
            LayoutView.PreviewMouseLeftButtonDown += LayoutView_MaskMouseDown;
            LayoutView.PreviewMouseMove += LayoutView_MaskMouseMove;
            LayoutView.PreviewMouseLeftButtonUp += LayoutView_MaskMouseUp;
            LayoutView.MouseWheel += LayoutView_MouseWheel;
            // The layout has no page scrollbar; GetCellSize takes its width off.
            LayoutView.SetScrollBarWidth(0);
            LayoutView.DisableScrollBar();
        }

        #region events
        public event EventHandler<Selected3DVolumeTypeChangedEventArgs> Selected3DVolumeTypeChanged;
        public event Action EventUpdateSliceNumber;
        public event Action EventUpdateSliceThickness;
        /// <summary>
        /// Raised when a drawn mask has been applied, which ends mask drawing.
        /// </summary>
        public event Action EventUpdateMaskState;
        public event Func<MPRRectangleListInfo> EventGetSelectedMPRRectangleListInfo;
        public event Func<CPRLineListInfo> EventGetSelectedCPRLineListInfo;
        /// <summary>
        /// Raised with the line number when a CPR line's points (transPoints) have changed.
        /// </summary>
        public event Action<int> EventUpdateCPRLine;
        #endregion

        #region properties
        public Volume3DType VolumeType { get; private set; } = Volume3DType.None;
        public IVolume Image3D { get; private set; }

        /// <summary>
        /// The rotations of the volume cell's 3D models, accumulated until ClearCameraTransform.
        /// </summary>
        public Transform3DGroup TransformGroup { get; private set; } = new Transform3DGroup();

        /// <summary>
        /// Pan and zoom act on every scene; the layout's border turns blue.
        /// </summary>
        public bool IsLinkage
        {
            get { return _isLinkage; }
            set
            {
                _isLinkage = value;
                if (value) LayoutView.SetLinkedBorder();
                else LayoutView.SetUnlinkedBorder();
            }
        }

        /// <summary>
        /// MPR: the distance in mm between the batch slices, and their count.
        /// </summary>
        public float Interval { get; set; } = 5f;
        public int SliceNumber { get; private set; } = 20;
        /// <summary>
        /// Set when moving a rectangle changed the slice count, which keeps the interval.
        /// </summary>
        public bool IsMoveAction { get; set; }
        /// <summary>
        /// Set by a button press in the layout; a CPR line is only started after one.
        /// </summary>
        public bool IsButtonPressed { get; set; }
        public int gCPRLineNumber { get; set; }
        public DicomPlanes gPlanTypeIns { get; set; }
        public DicomPlanes SelectedMprRectangle { get; set; }
        /// <summary>
        /// The current MPR cut rectangle, in mm of the volume.
        /// </summary>
        public MprRectangle rectangle { get; private set; }
        /// <summary>
        /// The current CPR line's points, in pixels of its plane's image.
        /// </summary>
        public List<Point> transPoints { get; private set; } = new List<Point>();

        private ViewerCell VolumeCell => ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.PlanTypeIns == DicomPlanes.NONE);
        private IEnumerable<ViewerCell> PlaneCells => ViewerLayoutMgr.DisplayedCells.Where(c => c.PlanTypeIns != DicomPlanes.NONE && c.ActiveScene != null);
        #endregion

        #region layout and loading
        /// <summary>
        /// Rebuilds the cells for row by col: the first is the volume cell, then the transverse,
        /// sagittal and coronal cells. A loaded volume is shown again in them.
        /// </summary>
        public void ChangeLayout(int row, int col, int displayedSceneIndex)
        {
            Size size = LayoutView.ActualWidth > 0 && LayoutView.ActualHeight > 0 ? LayoutView.GetCellSize(row, col) : Size.Empty;
            LayoutView.ResetLayout(row, col);
            ViewerLayoutMgr.DisplayedCells.Clear();
            // The slice labels go one under the other below the top-right corner text: two lines
            // of the default font, 4 px from the top.
            var corner = new MTextBlock();
            corner.Height = 4 + 2 * corner.FontSize * corner.FontFamily.LineSpacing;
            for (int i = 0; i < row * col; i++)
            {
                // Before the layout is measured its size is unknown, and the cells fill the grid.
                var viewer = size.Width > 0 && size.Height > 0 ? new ViewerControl(size) : new ViewerControl();
                LayoutView.AddView(viewer);
                var cell = ViewerLayoutMgr.CreateCell(viewer);
                cell.SetPlaneType(i < CellPlanes.Length ? CellPlanes[i] : DicomPlanes.NONE);
                // A plane cell's letters come from its image's cosines (ShowVolume); the volume cell
                // keeps the labels of its front view: H, F, R and L.
                viewer.OrientationA.Visibility = Visibility.Collapsed;
                viewer.OrientationP.Visibility = Visibility.Collapsed;
                foreach (var label in new[] { viewer.OrientationH, viewer.OrientationF, viewer.OrientationR, viewer.OrientationL })
                    label.Visibility = cell.PlanTypeIns == DicomPlanes.NONE ? Visibility.Visible : Visibility.Collapsed;
                // The cell's slider (SSD's surface value) takes the 20 px right of the drawing area, so L stays clear of it.
                viewer.OrientationL.Margin = new Thickness(0, 0, 20, 0);
                viewer.GetSlider().ValueChanged += (sender, e) => Slider_ValueChanged(cell, e.NewValue);
                viewer.GetScrMPR().ValueChanged += (sender, e) => DisplayMprPage((int)Math.Round(e.NewValue));
                // Only MPR shows the page bar.
                viewer.GetScrMPR().Visibility = Visibility.Collapsed;
                viewer.SetSliceLabelInfo(corner);

                // The viewport's light and a square that PVR shows the volume on go into one group,
                // whose models the rotation handlers turn.
                var visual = viewer.GetViewPort3D().Children.OfType<ModelVisual3D>().First();
                var brush = new ImageBrush();
                var models = new Model3DGroup();
                models.Children.Add((Model3D)visual.Content);
                models.Children.Add(new GeometryModel3D(new MeshGeometry3D
                {
                    Positions = new Point3DCollection { new Point3D(-1, -1, 0), new Point3D(1, -1, 0), new Point3D(1, 1, 0), new Point3D(-1, 1, 0) },
                    TextureCoordinates = new PointCollection { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) },
                    TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 },
                }, new DiffuseMaterial(brush)) { BackMaterial = new DiffuseMaterial(brush) });
                visual.Content = models;
                ((PerspectiveCamera)viewer.GetViewPort3D().Camera).Position = new Point3D(0, 0, 2.5);
                ((PerspectiveCamera)viewer.GetViewPort3D().Camera).LookDirection = new Vector3D(0, 0, -1);
                viewer.ShowOrHideViewport3D(false);
                if (i == 0)
                    _pvrBrush = brush;
            }
            ClearCameraTransform();
            if (_volume != null)
                ShowVolume(size);
        }

        /// <summary>
        /// Reads the folder's largest DICOM series (its subfolders included), builds the volume and
        /// shows it: the planes at their middle slices and the volume cell in the current type, then
        /// asks for VRT.
        /// </summary>
        public async Task InitializeAsync(IVrtLUT vrtLut, Dispatcher dispatcher, string path)
        {
            _lut = vrtLut;
            var series = await Task.Run(() => Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                .Select(OpenImage)
                .Where(f => f != null && f.Item2.Contains(DicomTag.PixelData))
                .GroupBy(f => f.Item2.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, ""))
                .OrderByDescending(g => g.Count()).FirstOrDefault()?.ToList());
            if (series == null || series.Count < BaseSettings.MinImageCountToShow3D)
            {
                LogManager.GetLogger("Reviewer").Error("No series of at least " + BaseSettings.MinImageCountToShow3D + " images in " + path);
                return;
            }

            string seriesUID = series[0].Item2.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, "");
            ViewerSceneMgr.ResetSeriesDicoms(seriesUID, series.Select(f => f.Item1).ToList());
            ImageCounts[seriesUID] = series.Count;
            SelectedSeriesInstanceUID = seriesUID;
            var volume = await Task.Run(() => new Volume(series.Select(f => f.Item2).ToList()));

            dispatcher.Invoke(() =>
            {
                _volume = volume;
                _mprExtents.Clear();
                _cprData = null;
                rectangle = null;
                _planeIndex.Clear();
                foreach (var plane in CellPlanes.Skip(1))
                    _planeIndex[plane] = MprPixelData.SliceCount(_volume, plane) / 2;
                _mprThickness = (float)_volume.SpacingZ;
                // The cells are made again at the size the layout now has, and show the volume.
                ChangeLayout(LayoutView.uniformGrid.Rows, LayoutView.uniformGrid.Columns, 0);
                ActiveViewerCell = PlaneCells.FirstOrDefault() ?? VolumeCell;
            });
            EventUpdateSliceThickness?.Invoke();
            Selected3DVolumeTypeChanged?.Invoke(this, new Selected3DVolumeTypeChangedEventArgs(Volume3DType.VRT));
        }

        /// <summary>
        /// A file with its dataset, or null when it is not a DICOM file.
        /// </summary>
        private static Tuple<string, DicomDataset> OpenImage(string file)
        {
            try
            {
                return Tuple.Create(file, DicomFile.Open(file).Dataset);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gives every cell a scene of the volume's middle image and shows the planes and the volume.
        /// </summary>
        private void ShowVolume(Size size)
        {
            if (!(size.Width > 0 && size.Height > 0))
                size = new Size(FrameSize, FrameSize);
            var scenes = new List<Scene>();
            foreach (var cell in ViewerLayoutMgr.DisplayedCells)
            {
                var scene = new Scene(size);
                scene.CreateMyDicomRead(_volume.Datasets[_volume.Depth / 2].Clone(), true);
                cell.Attach(scene);
                scenes.Add(scene);
                var plane = cell.PlanTypeIns;
                if (plane == DicomPlanes.NONE)
                    continue;
                SetSquarePixelSpacing(scene.GetSceneImage().imageDataSet);
                _cprCallbacks[plane] = points => ShowCprLine(plane, points.ToList());
                scene.AddDrawDirectionPointsCallback(points => ChangeEndoscopyDirection(plane, points.ToList()));
                scene.UpdateRectanglePositionCallback(position => ChangeMprRectangle(plane, position));
                scene.SetPositionInfoByOrientation(PlaneCosines(plane));
                ShowPlane(cell);
                var slider = cell.GetViewer().GetSlider();
                slider.Minimum = 0;
                slider.Maximum = MprPixelData.SliceCount(_volume, plane) - 1;
                slider.Value = _planeIndex[plane];
                cell.GetViewer().EnableSlider();
            }
            ViewerSceneMgr.SceneCollection = scenes;
            Image3D = CreateVolume(VolumeType);
            RefreshVolume();
            foreach (var cell in ViewerLayoutMgr.DisplayedCells)
                ResetCenterLines(cell);
        }

        /// <summary>
        /// The direction cosines of a plane image's rows, then its columns, in the patient frame, as
        /// MprPixelData.FromPlane cuts it: the slices' own for the transverse plane; the sagittal and
        /// coronal planes run down from the last slice. Empty when the images have no orientation.
        /// </summary>
        private double[] PlaneCosines(DicomPlanes plane)
        {
            var ds0 = _volume.Datasets[0];
            if (!ds0.Contains(DicomTag.ImageOrientationPatient))
                return new double[0];
            double[] o = ds0.GetValues<double>(DicomTag.ImageOrientationPatient);
            // Against the slice normal (rows x columns), along which the volume's slices are sorted.
            double[] down = { o[2] * o[4] - o[1] * o[5], o[0] * o[5] - o[2] * o[3], o[1] * o[3] - o[0] * o[4] };
            if (plane == DicomPlanes.Sagittal)
                return new[] { o[3], o[4], o[5], down[0], down[1], down[2] };
            if (plane == DicomPlanes.Coronal)
                return new[] { o[0], o[1], o[2], down[0], down[1], down[2] };
            return o;
        }

        /// <summary>
        /// A reformatted image's pixels (MprPixelData) are squares of the column spacing; the drawn
        /// lengths, angles and the ruler read the spacing from the dataset.
        /// </summary>
        private void SetSquarePixelSpacing(DicomDataset dataset)
        {
            dataset.AddOrUpdate(DicomTag.PixelSpacing, _volume.SpacingX, _volume.SpacingX);
        }

        private void ShowPlane(ViewerCell cell)
        {
            var data = MprPixelData.FromPlane(_volume, cell.PlanTypeIns, _planeIndex[cell.PlanTypeIns]);
            _planeSize[cell.PlanTypeIns] = new Size(data.Width, data.Height);
            cell.ActiveScene.ResetMprImage(data);
        }

        /// <summary>
        /// A plane cell's slider pages its slices; the volume cell's slider sets the SSD surface value.
        /// </summary>
        private void Slider_ValueChanged(ViewerCell cell, double value)
        {
            if (_volume == null)
                return;
            if (cell.PlanTypeIns == DicomPlanes.NONE)
            {
                var ssd = Image3D as SsdVolume;
                if (ssd != null)
                {
                    ssd.SetIsosurfaceValue((int)value);
                    RefreshVolume();
                }
                return;
            }
            _planeIndex[cell.PlanTypeIns] = (int)Math.Round(value);
            ShowPlane(cell);
            foreach (var c in ViewerLayoutMgr.DisplayedCells)
                ResetCenterLines(c);
        }

        /// <summary>
        /// Puts a plane cell's centre lines where the other two planes cut its image.
        /// </summary>
        public void ResetCenterLines(ViewerCell cell)
        {
            // While ShowVolume gives the cells their scenes, a slider's change reaches cells that have none yet.
            if (_volume == null || cell.ActiveScene == null || cell.PlanTypeIns == DicomPlanes.NONE)
                return;
            var img = cell.ActiveScene.GetSceneImage();
            // The other planes' current slices in mm across and down the image, as MprPixelData.FromPlane
            // cuts it; each line goes through the centre of the pixel column or row (s mm apart) that
            // shows its slice.
            double s = _volume.SpacingX;
            double x = cell.PlanTypeIns == DicomPlanes.Sagittal ? _planeIndex[DicomPlanes.Coronal] * _volume.SpacingY : _planeIndex[DicomPlanes.Sagittal] * s;
            double y = cell.PlanTypeIns == DicomPlanes.Axial ? _planeIndex[DicomPlanes.Coronal] * _volume.SpacingY
                : (_volume.Depth - 1 - _planeIndex[DicomPlanes.Axial]) * _volume.SpacingZ;
            x = (Math.Round(x / s) + 0.5) / _planeSize[cell.PlanTypeIns].Width;
            y = (Math.Round(y / s) + 0.5) / _planeSize[cell.PlanTypeIns].Height;
            var lines = cell.GetViewer().GetCenterLines();
            lines[0].X1 = img.X;
            lines[0].X2 = img.X + img.Width;
            lines[0].Y1 = lines[0].Y2 = img.Y + y * img.Height;
            lines[1].Y1 = img.Y;
            lines[1].Y2 = img.Y + img.Height;
            lines[1].X1 = lines[1].X2 = img.X + x * img.Width;
        }

        /// <summary>
        /// Takes the accumulated rotation off the volume cell's 3D models.
        /// </summary>
        public void ClearCameraTransform()
        {
            TransformGroup = new Transform3DGroup();
            foreach (var cell in ViewerLayoutMgr.DisplayedCells)
            {
                var models = cell.GetViewer().GetViewPort3D().Children.OfType<ModelVisual3D>().First().Content as Model3DGroup;
                foreach (var model in models.Children)
                    model.Transform = TransformGroup;
            }
        }
        #endregion

        #region view types and rendering
        private IVolume CreateVolume(Volume3DType type)
        {
            switch (type)
            {
                case Volume3DType.MIP:
                case Volume3DType.MinIP:
                    return new MipVolume(_volume, FrameSize, FrameSize, type == Volume3DType.MinIP ? 1u : 0u);
                case Volume3DType.VRT:
                case Volume3DType.PVR:
                    // Without a preset, opacity rises over the image's window, in white.
                    var vrt = new VrtVolume(_volume, FrameSize, FrameSize, _lut?.TTFP2 ??
                        new[] { 2, 0, _volume.WindowLevel - _volume.WindowWidth / 2, 1, _volume.WindowLevel + _volume.WindowWidth / 2, 0 }, _lut?.LightP);
                    vrt.EnableLighting(_isLightOn);
                    return vrt;
                case Volume3DType.SSD:
                    var slider = VolumeCell.GetViewer().GetSlider();
                    slider.Minimum = -1000;
                    slider.Maximum = 3000;
                    slider.Value = _volume.WindowLevel;
                    return new SsdVolume(_volume, FrameSize, FrameSize);
                case Volume3DType.ESP:
                    return new EspVolume(_volume, FrameSize, FrameSize);
                default:
                    // None, and MPR and CPR, whose volume cell shows the reformatted image.
                    return new EmptyVolume(_volume);
            }
        }

        /// <summary>
        /// Switches the volume cell's view type; before a volume is loaded only the type is kept,
        /// for the load to show.
        /// </summary>
        public void ChangeVolumeType(Volume3DType oldType, Volume3DType newType)
        {
            VolumeType = newType;
            if (_volume == null)
                return;
            var disposable = Image3D as IDisposable;
            if (disposable != null)
                disposable.Dispose();
            _masks.Clear();
            Image3D = CreateVolume(newType);
            VolumeCell.Set3dMode(newType == Volume3DType.None ? "" : newType.ToString());
            if (newType == Volume3DType.MPR && rectangle != null)
                DisplayPageForScene(SliceNumber);
            RefreshVolume();
        }

        /// <summary>
        /// Renders the volume cell again: the MPR slice or CPR image in those types, the textured
        /// 3D square for PVR, else the volume. A VRT, PVR or endoscopy frame, which is only shown
        /// as a bitmap, is also put into the cell's dataset, so saving and filming take it.
        /// </summary>
        public void RefreshVolume()
        {
            var cell = VolumeCell;
            if (Image3D == null)
                return;
            try
            {
                cell.GetViewer().ShowOrHideViewport3D(VolumeType == Volume3DType.PVR);
                // The MPR page and the CPR image show no mode text over the slice labels, whatever showed before.
                if (VolumeType == Volume3DType.MPR || VolumeType == Volume3DType.CPR)
                    cell.GetViewer().ShowOrHideModeLabel(false);
                if (VolumeType == Volume3DType.MPR && rectangle != null)
                    DisplayMprPage(_mprPage);
                else if (VolumeType == Volume3DType.CPR && _cprData != null)
                {
                    SetSquarePixelSpacing(cell.ActiveScene.GetSceneImage().imageDataSet);
                    cell.ActiveScene.ResetCprImage(_cprData);
                }
                else if (VolumeType == Volume3DType.PVR)
                {
                    _pvrBrush.ImageSource = ((VrtVolume)Image3D).RenderFrame();
                    new EmptyVolume(_volume).Render(cell);
                    UpdateDataSet();
                }
                else
                {
                    Image3D.Render(cell);
                    if (VolumeType == Volume3DType.VRT || VolumeType == Volume3DType.ESP)
                        UpdateDataSet();
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("Reviewer").Error(ex.ToString());
            }
        }

        /// <summary>
        /// Undoes every mask cut.
        /// </summary>
        public void Restore()
        {
            RepealAllMask();
        }

        public void TurnLightOn(bool on)
        {
            _isLightOn = on;
            var vrt = Image3D as VrtVolume;
            if (vrt != null)
                vrt.EnableLighting(on);
        }

        public void SetResolution(Resolution resolution)
        {
            Image3D?.SetResolution(resolution);
        }

        /// <summary>
        /// Puts the volume cell's current frame into its scene's dataset as RGB, for saving.
        /// </summary>
        public void UpdateDataSet()
        {
            if (Image3D == null)
                return;
            Image3D.GetImageData(out byte[] imageData, out int width, out int height);
            if (imageData != null)
                VolumeCell.ActiveScene.UpdateDataSet(0, imageData, width, height);
        }

        /// <summary>
        /// Back to the anterior view, without the models' rotation.
        /// </summary>
        public void ShowDefaultOrientation()
        {
            Image3D?.SetRotateOrientation("A");
            ClearCameraTransform();
            RefreshVolume();
        }
        #endregion

        #region mask
        public void CanDrawMask(bool canDraw)
        {
            _canDrawMask = canDraw;
        }

        /// <summary>
        /// True: a drawn mask cuts away what is inside it; false: what is outside.
        /// </summary>
        public void SetInternaAreaCuttingFlag(bool isInterna)
        {
            _isInternaAreaCutting = isInterna;
        }

        /// <summary>
        /// Undoes the last mask: the cuts are cleared and the others made again in the views they
        /// were drawn in.
        /// </summary>
        public void RepealMask()
        {
            if (_masks.Count == 0)
                return;
            _masks.RemoveAt(_masks.Count - 1);
            float[] current = null;
            Image3D.GetRotateMatrix(ref current);
            Image3D.RestoreMask();
            foreach (var mask in _masks)
            {
                RotateAbs(mask.Item2);
                Image3D.SetMaskBitmap(mask.Item1);
            }
            RotateAbs(current);
            RefreshVolume();
        }

        public void RepealAllMask()
        {
            _masks.Clear();
            Image3D?.RestoreMask();
            RefreshVolume();
        }

        private void RotateAbs(float[] m)
        {
            Image3D.RotateAbs(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        }

        private void LayoutView_MaskMouseDown(object sender, MouseButtonEventArgs e)
        {
            var host = VolumeCell.Host;
            if (!_canDrawMask || Image3D == null || !host.IsMouseOver)
                return;
            _maskLine = new Polyline { Stroke = Brushes.Yellow, StrokeThickness = 1 };
            _maskLine.Points.Add(e.GetPosition(host));
            host.Children.Add(_maskLine);
            host.CaptureMouse();
            e.Handled = true;
        }

        private void LayoutView_MaskMouseMove(object sender, MouseEventArgs e)
        {
            if (_maskLine != null)
                _maskLine.Points.Add(e.GetPosition(VolumeCell.Host));
        }

        /// <summary>
        /// Closes the drawn line into a mask in the renderer's frame pixels and cuts the volume.
        /// </summary>
        private void LayoutView_MaskMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_maskLine == null)
                return;
            var host = VolumeCell.Host;
            host.ReleaseMouseCapture();
            host.Children.Remove(_maskLine);
            var img = VolumeCell.ActiveScene.GetSceneImage();
            var points = _maskLine.Points.Select(p => new Point((p.X - img.X) / img.Width * FrameSize, (p.Y - img.Y) / img.Height * FrameSize)).ToList();
            _maskLine = null;
            if (points.Count > 2)
            {
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                    dc.DrawGeometry(Brushes.White, null, new PathGeometry(new[] { new PathFigure(points[0], new[] { new PolyLineSegment(points.Skip(1), true) }, true) }));
                var bitmap = new RenderTargetBitmap(FrameSize, FrameSize, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var pixels = new byte[FrameSize * FrameSize * 4];
                bitmap.CopyPixels(pixels, FrameSize * 4, 0);
                var mask = new byte[FrameSize * FrameSize];
                for (int i = 0; i < mask.Length; i++)
                    mask[i] = (byte)((pixels[4 * i + 3] > 127) == _isInternaAreaCutting ? 1 : 0);
                float[] rotation = null;
                Image3D.GetRotateMatrix(ref rotation);
                _masks.Add(Tuple.Create(mask, rotation));
                Image3D.SetMaskBitmap(mask);
                RefreshVolume();
            }
            e.Handled = true;
            EventUpdateMaskState?.Invoke();
        }
        #endregion

        #region mouse, ROI, labels
        public void UpdateRoiOperation(MouseEventState state)
        {
            ViewerSceneMgr.UpdateMouseEventState(state);
        }

        /// <summary>
        /// Lets the plane images take the mouse for the MPR rectangles and CPR lines again.
        /// </summary>
        public void EnableMPRMouseEvent()
        {
            foreach (var cell in PlaneCells)
                cell.ActiveScene.GetSceneImage().EnableMPRMouseevent();
        }

        public void RemoveDirection()
        {
            foreach (var cell in PlaneCells)
                cell.ActiveScene.GetSceneImage().RemoveLineDirection();
        }

        /// <summary>
        /// The planes always show their orientation; the volume cell only for the projected views.
        /// </summary>
        public void ShowOrHideOrientation()
        {
            foreach (var cell in ViewerLayoutMgr.DisplayedCells)
                cell.GetViewer().ShowOrHideOrientation(cell.PlanTypeIns != DicomPlanes.NONE ||
                    (VolumeType != Volume3DType.None && VolumeType != Volume3DType.ESP && VolumeType != Volume3DType.CPR && VolumeType != Volume3DType.MPR));
        }

        public void ShowOrHideSliceThicknessLabel()
        {
            VolumeCell.GetViewer().ShowOrHideSliceThicknessLabel(VolumeType == Volume3DType.MPR || VolumeType == Volume3DType.CPR);
        }

        public void ShowOrHideSliceModeLabel()
        {
            VolumeCell.GetViewer().ShowOrHideSliceModeLabel(VolumeType == Volume3DType.MPR || VolumeType == Volume3DType.CPR);
        }

        /// <summary>
        /// The slab of a reformatted image is the mean of its samples.
        /// </summary>
        public void ResetSliceMode()
        {
            VolumeCell.SetSliceMode("SliceMode: AVG");
        }

        public void ShowOrHideCenterLines()
        {
            foreach (var cell in PlaneCells)
                cell.GetViewer().ShowOrHideCenterLines();
        }

        public void ShowOrHideCornerInfo(ClickEventState state)
        {
            UpdateClickEventForAllSeries(state);
        }
        #endregion

        #region windowing
        /// <summary>
        /// The volume's window (a VRT shifts its transfer function by the change of level).
        /// </summary>
        public void ChangeWindowing(double windowWidth, double windowLevel)
        {
            Image3D?.ApplyWindowing(windowWidth, windowLevel);
        }

        /// <summary>
        /// A preset window on every cell; NaN means each image's own window.
        /// </summary>
        public void ResetWindowing(double windowWidth, double windowLevel)
        {
            foreach (var scene in ViewerSceneMgr.SceneCollection)
            {
                var img = scene.GetSceneImage();
                bool own = double.IsNaN(windowWidth) || double.IsNaN(windowLevel);
                scene.ApplyWWWL(own ? img.wwDefault : windowWidth, own ? img.wlDefault : windowLevel);
            }
            if (!double.IsNaN(windowWidth) && !double.IsNaN(windowLevel))
                ChangeWindowing(windowWidth, windowLevel);
            RefreshVolume();
        }
        #endregion

        #region cells
        /// <summary>
        /// Makes a plane cell active when none is.
        /// </summary>
        public void InitActiveViewerCell()
        {
            if (ActiveViewerCell == null)
                ActiveViewerCell = PlaneCells.FirstOrDefault() ?? VolumeCell;
        }

        public void ResetActiveViewerCell(DicomPlanes plane)
        {
            ActiveViewerCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.PlanTypeIns == plane) ?? ActiveViewerCell;
        }
        #endregion

        #region plane geometry
        /// <summary>
        /// The point in mm of the volume (from the first voxel's centre) of a pixel of a plane's
        /// image, as MprPixelData.FromPlane cuts it.
        /// </summary>
        private Vector3 PlanePoint(DicomPlanes plane, Point pixel)
        {
            float s = (float)_volume.SpacingX, top = (float)((_volume.Depth - 1) * _volume.SpacingZ);
            float u = (float)pixel.X * s, v = (float)pixel.Y * s;
            int index = _planeIndex[plane];
            if (plane == DicomPlanes.Sagittal)
                return new Vector3(index * s, u, top - v);
            if (plane == DicomPlanes.Coronal)
                return new Vector3(u, index * (float)_volume.SpacingY, top - v);
            return new Vector3(u, v, index * (float)_volume.SpacingZ);
        }

        /// <summary>
        /// The ends of the line through a point of a plane across the whole volume along the plane's
        /// normal: the head first for the transverse plane, else the start of the axis.
        /// </summary>
        private Tuple<Vector3, Vector3> Span(DicomPlanes plane, Vector3 point)
        {
            Vector3 axis = plane == DicomPlanes.Sagittal ? Vector3.UnitX : plane == DicomPlanes.Coronal ? Vector3.UnitY : Vector3.UnitZ;
            double length = plane == DicomPlanes.Sagittal ? (_volume.Width - 1) * _volume.SpacingX
                : plane == DicomPlanes.Coronal ? (_volume.Height - 1) * _volume.SpacingY : (_volume.Depth - 1) * _volume.SpacingZ;
            Vector3 near = point - axis * Vector3.Dot(point, axis), far = near + axis * (float)length;
            return plane == DicomPlanes.Axial ? Tuple.Create(far, near) : Tuple.Create(near, far);
        }

        /// <summary>
        /// The cut rectangle of a rectangle drawn on a plane: through its top edge across the whole
        /// volume, or through its bottom edge when the slices, which step along the cut's normal,
        /// must go up the drawing.
        /// </summary>
        private MprRectangle ToMprRectangle(DicomPlanes plane, Rect bounds)
        {
            var rect = CutThrough(plane, bounds.TopLeft, bounds.TopRight);
            Vector3 down = PlanePoint(plane, bounds.BottomLeft) - PlanePoint(plane, bounds.TopLeft);
            return Vector3.Dot(rect.Normal, down) < 0 ? CutThrough(plane, bounds.BottomLeft, bounds.BottomRight) : rect;
        }

        /// <summary>
        /// The cut rectangle through a line from left to right on a plane, across the whole volume.
        /// </summary>
        private MprRectangle CutThrough(DicomPlanes plane, Point left, Point right)
        {
            return new MprRectangle
            {
                TopLeft = Span(plane, PlanePoint(plane, left)).Item1,
                TopRight = Span(plane, PlanePoint(plane, right)).Item1,
                BottomLeft = Span(plane, PlanePoint(plane, left)).Item2,
            };
        }
        #endregion

        #region MPR
        /// <summary>
        /// Lets the user drag cut rectangle n on the active plane; until then it covers the middle
        /// half of the image.
        /// </summary>
        public void DrawMPRRectangle(MPRRectangleListInfo info)
        {
            var cell = ActiveViewerCell;
            if (_volume == null || cell.PlanTypeIns == DicomPlanes.NONE)
                return;
            Size size = _planeSize[cell.PlanTypeIns];
            SetMprRectangle(info.RectangleNumber, cell.PlanTypeIns, new Rect(size.Width / 4, size.Height / 4, size.Width / 2, size.Height / 2));
            cell.ActiveScene.GetSceneImage().EnableMprEvent();
            cell.ActiveScene.GetSceneImage().DrawMPRRectangle(info.RectangleNumber);
        }

        private void SetMprRectangle(int number, DicomPlanes plane, Rect bounds)
        {
            rectangle = ToMprRectangle(plane, bounds);
            _mprExtents[number] = (float)(bounds.Height * _volume.SpacingX);
            _mprRectangleNumber = number;
            SelectedMprRectangle = plane;
            SliceNumber = UpdateMPRSliceNumber(Interval);
            EventUpdateSliceNumber?.Invoke();
        }

        /// <summary>
        /// A rectangle moved or resized on a plane: the selected list entry takes the new cut and
        /// the slice count follows at the same interval.
        /// </summary>
        private void ChangeMprRectangle(DicomPlanes plane, RectanglePosition position)
        {
            var info = EventGetSelectedMPRRectangleListInfo?.Invoke();
            if (info == null || info.RectangleNumber != position.RectangleNumber)
                return;
            IsMoveAction = true;
            SetMprRectangle(position.RectangleNumber, plane, position.Bounds);
            info.MprRectangle = rectangle;
            IsMoveAction = false;
            RefreshVolume();
        }

        public void ShowCertainRectangle(int number, MprRectangle mprRectangle, DicomPlanes plane)
        {
            foreach (var cell in PlaneCells)
                cell.ActiveScene.GetSceneImage().ShowCertainRectangle(cell.PlanTypeIns == plane ? number : 99999);
            rectangle = mprRectangle;
            _mprRectangleNumber = number;
            SliceNumber = UpdateMPRSliceNumber(Interval);
            EventUpdateSliceNumber?.Invoke();
            RefreshVolume();
        }

        public void DeleteCertainRectangle(int number)
        {
            foreach (var cell in PlaneCells)
                cell.ActiveScene.GetSceneImage().HideRectangle(number);
            _mprExtents.Remove(number);
            if (number == _mprRectangleNumber)
            {
                rectangle = null;
                if (VolumeType == Volume3DType.MPR)
                    new EmptyVolume(_volume).Render(VolumeCell);
            }
        }

        /// <summary>
        /// The slice count that the current rectangle's height gives at this interval.
        /// </summary>
        public int UpdateMPRSliceNumber(float interval)
        {
            float extent;
            if (interval <= 0 || !_mprExtents.TryGetValue(_mprRectangleNumber, out extent))
                return SliceNumber;
            return (int)(extent / interval) + 1;
        }

        /// <summary>
        /// The interval that spreads this many slices over the current rectangle's height.
        /// </summary>
        public double UpdateMPRInterval(int sliceNumber)
        {
            float extent;
            if (sliceNumber < 2 || !_mprExtents.TryGetValue(_mprRectangleNumber, out extent))
                return Interval;
            return extent / (sliceNumber - 1);
        }

        /// <summary>
        /// Sets the slice count that the MPR scrollbar pages through, and shows the current page.
        /// </summary>
        public void DisplayPageForScene(int sliceNumber)
        {
            SliceNumber = sliceNumber;
            var bar = VolumeCell.GetViewer().GetScrMPR();
            bar.Minimum = 1;
            bar.Maximum = Math.Max(1, sliceNumber);
            bar.SmallChange = 1;
            bar.Value = Math.Min(Math.Max(1, _mprPage), bar.Maximum);
            DisplayMprPage((int)bar.Value);
        }

        /// <summary>
        /// Shows MPR slice page (1 = the cut itself) in the volume cell.
        /// </summary>
        private void DisplayMprPage(int page)
        {
            _mprPage = Math.Max(1, page);
            if (VolumeType != Volume3DType.MPR || rectangle == null)
                return;
            SetSquarePixelSpacing(VolumeCell.ActiveScene.GetSceneImage().imageDataSet);
            VolumeCell.ActiveScene.ResetMprImage(MprPixelData.FromRectangle(_volume, rectangle, (_mprPage - 1) * Interval, _mprThickness));
        }

        public float SetMPRSliceThickness(float thickness)
        {
            _mprThickness = thickness;
            VolumeCell.SetSliceThickness(thickness);
            RefreshVolume();
            return _mprThickness;
        }

        public float GetMPRSliceThickness()
        {
            return _mprThickness;
        }

        /// <summary>
        /// Writes the batch: sliceNumber slices of the cut, interval mm apart, each the mean over
        /// thickness mm, as one new series in a new folder, whose path is returned.
        /// </summary>
        public string SaveMPRImage(DicomPlanes plane, int sliceNumber, float interval, float thickness, MprRectangle mprRectangle,
            string seriesNumber, string seriesComment, bool isSave)
        {
            if (mprRectangle == null)
                return null;
            string seriesUID = DicomUID.Generate().UID;
            string folder = System.IO.Path.GetFullPath(Directory.GetCurrentDirectory() + "/../data/batch_data/" + seriesUID + "/");
            Directory.CreateDirectory(folder);
            Vector3 across = Vector3.Normalize(mprRectangle.TopRight - mprRectangle.TopLeft);
            Vector3 down = Vector3.Normalize(mprRectangle.BottomLeft - mprRectangle.TopLeft);
            for (int i = 0; i < sliceNumber; i++)
            {
                float offset = i * interval;
                var dataset = CreateDataset(MprPixelData.FromRectangle(_volume, mprRectangle, offset, thickness), seriesUID, seriesNumber, seriesComment, i + 1);
                dataset.AddOrUpdate(DicomTag.SliceThickness, (double)thickness);
                var ds0 = _volume.Datasets[0];
                if (ds0.Contains(DicomTag.ImagePositionPatient) && ds0.Contains(DicomTag.ImageOrientationPatient))
                {
                    double[] position = ds0.GetValues<double>(DicomTag.ImagePositionPatient), o = ds0.GetValues<double>(DicomTag.ImageOrientationPatient);
                    double[] n = { o[1] * o[5] - o[2] * o[4], o[2] * o[3] - o[0] * o[5], o[0] * o[4] - o[1] * o[3] };
                    Vector3 origin = mprRectangle.TopLeft + mprRectangle.Normal * offset;
                    dataset.AddOrUpdate(DicomTag.ImagePositionPatient, Enumerable.Range(0, 3).Select(k => position[k] + ToPatient(origin, k, o, n)).ToArray());
                    dataset.AddOrUpdate(DicomTag.ImageOrientationPatient, Enumerable.Range(0, 3).Select(k => ToPatient(across, k, o, n))
                        .Concat(Enumerable.Range(0, 3).Select(k => ToPatient(down, k, o, n))).ToArray());
                }
                new DicomFile(dataset).Save(folder + dataset.GetString(DicomTag.SOPInstanceUID) + ".dcm");
            }
            return folder;
        }

        /// <summary>
        /// Patient axis k of a vector in the volume's frame, from the slices' row and column cosines
        /// o and their normal n.
        /// </summary>
        private static double ToPatient(Vector3 v, int k, double[] o, double[] n)
        {
            return v.X * o[k] + v.Y * o[3 + k] + v.Z * n[k];
        }

        /// <summary>
        /// A new image of the loaded study from reformatted 16-bit modality values.
        /// </summary>
        private DicomDataset CreateDataset(MprPixelData data, string seriesUID, string seriesNumber, string seriesComment, int instanceNumber)
        {
            var dataset = _volume.Datasets[0].Clone();
            dataset.Remove(DicomTag.SliceLocation, DicomTag.ImagePositionPatient, DicomTag.ImageOrientationPatient, DicomTag.SliceThickness);
            dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesUID);
            dataset.AddOrUpdate(DicomTag.SOPInstanceUID, DicomUID.Generate().UID);
            dataset.AddOrUpdate(DicomTag.SeriesNumber, seriesNumber);
            dataset.AddOrUpdate(DicomTag.InstanceNumber, instanceNumber.ToString());
            if (!string.IsNullOrEmpty(seriesComment))
                dataset.AddOrUpdate(DicomTag.SeriesDescription, seriesComment);
            dataset.AddOrUpdate(DicomTag.Rows, (ushort)data.Height);
            dataset.AddOrUpdate(DicomTag.Columns, (ushort)data.Width);
            dataset.AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)1);
            dataset.AddOrUpdate(DicomTag.PhotometricInterpretation, "MONOCHROME2");
            dataset.AddOrUpdate(DicomTag.BitsAllocated, (ushort)16);
            dataset.AddOrUpdate(DicomTag.BitsStored, (ushort)16);
            dataset.AddOrUpdate(DicomTag.HighBit, (ushort)15);
            dataset.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)1);
            dataset.AddOrUpdate(DicomTag.RescaleSlope, 1.0);
            dataset.AddOrUpdate(DicomTag.RescaleIntercept, 0.0);
            SetSquarePixelSpacing(dataset);
            dataset.AddOrUpdate(DicomTag.WindowCenter, (double)_volume.WindowLevel);
            dataset.AddOrUpdate(DicomTag.WindowWidth, (double)_volume.WindowWidth);
            dataset.AddOrUpdate(DicomVR.OW, DicomTag.PixelData, data.Data);
            return dataset;
        }
        #endregion

        #region CPR
        public void DrawCPRLine(int number)
        {
            DrawLine(number, false);
        }

        public void DrawBezierCPRLine(int number)
        {
            DrawLine(number, true);
        }

        /// <summary>
        /// Lets the user draw line n on the active plane; its points come back to ShowCprLine.
        /// </summary>
        private void DrawLine(int number, bool isBezier)
        {
            var cell = ActiveViewerCell;
            if (_volume == null || cell.PlanTypeIns == DicomPlanes.NONE)
                return;
            var scene = cell.ActiveScene;
            var callback = _cprCallbacks[cell.PlanTypeIns];
            scene.GetSceneImage().EnableMprEvent();
            scene.SubtractCPRPointsCallback(callback);
            scene.SubtractBezierCPRPointsCallback(callback);
            if (isBezier)
            {
                scene.AddDrawBezierCPRPointsCallback(callback);
                scene.GetSceneImage().DrawBezierCPRLine(number);
            }
            else
            {
                scene.AddDrawCPRPointsCallback(callback);
                scene.GetSceneImage().DrawCPRLine(number);
            }
        }

        /// <summary>
        /// The current line's new points: its straightened image goes to the volume cell and the
        /// list entry takes the points.
        /// </summary>
        private void ShowCprLine(DicomPlanes plane, List<Point> points)
        {
            transPoints = points;
            _cprData = ComputeCpr(plane, points);
            RefreshVolume();
            EventUpdateCPRLine?.Invoke(EventGetSelectedCPRLineListInfo?.Invoke()?.CPRLineNumber ?? gCPRLineNumber);
        }

        /// <summary>
        /// The straightened image of a line drawn on a plane: one column every in-plane spacing
        /// along the line, each across the whole volume along the plane's normal.
        /// </summary>
        private MprPixelData ComputeCpr(DicomPlanes plane, IList<Point> points)
        {
            float s = (float)_volume.SpacingX;
            var path = new List<Vector3>();
            foreach (var point in points)
            {
                Vector3 p = PlanePoint(plane, point);
                if (path.Count == 0)
                    path.Add(p);
                for (Vector3 last = path[path.Count - 1]; Vector3.Distance(last, p) >= s; last = path[path.Count - 1])
                    path.Add(last + Vector3.Normalize(p - last) * s);
            }
            MprPixelData result = null;
            for (int x = 0; x < path.Count - 1; x++)
            {
                var a = Span(plane, path[x]);
                var b = Span(plane, path[x + 1]);
                var column = MprPixelData.FromRectangle(_volume, new MprRectangle { TopLeft = a.Item1, TopRight = b.Item1, BottomLeft = a.Item2 }, 0, _cprThickness);
                result = result ?? new MprPixelData(path.Count - 1, column.Height, 16);
                for (int y = 0; y < Math.Min(column.Height, result.Height); y++)
                {
                    result.Data[2 * (y * result.Width + x)] = column.Data[2 * y * column.Width];
                    result.Data[2 * (y * result.Width + x) + 1] = column.Data[2 * y * column.Width + 1];
                }
            }
            return result;
        }

        public void ResetCPRSliceThickness()
        {
            _cprThickness = 0;
            VolumeCell.SetSliceThickness(0);
        }

        public void DeleteCertainCPRLine(int number, bool isLastLine)
        {
            foreach (var cell in PlaneCells)
            {
                cell.ActiveScene.GetSceneImage().HideCPRLine(number);
                cell.ActiveScene.GetSceneImage().HideBezierCPRLine(number);
            }
            if (isLastLine)
            {
                _cprData = null;
                transPoints = new List<Point>();
                if (VolumeType == Volume3DType.CPR)
                    new EmptyVolume(_volume).Render(VolumeCell);
            }
        }

        /// <summary>
        /// Ends the drawing of line n, an older line that is only shown again.
        /// </summary>
        public void DisDrawCPRLine(int number)
        {
            foreach (var cell in PlaneCells.Where(c => c.PlanTypeIns == gPlanTypeIns))
                cell.ActiveScene.GetSceneImage().DisDrawCPRLine(number);
        }

        public void ShowCertainCPRLine(int number, List<Point> points, DicomPlanes plane)
        {
            foreach (var cell in PlaneCells)
                cell.ActiveScene.GetSceneImage().ShowCertainCPRLine(cell.PlanTypeIns == plane ? number : 99999);
            if (points != null && points.Count > 1)
            {
                transPoints = points;
                _cprData = ComputeCpr(plane, points);
                RefreshVolume();
            }
        }

        /// <summary>
        /// Saves the shown CPR image as a one-image series and imports it into the store.
        /// </summary>
        public void SaveCPRImage(string seriesNumber, string seriesComment, bool isSave)
        {
            if (_cprData == null)
                return;
            string seriesUID = DicomUID.Generate().UID;
            string folder = System.IO.Path.GetFullPath(Directory.GetCurrentDirectory() + "/../data/batch_data/" + seriesUID + "/");
            Directory.CreateDirectory(folder);
            try
            {
                var dataset = CreateDataset(_cprData, seriesUID, seriesNumber, seriesComment, 1);
                new DicomFile(dataset).Save(folder + dataset.GetString(DicomTag.SOPInstanceUID) + ".dcm");
                ContainerManager.GetContainer().Resolve<IDicomMedia>().ImportFromDirectoryAsync(new DirectoryInfo(folder)).GetAwaiter().GetResult();
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
        #endregion

        #region endoscopy
        /// <summary>
        /// The wheel over the endoscopy view moves the camera forward or back.
        /// </summary>
        private void LayoutView_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var esp = Image3D as EspVolume;
            if (esp == null || !VolumeCell.GetViewer().IsMouseOver)
                return;
            if (e.Delta > 0)
                esp.MoveUp();
            else
                esp.MoveDown();
            RefreshVolume();
            e.Handled = true;
        }

        /// <summary>
        /// A direction drawn on a plane puts the endoscopy camera at its start, looking to its end.
        /// </summary>
        private void ChangeEndoscopyDirection(DicomPlanes plane, List<Point> points)
        {
            var esp = Image3D as EspVolume;
            if (esp == null || points.Count < 2)
                return;
            Vector3 from = PlanePoint(plane, points[0]), to = PlanePoint(plane, points[points.Count - 1]);
            Vector3 voxel = new Vector3((float)_volume.SpacingX, (float)_volume.SpacingY, (float)_volume.SpacingZ);
            from /= voxel;
            to /= voxel;
            esp.ChangePosition(from.X, from.Y, from.Z, to.X, to.Y, to.Z);
            RefreshVolume();
        }
        #endregion
    }
}
