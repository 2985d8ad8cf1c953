/*
 * Holds one image's DICOM header values and its pixel array as a bindable object for the viewer.
 * Some members are full properties whose setters store the value and raise a change notice under
 * the property's name, so bound controls refresh. All other members are plain auto-properties that
 * send no notice, so a binding to one of them does not update when it is set later. Many numeric
 * DICOM values, such as slice thickness, kVp and rescale intercept, are stored as strings, so
 * callers must parse them before doing arithmetic.
 */
using Melvevan.WS.Model.Mvvm;
using System;

namespace ViewerControlLayout
{
    /// <summary>
    /// 图像实体类
    /// </summary>
    public class ImageModule : BindableObject
    {
        /// <summary>
        /// The UIDs are plain auto-properties, so changing one after binding raises no notice.
        /// </summary>
        public string sopInstanceUID { get; set; }
        public string seriesInstanceUID { get; set; }

        private string instanceNumber;//InstanceNumber
        /// <summary>
        /// 图像编号
        /// </summary>
        public string InstanceNumber
        {
            get
            {
                return instanceNumber;
            }

            set
            {
                instanceNumber = value;
                // The setter notifies on every assignment without comparing against the old value,
                // and the literal must stay equal to the property name for name-based bindings to
                // pick up the change.
                this.RaisePropertyChanged("InstanceNumber");
            }
        }

        /// <summary>
        /// Stored as a number, unlike SliceThickness below, so it can be sorted or compared
        /// directly.
        /// </summary>
        private double sliceLocation;
        /// <summary>
        /// 切片位置
        /// </summary>
        public double SliceLocation
        {
            get
            {
                return sliceLocation;
            }

            set
            {
                sliceLocation = value;
                this.RaisePropertyChanged("SliceLocation");
            }
        }

        /// <summary>
        /// Kept as text, so arithmetic on thickness needs parsing first.
        /// </summary>
        private string sliceThickness;
        /// <summary>
        /// 层厚
        /// </summary>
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

        /// <summary>
        /// 机架倾角
        /// </summary>
        public double gantryTilt { get; set; }

        /// <summary>
        /// The reconstruction center and scan field of view are plain values with no change notice,
        /// unlike ReconFov.
        /// </summary>
        public double reconCenterX { get; set; }
        public double reconCenterY { get; set; }

        public double scanFOV { get; set; }
        private double reconFOV;//ReconstructionFieldOfView
        /// <summary>
        /// 重建视野
        /// </summary>
        public double ReconFov
        {
            get
            {
                return reconFOV;
            }

            set
            {
                reconFOV = value;
                // The notice uses the property name ReconFov, not the field name reconFOV.
                this.RaisePropertyChanged("ReconFov");
            }
        }
        /// <summary>
        /// 图像分辨率
        /// </summary>
        public string matrix { get; set; }
        /// <summary>
        /// The name of the file the image was read from, if a caller fills it.
        /// </summary>
        public string dcmFileName { get; set; }

        private string kernel;//ReconstructionAlgorithm
        /// <summary>
        /// 重建算法
        /// </summary>
        public string Kernel
        {
            get
            {
                return kernel;
            }

            set
            {
                kernel = value;
                this.RaisePropertyChanged("Kernel");
            }
        }

        /// <summary>
        /// A numeric flag; this class gives no meaning to its values.
        /// </summary>
        public ushort isArchived { get; set; }

        private string institutionName;
        /// <summary>
        /// 机构名
        /// </summary>
        public string InstitutionName
        {
            get
            {
                return institutionName;
            }

            set
            {
                institutionName = value;
                this.RaisePropertyChanged("InstitutionName");
            }
        }

        public string imageType { get; set; }

        /// <summary>
        /// Date and time are kept in two separate DateTime members, so a caller needs both to get
        /// the full creation moment.
        /// </summary>
        private DateTime instanceCreationDate;
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime InstanceCreationDate
        {
            get
            {
                return instanceCreationDate;
            }

            set
            {
                instanceCreationDate = value;
                this.RaisePropertyChanged("InstanceCreationDate");
            }
        }

        /// <summary>
        /// This member shares its summary with InstanceCreationDate but holds the time part.
        /// </summary>
        private DateTime instanceCreationTime;
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime InstanceCreationTime
        {
            get
            {
                return instanceCreationTime;
            }

            set
            {
                instanceCreationTime = value;
                this.RaisePropertyChanged("InstanceCreationTime");
            }
        }

        public string sopClassUID { get; set; }

        public string contrastBolusAgent { get; set; }

        private string kvp;//KVP
        /// <summary>
        /// 电压
        /// </summary>
        public string Kvp
        {
            get
            {
                return kvp;
            }

            set
            {
                kvp = value;
                this.RaisePropertyChanged("Kvp");
            }
        }

        private string xRayTubeCurrent;//XRayTubeCurrentInuA
        /// <summary>
        /// 管电流
        /// </summary>
        public string XRayTubeCurrent
        {
            get
            {
                return xRayTubeCurrent;
            }

            set
            {
                xRayTubeCurrent = value;
                this.RaisePropertyChanged("XRayTubeCurrent");
            }
        }

