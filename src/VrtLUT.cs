/*
 * Represents one volume-rendering preset stored as three sibling files that share a base path: a
 * .JPG picture, a .ttf colour table read by VrtTTF and a .lightp lighting file read by VrtLight.
 * The picture is decoded on a pool thread when Image is first read, while TTF and Light load
 * synchronously on first access and then stay in memory. Lighting and the HSV colour of the record
 * chosen by CurrentIdx are bindable properties that write straight into those in-memory objects,
 * and colour edits raise TTFChanged. Save writes all three files under a new base name in the same
 * folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using FMIControlLib.FMIMessageBox.Views;
using Melvevan.WS.Model;
using LocalizationHelper;
using Melvevan.WS.Model.Mvvm;

namespace ViewerControlLayout
{
    public class VrtLUT : BindableObject, IVrtLUT
    {
        private string _imagePath;

        /// <summary>
        /// Drops the folder and the extension, then removes every "CT_" in the name, so
        /// "C:\p\CT_Bone.JPG" shows as "Bone".
        /// </summary>
        public string ImageName
        {
            get
            {
                return Path.GetFileNameWithoutExtension(_imagePath).Replace("CT_", String.Empty);
            }
        }
        public string Name { get; private set; }

        /// <summary>
        /// Optional source for the picture saved with a new preset; Save falls back to this
        /// preset's own picture when the delegate is unset or returns null.
        /// </summary>
        public Func<ImageSource> FetchLUTImage;
        /// <summary>
        /// Only the ".JPG" at the end of the path is replaced; the case-insensitive match also
        /// replaces ".jpg".
        /// </summary>
        private string _ttfPath { get { return Regex.Replace(this._imagePath, @"\.JPG$", ".ttf", RegexOptions.IgnoreCase); } }

        private string _lightPath { get { return Regex.Replace(this._imagePath, @"\.JPG$", ".lightp", RegexOptions.IgnoreCase); } }

        private ImageSource image;
        private Task loadingTask;
        public ImageSource Image
        {
            get
            {
                if (image == null)
                {
                    // The first read returns null, and loadingTask being set stops further reads
                    // from starting a second decode. FromCurrentSynchronizationContext needs a
                    // current context, so the first read has to happen on the UI thread, where the
                    // continuation then stores the bitmap and raises Image.
                    if (loadingTask==null)
                    {
                    loadingTask = Task.Run(() =>
                    {
                        var imageSource = new BitmapImage();
                        imageSource.BeginInit();
                        // Decoding at 64 pixels wide keeps the thumbnail small. OnLoad reads the
                        // whole file during EndInit, so no file handle stays open, and Freeze lets
                        // the bitmap built on the pool thread be used on the UI thread.
                        imageSource.DecodePixelWidth = 64;
                        imageSource.CacheOption = BitmapCacheOption.OnLoad;
                        imageSource.UriSource = new Uri(_imagePath, UriKind.RelativeOrAbsolute);
                        imageSource.EndInit();
                        imageSource.Freeze();
                        return imageSource;
                    }).ContinueWith(t =>
                    {
                        // The task is cleared before t.Result, which throws when the decode
                        // failed, so the next read tries again.
                        this.loadingTask = null;
                        this.Image = t.Result;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                }
                return this.image;
                
            }
            private set
            {
                this.SetProperty<ImageSource>(ref this.image,value,"Image");
            }
        }

        /// <summary>
        /// Backing fields for H, S and V; CurrentIdx writes them directly, which skips the clamps
        /// and rounding in the setters.
        /// </summary>
        public double h, s, v;

        /// <summary>
        /// Holds a trailing "." typed into Hstr, Sstr or Vstr, and all three getters append it, so
        /// a half-typed decimal stays visible; the three properties share one value.
        /// </summary>
        public string Symbol;

        private VrtTTF _ttf;
        /// <summary>
        /// Loaded from the .ttf sibling on first access and then kept, so all colour edits act on
        /// the same in-memory table until Save writes it out.
        /// </summary>
        public VrtTTF TTF { get { return _ttf ?? (_ttf = VrtTTF.Load(_ttfPath)); } }

        private VrtLight _light;

        /// <summary>
        /// Loaded from the .lightp sibling on first access; the lighting properties below all read
        /// and write this one instance.
        /// </summary>
        public VrtLight Light { get { return _light ?? (_light = VrtLight.Load(_lightPath)); } }

        public float[] TTFP { get { return this.TTF.TTFP; } }

        public float[] LightP { get { return this.Light.LightP; } }

        public float[] TTFP2 { get { return this.TTF.TTFP2.ToArray(); } }

        public event EventHandler<VrtLUT> NewLUTSaved;

        public event EventHandler<VrtLUT> LUTChanged;


        private Nullable<bool> dialogResult;
        #region LUT编辑按钮响应
        public string FileName { get; set; }

        public DelegateCommand SaveToCommand
        {
            get
            {
               return  new DelegateCommand(this.SaveTo);
            }
        }

        /// <summary>
        /// With FileName blank, the preset's own name is reused: "Bone.jpg" loses ".jpg" here, and
        /// "Bone.JPG" loses ".JPG" in Save, so both end up overwriting this preset's files.
        /// </summary>
        public void SaveTo()
        {
            this.Save(string.IsNullOrWhiteSpace(FileName) ? this.Name.Replace(".jpg", "") : FileName);
        }

        #endregion
        public event EventHandler EndOfSave;

        private int currentIdx = -1;

        public VrtLUT(string imagePath)
        {
            _imagePath = imagePath;
            Name = Path.GetFileName(_imagePath);
        }

        public void RaiseLUTChanged()
        {
            this.LUTChanged?.Invoke(this,this);
        }

        public void Save(string fileName)
        {
            // A blank name does nothing at all: no files are written, no message is shown and no
            // event is raised.
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                // Takes the caller's rendered image if one is supplied.
                var imgSource = this.FetchLUTImage?.Invoke();
                // Without one, the new preset takes this preset's own picture, read whole now, as
                // the save may write over its file.
                if (imgSource == null)
                    imgSource = ImageHelper.GenerateBitmap(File.ReadAllBytes(_imagePath));
                // 拿到相同文件名的在文件夹
                fileName = fileName.Replace(".JPG", "");
                var path = Path.GetDirectoryName(_imagePath);
                var newLUT = new VrtLUT(path + "\\" + fileName + ".JPG");

                #region detect lut file whether exists
                // if not exists then raise new lut saved
                if (imgSource != null) newLUT.Image = imgSource;
                // NewLUTSaved fires only when no .ttf with the new name exists, so overwriting an
                // existing preset does not announce a new one. It fires before the files are
                // written, with newLUT as both sender and argument.
                if (!File.Exists(path + "\\" + fileName + ".ttf"))
                {
                    this.NewLUTSaved?.Invoke(newLUT, newLUT);
                }
                #endregion
                // The new files take this preset's current in-memory table and lighting, including
                // any edits that have not been saved.
                this.TTF.Save(path + "\\" + fileName + ".ttf");
                this.Light.Save(path + "\\" + fileName + ".lightp");
                SaveImage(newLUT.Image, path + "\\" + fileName + ".JPG");
                // The message depends on the FileName property, not on the fileName argument: a
                // blank FileName shows the save text, and a set FileName shows the add text.
                if (string.IsNullOrWhiteSpace(FileName))
                {
                    var myMsgWindow = new CustomMessageBox();
                    myMsgWindow.ShowMessageBox(Application.Current.MainWindow,
                                TranslationManager.Instance.TranslationProvider.Translate("SaverProtocolSuccessKey")
                                                              .ToString(),
                                TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(),
                                MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    var myMsgWindow = new CustomMessageBox();
                    myMsgWindow.ShowMessageBox(Application.Current.MainWindow,
                                TranslationManager.Instance.TranslationProvider.Translate("AddProtocolSuccessKey")
                                                               .ToString(),
                                TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(),
                                MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }

                this.DialogResult = true;
                this.EndOfSave?.Invoke(this, null);
            }
        }


        /// <summary>
        /// img has to be a BitmapSource, because otherwise the as-cast gives null and
        /// BitmapFrame.Create rejects it. FileMode.Create replaces any existing file, and the image
        /// is written at full JPEG quality.
        /// </summary>
        public static void SaveImage(ImageSource img, string absFilePath)
        {
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(img as BitmapSource));
            encoder.QualityLevel = 100;
            using (var fileStream = new System.IO.FileStream(absFilePath, System.IO.FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }
        #region save 
        /// <summary>
        /// Looks for "DEFAULT_" anywhere in the full path, and the match is case-sensitive.
        /// </summary>
        public bool isDefaultLut()
        {
            if (this._imagePath.Contains("DEFAULT_"))
            {
                return true;
            }
            else
                return false;
        }
        #endregion

        /// <summary>
        /// Default presets are left alone. For any other preset, each of the three files is removed
        /// if present, while this object and its loaded TTF and Light stay in memory.
        /// </summary>
        public void Delete()
        {
            if (isDefaultLut())
            {

            }
            else
            {
                if (File.Exists(this._imagePath))
                {
                    File.Delete(this._imagePath);
                }
                if (File.Exists(this._ttfPath))
                {
                    File.Delete(this._ttfPath);
                }
                if (File.Exists(this._lightPath))
                {
                    File.Delete(this._lightPath);
                }
            }
        }
        
        #region BarInfo
        //   amb等返回的是Light  中我们设置的参数
        public float Ambient
        {
            get { return Light.Ambient; }
            // Writes through VrtLight, which copies the value into all four ambient slots.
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

        /// <summary>
        /// X, Y and Z are capped at 1000 from above only, so negative values pass through
        /// unchanged.
        /// </summary>
        public float X
        {         //光源位置属性
            get { return Light.X; }
            set
            {
                if (value > 1000) Light.X = 1000;
                else Light.X = value;
                RaisePropertyChanged("X");
            }
        }

        public float Y
        {
            get { return Light.Y; }
            set
            {
                if (value > 1000) Light.Y = 1000;
                else Light.Y = value;

                RaisePropertyChanged("Y");
            }
        }

        public float Z
        {
            get { return Light.Z; }
            set
            {
                if (value > 1000) Light.Z = 1000;
                else Light.Z = value;
                RaisePropertyChanged("Z");


            }
        }

        public Vector3D Position
        {
            get { return new Vector3D(X, Y, Z); }
        }
        #endregion

        /// <summary>
        /// Selecting a colour record reads its RGB, which is quantised to 0 to 255, turns it into
        /// HSV rounded to two decimals and fills h, s and v. UpdateToTTF then writes that HSV back,
        /// so the record's RGB is rewritten from the rounded values each time it is selected. The
        /// index must name an existing record of TTF.
        /// </summary>
        public int CurrentIdx
        {
            get { return currentIdx; }
            set
            {
                currentIdx = value;
                HSVColor hsv = HSVColor.FromColor(TTF.GetRGBAColor(currentIdx));
                h = hsv.Hue;
                s = hsv.Saturation;
                v = hsv.Value;
                RaisePropertyChanged("H");
                RaisePropertyChanged("S");
                RaisePropertyChanged("V");
                this.VChanged?.Invoke(this, null);
                UpdateToTTF();
            }
        }

        public event EventHandler VChanged;

        /// <summary>
        /// A hue above 360 becomes exactly 360, which HsvToRgb wraps to 0 and so gives the same
        /// colour; other values are rounded to two decimals. Unlike V, this setter raises no
        /// property change.
        /// </summary>
        public double H
        {
            get { return h; }
            set
            {
                if (value > 360)
                    h = 360;
                else
                    h = Math.Round(value, 2);
                UpdateToTTF();
            }
        }

        /// <summary>
        /// Capped at 100 and, unlike H and V, not rounded; a value of 0 or below makes HsvToRgb
        /// return grey.
        /// </summary>
        public double S
        {
            get { return s; }
            set
            {
                if (value > 100)
                    s = 100;
                else
                    s = value;
                UpdateToTTF();
            }
        }

        /// <summary>
        /// Values of 100 and above become 100, and a value of 0 or below makes HsvToRgb return
        /// black. The setter raises both V and Vstr, since the text form depends on V.
        /// </summary>
        public double V
        {
            get { return v; }
            set
            {
                if (value >= 100)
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
                if (value.LastIndexOf(".") == value.Length - 1)
                {
                    Symbol = ".";
                }
                else
                    Symbol = "";
                H = Convert.ToDouble(value.TrimEnd('.'));
            }
        }

        /// <summary>
        /// Drops the kept trailing dot and refreshes all three text forms, because they share
        /// Symbol.
        /// </summary>
        public void ClearSymbol()
        {
            this.Symbol = "";
            RaisePropertyChanged("Sstr");
            RaisePropertyChanged("Hstr");
            RaisePropertyChanged("Vstr");
        }

        public string Sstr
        {
            get { return S.ToString() + Symbol; }
            set
            {
                if (value.LastIndexOf(".") == value.Length - 1)
                {
                    Symbol = ".";
                }
                else
                    Symbol = "";
                S = Convert.ToDouble(value.TrimEnd('.'));
            }
        }

        public string Vstr
        {
            get { return V.ToString() + Symbol; }
            set
            {
                if (value.LastIndexOf(".") == value.Length - 1)
                {
                    Symbol = ".";
                }
                else
                    Symbol = "";
                V = Convert.ToDouble(value.TrimEnd('.'));
            }
        }

        /// <summary>
        /// Converts the current h, s and v to RGB fractions and rewrites the selected record,
        /// carrying over its alpha and position. It then raises TTFChanged with the record index.
        /// </summary>
        private void UpdateToTTF()
        {
            double r, g, b;
            ColorUtil.HsvToRgb(h, s, v, out r, out g, out b);
            TTF.SetRGBAPoint(currentIdx, (float) r, (float) g, (float) b, TTF.GetRGBAPoint(currentIdx)[3],
                             TTF.GetRGBAPoint(currentIdx)[4]);
            this.TTFChanged?.Invoke(this, currentIdx);
        }

        public event EventHandler<int> TTFChanged;

        #region 弹框

        public Nullable<bool> DialogResult
        {
            get
            {
                return this.dialogResult;
            }
            set
            {
                this.dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        /// <summary>
        /// The close command only sets DialogResult to true, and a new command is built on every
        /// read, as it is for SaveToCommand.
        /// </summary>
        public System.Windows.Input.ICommand CloseCmd
        {
            get
            {
                return new DelegateCommand(() => { this.DialogResult = true; });
            }
        }
        #endregion
    }
}
