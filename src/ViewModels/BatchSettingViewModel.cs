/*
 * Backs a batch-settings dialog window. It holds a series number, a comment, a visibility flag for
 * rotate reconstruction, and a linked rotation angle and image count. Angle and ImageCount are
 * exposed as strings, and each valid assignment to one recomputes the other from 360 degrees; two
 * flags stop the pair from updating each other endlessly. A lost-focus command clamps the text of
 * the angle and image-count boxes to fixed ranges. Saving closes the window that was passed in,
 * and callers read IsSaved afterwards to tell a save from any other close.
 */
using Melvevan.WS.Model.Mvvm;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ViewerControlLayout.ViewModels
{
    public class BatchSettingViewModel:BindableObject
    {
        private Window window { get; set; }
        /// <summary>
        /// Accepts any object but casts it to Window, so passing anything else throws
        /// InvalidCastException; the window is kept for SaveMPRClicked to close.
        /// </summary>
        public BatchSettingViewModel(object window)
        {
            this.window = (Window)window;
        }

        private string _seriseNumber;
        /// <summary>
        /// 序号
        /// </summary>
        public string SeriseNumber
        {
            set
            {
                _seriseNumber = value;
                this.RaisePropertyChanged("SeriseNumber");
            }
            get => _seriseNumber;
        }

        private string _seriseComment;
        /// <summary>
        /// 备注
        /// </summary>
        public string SeriseComment
        {
            set
            {
                _seriseComment = value;
                this.RaisePropertyChanged("SeriseComment");
            }
            get => _seriseComment;
        }



        /// <summary>
        /// 标记 - 是否点击保存按钮
        /// </summary>
        public bool IsSaved = false;

        /// <summary>
        /// While a setter pushes a value into the other property, it clears its own flag so the
        /// value reflected back is ignored; both flags are true again before the outer setter
        /// returns.
        /// </summary>
        private bool _canAngleChange = true;
        private bool _canImageCountChange = true;

        private double _angle = 10d;
        private int _imageCount = 36;

        public string Angle
        {
            set
            {
                //用户可以修改的时候才更新
                if (_canAngleChange)
                {
                    // Only an angle above zero is taken: other text keeps the previous angle and
                    // raises no change, and zero never reaches the division below.
                    bool result = double.TryParse(value, out double angle) && angle > 0;
                    if (result)
                    {
                        _angle = angle;
                        _canAngleChange = false;
                        this.RaisePropertyChanged("Angle");
                        // Example: Angle "7" gives Ceiling(360/7) = Ceiling(51.43) = 52 images;
                        // the ImageCount setter then tries to set Angle to 6.9, which is dropped
                        // because _canAngleChange is false, so the angle stays 7.
                        ImageCount = ((int)Math.Ceiling((360 / _angle))).ToString();
                        _canImageCountChange = true;
                    }
                }
            }
            get => _angle.ToString();
        }

        public string ImageCount
        {
            set
            {
                //用户可以修改的时候才更新
                if (_canImageCountChange)
                {
                    bool result = int.TryParse(value, out int imageCount) && imageCount > 0;
                    if (result)
                    {
                        _imageCount = imageCount;
                        _canImageCountChange = false;                         
                        this.RaisePropertyChanged("ImageCount");
                        // Example: ImageCount "7" sets Angle to Round(51.428…, 1) = 51.4; that
                        // setter computes Ceiling(360/51.4) = 8, which is ignored here because
                        // _canImageCountChange is false, so the count stays 7.
                        Angle = Math.Round((360 / (double)_imageCount), 1).ToString();
                        _canAngleChange = true;
                    }
                }
            }
            get=> _imageCount.ToString();
        }


    private Visibility _isRotateVR = Visibility.Hidden;
        /// <summary>
        /// 是否支持旋转重建
        /// </summary>
        public Visibility IsRotateVR
        {
            set
            {
                _isRotateVR = value;
                this.RaisePropertyChanged("IsRotateVR");
            }
            get => _isRotateVR;
        }

        public DelegateCommand SaveCommand => new DelegateCommand(SaveMPRClicked);

        /// <summary>
        /// With a null or empty series number nothing happens: IsSaved stays false and the window
        /// stays open.
        /// </summary>
        private void SaveMPRClicked()
        {
            if (!string.IsNullOrEmpty(SeriseNumber))
            {
                IsSaved = true;
                this.window.Close();
            }
        }

        private DelegateCommand<object> lostFocusCommand;

        public DelegateCommand<object> TextLostFocusCommand
        {
            get
            {
                if (this.lostFocusCommand == null)
                {
                    this.lostFocusCommand = new DelegateCommand<object>(this.ExecuteTextLostFocusCommand, this.CanExecuteTextLostFocusCommand);
                }
                return this.lostFocusCommand;
            }
        }

        private bool CanExecuteTextLostFocusCommand(object arg)
        {
            return true;
        }

        /// <summary>
        /// Expects the TextBox that lost focus and chooses the rule by its Name; only the box's
        /// Text is rewritten here, never Angle or ImageCount directly. Angle text is held between
        /// 10 and 360 and defaults to "360", and image-count text is held between 1 and 36 and
        /// defaults to "1".
        /// </summary>
        private void ExecuteTextLostFocusCommand(object obj)
        {
            TextBox textbox = obj as TextBox;

            double angle = 0.0f;

            int imageCount = 0;
            if (textbox.Name.Equals("TextAngle"))
            {
                if (!string.IsNullOrEmpty(textbox.Text))
                {
                    if (!double.TryParse(textbox.Text, out angle))
                    {
                        textbox.Text = "360";
                        return;
                    }

                    // TryParse accepts leading or trailing spaces, so this check catches parsed
                    // text that still holds a space. Example: "500" becomes "360" and "5" becomes
                    // "10".
                    if (textbox.Text.Contains(' ') == false)
                    {
                        if (Convert.ToDouble(textbox.Text) > 360)
                        {
                            textbox.Text = "360";
                        }
                        if (Convert.ToDouble(textbox.Text) < 10)
                        {
                            textbox.Text = "10";
                        }
                    }
                    else
                    {
                        textbox.Text = "360";
                    }
                }
                else
                    textbox.Text = "360";
            }

            if (textbox.Name.Equals("TextImageCount"))
            {
                if (!string.IsNullOrEmpty(textbox.Text))
                {
                    if (!Int32.TryParse(textbox.Text, out imageCount))
                    {
                        // Unlike the angle branch there is no return here, and the replacement "1"
                        // then passes the checks below unchanged. Example: "40" becomes "36".
                        textbox.Text = "1";
                    }

                    if (textbox.Text.Contains(' ') == false)
                    {
                        if (Convert.ToInt32(textbox.Text) > 36)
                        {
                            textbox.Text = "36";
                        }
                        if (Convert.ToInt32(textbox.Text) < 1)
                        {
                            textbox.Text = "1";
                        }
                    }
                    else
                    {
                        textbox.Text = "1";
                    }
                }
                else
                    textbox.Text = "1";
            }
        }
    }
}
