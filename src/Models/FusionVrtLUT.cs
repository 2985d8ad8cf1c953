/*
 * Represents one volume-rendering color preset: a JPG thumbnail with a sibling transfer-function
 * file (.ttf) and light file (.lightp) in the same folder, whose paths are derived from the JPG
 * path. The thumbnail, transfer function and light are each loaded lazily on first read. HSV
 * editing properties act on the color point chosen through CurrentIdx and write each change back
 * into the transfer function, raising TTFChanged, while light properties pass straight through to
 * the light parameters. Save writes all three files under a new name, shows a message and raises
 * NewLUTSaved and EndOfSave; Delete removes the files of non-default presets.
 */
using Melvevan.WS.Model;
using LocalizationHelper;
using Melvevan.WS.Model.Mvvm;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ViewerControlLayout.Models
{
    public class FusionVrtLUT : BindableObject, IVrtLUT
    {
        private string _imagePath;
        private ImageSource image;
        private Task loadingTask;

        private FusionVrtTTF _ttf;
        private FusionVrtLight _light;

        /// <summary>
        /// Supplies the preview picture for Save; when it is unset or returns null, Save falls back
        /// to this preset's own JPG.
        /// </summary>
        public Func<ImageSource> FetchLUTImage;

        #region IVrtLut接口
        public string Name { get; private set; }

        /// <summary>
        /// The sibling path comes from replacing the ".JPG" extension in any letter case.
        /// </summary>
        private string _ttfPath => Regex.Replace(_imagePath, @"\.JPG$", ".ttf", RegexOptions.IgnoreCase);

        /// <summary>
        /// Same extension swap as the .ttf path, e.g. Bone.jpg becomes Bone.lightp.
        /// </summary>
        private string _lightPath => Regex.Replace(_imagePath, @"\.JPG$", ".lightp", RegexOptions.IgnoreCase);

        /// <summary>
        /// 用于保存提示框显示
        /// </summary>
        public string ImageName => Path.GetFileNameWithoutExtension(_imagePath).Replace("CT_", string.Empty);

        public ImageSource Image
        {
            get
            {
                if (image == null)
                {
                    if (loadingTask == null)
                    {
                        // The decode runs on a worker thread, at most one pending load at a time;
                        // DecodePixelWidth 64 keeps only a small thumbnail, OnLoad reads the file
                        // fully before EndInit returns, and Freeze lets the bitmap cross to the UI
                        // thread. Until it finishes the getter returns null, and the later setter
                        // call raises PropertyChanged so bindings pick up the picture.
                        loadingTask = Task.Run(() =>
                        {
                            BitmapImage thumbnail = new BitmapImage();
                            thumbnail.BeginInit();
                            thumbnail.DecodePixelWidth = 64;
                            thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                            thumbnail.UriSource = new Uri(_imagePath, UriKind.RelativeOrAbsolute);
                            thumbnail.EndInit();
                            thumbnail.Freeze();
                            return thumbnail;
                        }).ContinueWith(t =>
                        {
                            // ContinueWith runs on the context captured here, so this getter must
                            // first run on the UI thread. The task is cleared before t.Result, which
                            // throws when the decode failed, so the next read tries again.
                            loadingTask = null;
                            Image = t.Result;
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                }

                return image;
            }
            private set
            {
                SetProperty(ref image, value);
            }
        }

        /// <summary>
        /// Loaded from the .ttf file on first read and cached; a missing file makes that read throw
        /// and leaves the cache empty, so the next read tries again.
        /// </summary>
        public FusionVrtTTF TTF => _ttf ?? (_ttf = FusionVrtTTF.Load(_ttfPath));

        public FusionVrtLight Light => _light ?? (_light = FusionVrtLight.Load(_lightPath));

        public float[] TTFP => TTF.TTFP;

        public float[] LightP => Light.LightP;

        /// <summary>
        /// Each read rebuilds the normalized list from the current points, so it reflects the
        /// latest edits.
        /// </summary>
        public float[] TTFP2 => TTF.TTFP2.ToArray();

        public event EventHandler<FusionVrtLUT> NewLUTSaved;

        public event EventHandler<FusionVrtLUT> LUTChanged;

        public event EventHandler EndOfSave;

        #endregion //IVrtLut接口

        public string FileName { get; set; }
        public DelegateCommand SaveToCommand
        {
            get
            {
                return new DelegateCommand(SaveTo);
            }
        }
        public void SaveTo()
        {
            // With no FileName the preset is saved under its own name: Bone.jpg becomes Bone; this
            // removal is case-sensitive, so an upper-case .JPG is left for Save to strip.
            Save(string.IsNullOrWhiteSpace(FileName) ? Name.Replace(".jpg", "") : FileName);
        }
        #region 构造函数
        public FusionVrtLUT(string imagePath)
        {
            _imagePath = imagePath;
            Name = Path.GetFileName(_imagePath);
        }
        #endregion

        #region Methods

        public void RaiseLUTChanged()
        {
            if (LUTChanged != null)
            {
                LUTChanged(this, this);
            }
        }

        public void Save(string fileName)
        {
            if (!string.IsNullOrWhiteSpace(fileName))
            {               
                ImageSource img = FetchLUTImage?.Invoke();
                // Without a preview from FetchLUTImage, the new preset takes this preset's own
                // picture, read whole now, as the save may write over its file.
                if (img == null)
                    img = ImageHelper.GenerateBitmap(File.ReadAllBytes(_imagePath));
                // The target is the preset's own folder plus the name and .JPG; e.g. Soft.JPG
                // becomes Soft and then the folder path followed by Soft.JPG.
                fileName = fileName.Replace(".JPG", "");
                var directory = Path.GetDirectoryName(_imagePath);
                var fullFilePath = directory + "\\" + fileName + @".JPG";
                var newLut = new FusionVrtLUT(fullFilePath);

                if (img!=null)
                    newLut.Image = img;
                // NewLUTSaved is raised only when no .ttf of that name exists yet, that is, for a
                // new preset and not an overwrite, and it fires before any file is written, with
                // the new preset as both sender and argument.
                if (!File.Exists(directory + "\\" + fileName + ".ttf"))
                {
                    if (NewLUTSaved != null)
                    {
                        NewLUTSaved(newLut, newLut);
                    }
                }

                // Writes this preset's current transfer function and light, not those of newLut,
                // under the new name.
                TTF.Save(directory + "\\" + fileName + ".ttf");
                Light.Save(directory + "\\" + fileName + ".lightp");
                SaveImage(newLut.Image, directory + "\\" + fileName + ".JPG");
                // The message depends on the FileName property, not on the fileName argument:
                // empty shows the save message key, non-empty the add message key.
                if (string.IsNullOrWhiteSpace(FileName))
                {


                    DRARONIAControlLib.DRARONIAMessageBox.Views.CustomMessageBox messageBox = new DRARONIAControlLib.DRARONIAMessageBox.Views.CustomMessageBox();
                    messageBox.ShowMessageBox(Application.Current.MainWindow,
                        TranslationManager.Instance.TranslationProvider.Translate("SaverProtocolSuccessKey").ToString(),
                        TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);


                }
                else
                    {
                    DRARONIAControlLib.DRARONIAMessageBox.Views.CustomMessageBox messageBox = new DRARONIAControlLib.DRARONIAMessageBox.Views.CustomMessageBox();
                    messageBox.ShowMessageBox(Application.Current.MainWindow,
                        TranslationManager.Instance.TranslationProvider.Translate("AddProtocolSuccessKey").ToString(),
                        TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }


                DialogResult = true;

                if (EndOfSave != null)
                {
                    EndOfSave(this, null);
                }
            }
        }

        public static void SaveImage(ImageSource img, string absFilePath)
        {

            // JPEG at quality 100; FileMode.Create replaces any existing file of that name.
            JpegBitmapEncoder enc = new JpegBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(img as BitmapSource));
            enc.QualityLevel = 100;
            using (FileStream stream = new FileStream(absFilePath, FileMode.Create))
            {
                enc.Save(stream);
            }
        }

        /// <summary>
        /// 判断是否是默认调色板
        /// </summary>
        /// <returns></returns>
        public bool isDefaultLut()
        {
            // Matches DEFAULT_ anywhere in the full path, case-sensitively, including folder
            // names.
            if (_imagePath.Contains("DEFAULT_"))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// 从文件中删除
        /// </summary>
        public void Delete()
        {
            //判断是否为默认调色板，默认调色板不允许删除
            if (isDefaultLut())
            {
                return;
            }
            // Default presets returned above and keep their files; for others each of the three
            // files is deleted only if present, so a preset missing some of them is still removed.
            if (File.Exists(_imagePath))
            {
                File.Delete(_imagePath);
            }
            if (File.Exists(_ttfPath))
            {
                File.Delete(_ttfPath);
            }
            if (File.Exists(_lightPath))
            {
                File.Delete(_lightPath);
            }
        }

        #endregion Methods

        #region Properties

        public float Ambient
        {
            get { return Light.Ambient; }
            set
            {
                Light.Ambient = value;
                RaisePropertyChanged("Ambient");
            }
        }

        public float Diffuse
        {
            get { return Light.Diffuse; }
            set
            {
                Light.Diffuse = value;
                RaisePropertyChanged("Diffuse");
            }
        }

        public float Specular
        {
            get { return Light.Specular; }
            set
            {
                Light.Specular = value;
                RaisePropertyChanged("Specular");
            }
        }

        public float X
        {
            get { return Light.X; }
            set
            {
                // Coordinates are capped at 1000 from above only: 1500 stores 1000, while -1500 is
                // stored unchanged.
                if (value > 1000)
                    Light.X = 1000;
                else
                    Light.X = value;
                RaisePropertyChanged("X");
            }
        }

        public float Y
        {
            get { return Light.Y; }
            set
            {
                if (value > 1000)
                    Light.Y = 1000;
                else
                    Light.Y = value;
                RaisePropertyChanged("Y");
            }
        }

        public float Z
        {
            get { return Light.Z; }
            set
            {
                if (value > 1000)
                    Light.Z = 1000;
                else
                    Light.Z = value;
                RaisePropertyChanged("Z");
            }
        }

        public Vector3D Position
        {
            // Built from the already-capped X, Y and Z of the light.
            get { return new Vector3D(X, Y, Z); }
        }

        private int currentIdx = -1;

        public int CurrentIdx
        {
            get { return currentIdx; }
            set
            {
                currentIdx = value;
                // Selecting a color point loads its color into the backing fields directly,
                // skipping the clamping and rounding of the H, S and V setters, then raises the
                // change notifications and VChanged. UpdateToTTF at the end writes that HSV back
                // into the same point and raises TTFChanged with the new index.
                var hsvColor = HSVColor.FromColor(TTF.GetRGBAColor(currentIdx));
                this.h = hsvColor.Hue;
                this.s = hsvColor.Saturation;
                this.v = hsvColor.Value;
                RaisePropertyChanged("H");
                RaisePropertyChanged("S");
                RaisePropertyChanged("V");
                if (VChanged != null)
                {
                    VChanged(this, null);
                }

                UpdateToTTF();
            }
        }

        public double h;

        public double H
        {
            get { return h; }
            set
            {
                // Hue above 360 becomes 360; anything else is rounded to two decimals, e.g.
                // 123.456 gives 123.46, with no lower bound.
                if (value > 360)
                    h = 360;
                else
                    h = Math.Round(value, 2);
                UpdateToTTF();
            }
        }

        public double s;

        public double S
        {
            get { return s; }
            set
            {
                // Saturation above 100 becomes 100; other values are kept unrounded.
                if (value > 100)
                    s = 100;
                else
                    s = value;
                UpdateToTTF();
            }
        }

        /// <summary>
        /// Holds a trailing dot typed into one of the Hstr, Sstr or Vstr boxes so the getter can
        /// echo it back mid-entry; the one field is shared by all three.
        /// </summary>
        public string Symbol;
        public double v;

        public double V
        {
            get { return v; }
            set
            {
                // Unlike H and S, exactly 100 also takes the capping branch; lower values are
                // rounded to two decimals, and only this setter raises its own change
                // notifications.
                if ( value >= 100)
                    v = 100;
                else
                    v = Math.Round(value, 2);
                UpdateToTTF();
                RaisePropertyChanged("V");
                RaisePropertyChanged("Vstr");
            }
        }

        public string Hstr
        {
            get { return H.ToString() + Symbol; }
            set
            {
                if(value.LastIndexOf(".")!=value.Length-1)
                {
                    Symbol = "";
                }
                else
                {
                    Symbol = ".";
                }
                H = Convert.ToDouble(value.TrimEnd('.'));
            }
        }

        public void ClearSymbol()
        {
            // Clears the shared trailing dot and refreshes all three text properties so none of
            // them keeps showing it.
            Symbol = "";
            RaisePropertyChanged("Sstr");
            RaisePropertyChanged("Hstr");
            RaisePropertyChanged("Vstr");
        }
        public string Sstr
        {
            get { return S.ToString() + Symbol; }
            set
            {
                if (value.LastIndexOf(".") != value.Length - 1)
                {
                    Symbol = "";
                }
                else
                {
                    Symbol = ".";
                }
                S = Convert.ToDouble(value.TrimEnd('.'));
            }
        }

        public string Vstr
        {
            get { return V.ToString() + Symbol; }
            set
            {
                if (value.LastIndexOf(".") != value.Length - 1)
                {
                    Symbol = "";
                }
                else
                {
                    Symbol = ".";
                }
                V = Convert.ToDouble(value.TrimEnd('.'));
            }
        }

        public event EventHandler<int> TTFChanged;

        public event EventHandler VChanged;


        private void UpdateToTTF()
        {
            double r, g, b;
            // Converts the current h, s and v to RGB and stores it at currentIdx, keeping the
            // point's existing alpha (slot 3) and threshold (slot 4) as read back from the
            // transfer function.
            ColorUtil.HsvToRgb(h, s, v, out r, out g, out b);
            TTF.SetRGBAPoint(currentIdx,
                (float)r,
                (float)g,
                (float)b,
                TTF.GetRGBAPoint(currentIdx)[3],
                TTF.GetRGBAPoint(currentIdx)[4]);
            if (TTFChanged != null)
            {
                TTFChanged(this, currentIdx);
            }
        }

        private bool? dialogResult;

        public bool? DialogResult
        {
            get { return dialogResult; }
            set
            {
                dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        public ICommand CloseCmd
        {
            // Closing only sets DialogResult to true, the same value Save sets.
            get { return new DelegateCommand(() => { DialogResult = true; }); }
        }
        #endregion Properties
    }
}