        private string patientID;
        /// <summary>
        /// 病人ID
        /// </summary>
        public string PatientID
        {
            get
            {
                return patientID;
            }

            set
            {
                patientID = value;
                this.RaisePropertyChanged("PatientID");
            }
        }

        /// <summary>
        /// Kept in the raw DICOM age text form, so it is not a number of years.
        /// </summary>
        private string patientAge;//PatientAge__:053Y
        /// <summary>
        /// 年龄
        /// </summary>
        public string PatientAge
        {
            get
            {
                return patientAge;
            }

            set
            {
                patientAge = value;
                this.RaisePropertyChanged("PatientAge");
            }
        }

        private string patientSex;// PatientSex__:M
        /// <summary>
        /// 性别
        /// </summary>
        public string PatientSex
        {
            get
            {
                return patientSex;
            }

            set
            {
                patientSex = value;
                this.RaisePropertyChanged("PatientSex");
            }
        }

        private string manufacturerModelName;// ManufacturerModelName
        /// <summary>
        /// 设备型号
        /// </summary>
        public string ManufacturerModelName
        {
            get
            {
                return manufacturerModelName;
            }

            set
            {
                manufacturerModelName = value;
                this.RaisePropertyChanged("ManufacturerModelName");
            }
        }

        private string studyDate;//StudyDate
        /// <summary>
        /// 检查时间
        /// </summary>
        public string StudyDate
        {
            get
            {
                return studyDate;
            }

            set
            {
                studyDate = value;
                this.RaisePropertyChanged("StudyDate");
            }
        }


        /// <summary>
        /// The orientation and frame-of-reference values are kept as unparsed text.
        /// </summary>
        public string patientOrientation { get; set; }//PatientOrientation
        public string imageOrientation { get; set; }//ImageOrientation(Patient)
        public string frameOfReferenceUID { get; set; }//FrameOfReferenceUID

        public string samplePerPixel { get; set; }//SamplePerPixel
        public string photometricInterpretation { get; set; }//PhotometricInterpretation
           /// <summary>
           /// Rows and columns are the pixel-matrix size; rows times columns should equal the
           /// length of pixelData.
           /// </summary>
           public ushort rows { get; set; }//Rows
           public ushort columns { get; set; }//Columns

        /// <summary>
        /// Spacing stays as text, so a caller must split and parse it to get row and column
        /// spacing.
        /// </summary>
        public string pixelSpacing { get; set; }//PixelSpacing

        /// <summary>
        /// The file meta information values are copied for display or export only; nothing here
        /// uses them.
        /// </summary>
        public double fileMetaInformationGroupLength { get; set; }//FileMetaInformationGroupLength
        public string fileMetaInformationVersion { get; set; }//FileMetaInformationVersion
        public string mediaStorageSOPClassUID { get; set; }//MediaStorageSOPClassUID
        public string mediaStorageSOPInstanceUID { get; set; }//MediaStorageSOPInstanceUID
        public string implementationClassUID { get; set; }//ImplementationClassUID
        public string implementationVersionName { get; set; }//ImplementationVersionName

        private DateTime acquisitionTime;//AcquisitionTime
        /// <summary>
        /// 扫描时间
        /// </summary>
        public DateTime AcquisitionTime
        {
            get
            {
                return acquisitionTime;
            }

            set
            {
                acquisitionTime = value;
                this.RaisePropertyChanged("AcquisitionTime");
            }
        }

        /// <summary>
        /// Kept as text and never parsed in this class.
        /// </summary>
        public string revolutionTime { get; set; }//RevolutionTime

        /// <summary>
        /// These bit-layout values describe how pixelData is laid out; pixelRepresentation tells
        /// whether samples are signed even though the array below is unsigned.
        /// </summary>
        public ushort bitsAllocated { get; set; }//BitsAllocated
        public ushort bitsStored { get; set; }//BitsStored
        public ushort highBit { get; set; }//HighBit
        public ushort pixelRepresentation { get; set; }//PixelRepresentation
        /// <summary>
        /// The window defaults are numbers, unlike rescaleIntercept, which is text while
        /// rescaleSlope is a double, so converting to stored units needs parsing the intercept
        /// first.
        /// </summary>
        public double windowCenter { get; set; }//WindowCenter
        public double windowWidth { get; set; }//WindowWidth
        public string rescaleIntercept { get; set; }//RescaleIntercept
        public double rescaleSlope { get; set; }//RescaleSlope

        /// <summary>
        /// Raw samples as ushort; signed data must be reinterpreted by the caller using
        /// pixelRepresentation.
        /// </summary>
        public ushort[] pixelData { get; set; }


        /// <summary>
        /// Kept as the raw position text, not split into x, y and z.
        /// </summary>
        public string imagePositionPatient { get; set; }//ImagePositionPatient

        /// <summary>
        /// The transfer syntax is kept as its UID text.
        /// </summary>
        public string transferSyntaxUID { get; set; }

    }
}
