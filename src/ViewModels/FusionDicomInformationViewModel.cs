/*
 * Holds the text shown in a fusion cell's corners as bindable properties. Every setter stores its
 * value and raises PropertyChanged with the property's name, even when the value is unchanged. Two
 * helpers fill some of these properties from other objects: SetZoomRatio from a FusionScene's
 * Scale, and SetDicomInfo from a DicomDataset. Both do nothing on null, which leaves the last
 * values on screen. The remaining properties are plain stores with no logic of their own.
 */
using System.Windows;
using Dicom;
using Melvevan.WS.Model.Mvvm;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout.ViewModels
{
    /// <summary>
    /// Corner information of one fusion cell, bound by FusionDicomInformationView: window, slice
    /// number, orientation letters, zoom and the slice's DICOM values.
    /// </summary>
    public class FusionDicomInformationViewModel : BindableObject
    {
        private int textWWValue;
        private int textWLValue;
        /// <summary>
        /// Text fields start empty rather than null, so bound text shows nothing before the first
        /// update.
        /// </summary>
        private string leftPosition = string.Empty;
        private string bottomPosition = string.Empty;
        /// <summary>
        /// Hidden rather than Collapsed, so the slice number keeps its layout space while it is not
        /// shown.
        /// </summary>
        private Visibility isInstanceNumberShow = Visibility.Hidden;
        private string instanceNumberText = string.Empty;
        private string zoomText = string.Empty;
        private string sliceThickness = string.Empty;
        private string reconFOV = string.Empty;

        public int TextWWValue
        {
            get
            {
                return textWWValue;
            }

            set
            {
                textWWValue = value;
                // Each name string here and below must match its property name exactly, or
                // bindings to that property will not refresh.
                this.RaisePropertyChanged("TextWWValue");
            }
        }

        public int TextWLValue
        {
            get
            {
                return textWLValue;
            }

            set
            {
                textWLValue = value;
                this.RaisePropertyChanged("TextWLValue");
            }
        }

        public string LeftPosition
        {
            get
            {
                return leftPosition;
            }

            set
            {
                leftPosition = value;
                this.RaisePropertyChanged("LeftPosition");
            }
        }

        public string BottomPosition
        {
            get
            {
                return bottomPosition;
            }

            set
            {
                bottomPosition = value;
                this.RaisePropertyChanged("BottomPosition");
            }
        }

        public Visibility IsInstanceNumberShow
        {
            get
            {
                return isInstanceNumberShow;
            }

            set
            {
                isInstanceNumberShow = value;
                this.RaisePropertyChanged("IsInstanceNumberShow");
            }
        }

        /// <summary>
        /// The 1-based slice number of the cell's plane.
        /// </summary>
        public string InstanceNumberText
        {
            get
            {
                return instanceNumberText;
            }

            set
            {
                instanceNumberText = value;
                this.RaisePropertyChanged("InstanceNumberText");
            }
        }

        public string ZoomText
        {
            get
            {
                return zoomText;
            }

            set
            {
                zoomText = value;
                this.RaisePropertyChanged("ZoomText");
            }
        }

        public string SliceThickness
        {
            get
            {
                return sliceThickness;
            }

            set
            {
                sliceThickness = value;
                this.RaisePropertyChanged("SliceThickness");
            }
        }

        public string ReconFOV
        {
            get
            {
                return reconFOV;
            }

            set
            {
                reconFOV = value;
                this.RaisePropertyChanged("ReconFOV");
            }
        }

        /// <summary>
        /// Shows the scene's zoom as a percentage, e.g. scale 1.5 gives "150%".
        /// </summary>
        public void SetZoomRatio(FusionScene pScene)
        {
            // A null scene leaves the previous zoom text in place instead of clearing it.
            if (pScene == null) return;
            // The {0:0} format rounds to a whole number, so scale 1.234 gives 123.4, shown as
            // "123%", and scale 0.5 gives "50%".
            ZoomText = string.Format("{0:0}%", pScene.Scale * 100);
        }

        /// <summary>
        /// Takes the slice thickness and reconstruction diameter of the dataset the scene image was
        /// made from; a missing tag shows as empty.
        /// </summary>
        public void SetDicomInfo(DicomDataset pDataset)
        {
            if (pDataset == null) return;
            // With a string default, the DS value comes back as its text, such as "2.5", and is
            // not parsed to a number.
            SliceThickness = pDataset.GetSingleValueOrDefault(DicomTag.SliceThickness, string.Empty);
            // The two tags are read independently, so a dataset holding only one of them fills
            // that field and empties the other.
            ReconFOV = pDataset.GetSingleValueOrDefault(DicomTag.ReconstructionDiameter, string.Empty);
        }
    }
}
