/*
 * Holds font choices for binding: a selected font name that builds a WPF display font, a font size
 * typed as text that is parsed into a numeric size, and an event raised on each numeric size
 * assignment. The nested FontFamily enum hides System.Windows.Media.FontFamily inside the class,
 * which is why the display font uses the fully qualified type name.
 */
using Melvevan.WS.Model.Mvvm;
using System;
using ViewerControlLayout.Events;
using System.Windows.Media;

namespace ViewerControlLayout.ViewModels
{
    public class FontViewModel : BindableObject
    {
        public enum FontFamily
        {
            SegoeUI,
            Arial,
            /// <summary>
            /// 微软雅黑
            /// </summary>
            微软雅黑
        }

        private FontFamily fontFamilyValue;

        public FontFamily FontFamilyValue
        {
            get { return fontFamilyValue; }
            set 
            { 
                fontFamilyValue = value;
                RaisePropertyChanged("FontFamilyValue");
            }
        }

        private object selectedFontFamilyValue;

        public object SelectedFontFamilyValue
        {
            get { return selectedFontFamilyValue; }
            set 
            { 
                selectedFontFamilyValue = value;
                // A null or empty value leaves the previous display font in place while the
                // selected value still updates.
                if(value != null && value.ToString() != "")//记住！！初始值尽量确定且唯一
                {
                    // The value's ToString text is passed as the family name, so an enum member
                    // such as Arial arrives as its member name.
                    DisplayFontFamily = new System.Windows.Media.FontFamily(value.ToString());
                }                
                RaisePropertyChanged("SelectedFontFamilyValue");
            }
        }       

        /// <summary>
        /// Starts as "14" while SelectedFontSize starts at 6; the two only agree once this setter
        /// parses a value.
        /// </summary>
        string selectedFontSizeStr = 14.ToString();

        public string SelectedFontSizeStr
        {
            get { return selectedFontSizeStr; }
            set 
            {
                selectedFontSizeStr = value;                
                if ("" != value)
                {
                    double size = double.Epsilon;
                    if (double.TryParse(value, out size))
                    {
                        // Unparsable text is still stored and raised but leaves the numeric size
                        // unchanged, and an equal size is skipped so the change event does not
                        // fire again.
                        if (size != SelectedFontSize) SelectedFontSize = size;
                    }
                }
                RaisePropertyChanged("SelectedFontSizeStr"); 
            }
        }

        double selectedFontSize = 6;//初始值：防止height为0，绑定不上

        /// <summary>
        /// 选中的字体大小
        /// </summary>
        public double SelectedFontSize
        {
            get { return selectedFontSize; }
            set 
            { 
                selectedFontSize = value;                
                // The event fires on every assignment, even when the value is unchanged, and
                // before the property-change notification.
                var handler = SelectedFontSizeChanged;
                if (null != handler) handler(this, new FontSizeChangedEventArgs(selectedFontSize));
                RaisePropertyChanged("SelectedFontSize");
            }
        }

        public event EventHandler<FontSizeChangedEventArgs> SelectedFontSizeChanged;

        private System.Windows.Media.FontFamily displayFontFamily;

        public System.Windows.Media.FontFamily DisplayFontFamily
        {
            get { return displayFontFamily; }
            set 
            { 
                displayFontFamily = value;
                RaisePropertyChanged("DisplayFontFamily");
            }
        }
    }    
}
