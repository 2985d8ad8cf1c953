// Stand-in for fo-dicom 4 (not served by any registry): DicomTag (the tags the callers use, with
// their VR from the DICOM standard, so implicit VR files can be read), DicomVR, DicomUID,
// the little endian transfer syntaxes and DicomDataException.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Dicom
{
    public class DicomDataException : Exception
    {
        public DicomDataException(string message) : base(message) { }
    }

    public sealed class DicomVR
    {
        private static readonly Dictionary<string, DicomVR> All = new Dictionary<string, DicomVR>();

        private DicomVR(string code, bool isString, int unitSize, bool longLength)
        {
            Code = code; IsString = isString; UnitSize = unitSize; LongLength = longLength;
            All[code] = this;
        }

        public string Code { get; }
        internal bool IsString { get; }
        /// <summary>Bytes of one binary value (0 for strings and sequences).</summary>
        internal int UnitSize { get; }
        /// <summary>Explicit VR: 2 reserved bytes and a 4-byte length.</summary>
        internal bool LongLength { get; }

        public static readonly DicomVR AE = new DicomVR("AE", true, 0, false), AS = new DicomVR("AS", true, 0, false),
            AT = new DicomVR("AT", false, 4, false), CS = new DicomVR("CS", true, 0, false), DA = new DicomVR("DA", true, 0, false),
            DS = new DicomVR("DS", true, 0, false), DT = new DicomVR("DT", true, 0, false), FD = new DicomVR("FD", false, 8, false),
            FL = new DicomVR("FL", false, 4, false), IS = new DicomVR("IS", true, 0, false), LO = new DicomVR("LO", true, 0, false),
            LT = new DicomVR("LT", true, 0, false), OB = new DicomVR("OB", false, 1, true), OD = new DicomVR("OD", false, 8, true),
            OF = new DicomVR("OF", false, 4, true), OL = new DicomVR("OL", false, 4, true), OW = new DicomVR("OW", false, 2, true),
            PN = new DicomVR("PN", true, 0, false), SH = new DicomVR("SH", true, 0, false), SL = new DicomVR("SL", false, 4, false),
            SQ = new DicomVR("SQ", false, 0, true), SS = new DicomVR("SS", false, 2, false), ST = new DicomVR("ST", true, 0, false),
            TM = new DicomVR("TM", true, 0, false), UC = new DicomVR("UC", true, 0, true), UI = new DicomVR("UI", true, 0, false),
            UL = new DicomVR("UL", false, 4, false), UN = new DicomVR("UN", false, 1, true), UR = new DicomVR("UR", true, 0, true),
            US = new DicomVR("US", false, 2, false), UT = new DicomVR("UT", true, 0, true),
            OV = new DicomVR("OV", false, 8, true), SV = new DicomVR("SV", false, 8, true), UV = new DicomVR("UV", false, 8, true);

        internal static DicomVR Parse(string code)
        {
            return All.TryGetValue(code, out var vr) ? vr : throw new DicomDataException("Unknown VR: " + code);
        }

        internal static bool TryParse(string code, out DicomVR vr) => All.TryGetValue(code, out vr);

        public override string ToString() => Code;
    }

    public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
    {
        private static readonly Dictionary<uint, DicomVR> KnownVRs = new Dictionary<uint, DicomVR>();

        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        public ushort Group { get; }
        public ushort Element { get; }

        internal uint Key => ((uint)Group << 16) | Element;

        private static DicomTag Known(ushort group, ushort element, DicomVR vr)
        {
            var tag = new DicomTag(group, element);
            KnownVRs[tag.Key] = vr;
            return tag;
        }

        /// <summary>The VR of this tag from the dictionary, used where the file (implicit VR) or the caller gives none.</summary>
        internal DicomVR DefaultVR
        {
            get
            {
                // Only the tags listed below are in this stub's dictionary, so any other standard
                // tag falls through to the rules here and mostly ends up as UN. fo-dicom instead
                // takes the VR from the full DICOM dictionary, which also affects the VR that
                // AddOrUpdate(tag, values) encodes with.
                if (KnownVRs.TryGetValue(Key, out var vr)) return vr;
                if (Element == 0) return DicomVR.UL;
                if ((Group & 0xFF00) == 0x6000 && (Group & 1) == 0)
                {
                    // Overlay planes: rows, columns, origin and data.
                    switch (Element)
                    {
                        case 0x0010: case 0x0011: case 0x0100: case 0x0102: return DicomVR.US;
                        case 0x0050: return DicomVR.SS;
                        case 0x0040: return DicomVR.CS;
                        case 0x3000: return DicomVR.OW;
                    }
                }
                if ((Group & 1) == 1 && Element >= 0x0010 && Element <= 0x00FF) return DicomVR.LO;
                return DicomVR.UN;
            }
        }

        // Group 0002: file meta information.
        public static readonly DicomTag FileMetaInformationGroupLength = Known(0x0002, 0x0000, DicomVR.UL);
        public static readonly DicomTag FileMetaInformationVersion = Known(0x0002, 0x0001, DicomVR.OB);
        public static readonly DicomTag MediaStorageSOPClassUID = Known(0x0002, 0x0002, DicomVR.UI);
        public static readonly DicomTag MediaStorageSOPInstanceUID = Known(0x0002, 0x0003, DicomVR.UI);
        public static readonly DicomTag TransferSyntaxUID = Known(0x0002, 0x0010, DicomVR.UI);
        public static readonly DicomTag ImplementationClassUID = Known(0x0002, 0x0012, DicomVR.UI);
        public static readonly DicomTag ImplementationVersionName = Known(0x0002, 0x0013, DicomVR.SH);

        public static readonly DicomTag SpecificCharacterSet = Known(0x0008, 0x0005, DicomVR.CS);
        public static readonly DicomTag SOPClassUID = Known(0x0008, 0x0016, DicomVR.UI);
        public static readonly DicomTag SOPInstanceUID = Known(0x0008, 0x0018, DicomVR.UI);
        public static readonly DicomTag SeriesTime = Known(0x0008, 0x0031, DicomVR.TM);
        public static readonly DicomTag AcquisitionTime = Known(0x0008, 0x0032, DicomVR.TM);
        public static readonly DicomTag Modality = Known(0x0008, 0x0060, DicomVR.CS);
        public static readonly DicomTag ModalitiesInStudy = Known(0x0008, 0x0061, DicomVR.CS);
        public static readonly DicomTag InstitutionName = Known(0x0008, 0x0080, DicomVR.LO);
        public static readonly DicomTag SeriesDescription = Known(0x0008, 0x103E, DicomVR.LO);
        public static readonly DicomTag PatientName = Known(0x0010, 0x0010, DicomVR.PN);
        public static readonly DicomTag PatientID = Known(0x0010, 0x0020, DicomVR.LO);
        public static readonly DicomTag PatientSex = Known(0x0010, 0x0040, DicomVR.CS);
        public static readonly DicomTag PatientWeight = Known(0x0010, 0x1030, DicomVR.DS);
        public static readonly DicomTag BodyPartExamined = Known(0x0018, 0x0015, DicomVR.CS);
        public static readonly DicomTag SliceThickness = Known(0x0018, 0x0050, DicomVR.DS);
        public static readonly DicomTag RadiopharmaceuticalStartTime = Known(0x0018, 0x1072, DicomVR.TM);
        public static readonly DicomTag RadionuclideTotalDose = Known(0x0018, 0x1074, DicomVR.DS);
        public static readonly DicomTag RadionuclideHalfLife = Known(0x0018, 0x1075, DicomVR.DS);
        public static readonly DicomTag ReconstructionDiameter = Known(0x0018, 0x1100, DicomVR.DS);
        public static readonly DicomTag PatientPosition = Known(0x0018, 0x5100, DicomVR.CS);
        public static readonly DicomTag StudyInstanceUID = Known(0x0020, 0x000D, DicomVR.UI);
        public static readonly DicomTag SeriesInstanceUID = Known(0x0020, 0x000E, DicomVR.UI);
        public static readonly DicomTag SeriesNumber = Known(0x0020, 0x0011, DicomVR.IS);
        public static readonly DicomTag InstanceNumber = Known(0x0020, 0x0013, DicomVR.IS);
        public static readonly DicomTag ImagePositionPatient = Known(0x0020, 0x0032, DicomVR.DS);
        public static readonly DicomTag ImageOrientationPatient = Known(0x0020, 0x0037, DicomVR.DS);
        public static readonly DicomTag SliceLocation = Known(0x0020, 0x1041, DicomVR.DS);
        public static readonly DicomTag SamplesPerPixel = Known(0x0028, 0x0002, DicomVR.US);
        public static readonly DicomTag PhotometricInterpretation = Known(0x0028, 0x0004, DicomVR.CS);
        public static readonly DicomTag PlanarConfiguration = Known(0x0028, 0x0006, DicomVR.US);
        public static readonly DicomTag NumberOfFrames = Known(0x0028, 0x0008, DicomVR.IS);
        public static readonly DicomTag Rows = Known(0x0028, 0x0010, DicomVR.US);
        public static readonly DicomTag Columns = Known(0x0028, 0x0011, DicomVR.US);
        public static readonly DicomTag PixelSpacing = Known(0x0028, 0x0030, DicomVR.DS);
        public static readonly DicomTag BitsAllocated = Known(0x0028, 0x0100, DicomVR.US);
        public static readonly DicomTag BitsStored = Known(0x0028, 0x0101, DicomVR.US);
        public static readonly DicomTag HighBit = Known(0x0028, 0x0102, DicomVR.US);
        public static readonly DicomTag PixelRepresentation = Known(0x0028, 0x0103, DicomVR.US);
        public static readonly DicomTag WindowCenter = Known(0x0028, 0x1050, DicomVR.DS);
        public static readonly DicomTag WindowWidth = Known(0x0028, 0x1051, DicomVR.DS);
        public static readonly DicomTag RescaleIntercept = Known(0x0028, 0x1052, DicomVR.DS);
        public static readonly DicomTag RescaleSlope = Known(0x0028, 0x1053, DicomVR.DS);
        public static readonly DicomTag RadiopharmaceuticalInformationSequence = Known(0x0054, 0x0016, DicomVR.SQ);
        public static readonly DicomTag PixelData = Known(0x7FE0, 0x0010, DicomVR.OW);

        public bool Equals(DicomTag other) => other is object && other.Group == Group && other.Element == Element;
        public override bool Equals(object obj) => Equals(obj as DicomTag);
        public override int GetHashCode() => (int)Key;
        public int CompareTo(DicomTag other) => Key.CompareTo(other.Key);
        public override string ToString() => $"({Group:x4},{Element:x4})";
    }

    public class DicomUID
    {
        private DicomUID(string uid)
        {
            UID = uid;
        }

        public string UID { get; }

        /// <summary>A new UID under the 2.25 root: the decimal value of a random GUID (PS3.5 B.2).</summary>
        public static DicomUID Generate()
        {
            var value = new BigInteger(Guid.NewGuid().ToByteArray(), isUnsigned: true, isBigEndian: true);
            return new DicomUID("2.25." + value.ToString());
        }

        internal static readonly DicomUID ImplicitVRLittleEndian = new DicomUID("1.2.840.10008.1.2");
        internal static readonly DicomUID ExplicitVRLittleEndian = new DicomUID("1.2.840.10008.1.2.1");
        internal static readonly DicomUID SecondaryCaptureImageStorage = new DicomUID("1.2.840.10008.5.1.4.1.1.7");

        public override string ToString() => UID;
    }

    /// <summary>The little endian syntaxes that datasets are read and written in.</summary>
    internal sealed class DicomTransferSyntax
    {
        private DicomTransferSyntax(DicomUID uid, bool isExplicitVR)
        {
            UID = uid;
            IsExplicitVR = isExplicitVR;
        }

        public DicomUID UID { get; }
        public bool IsExplicitVR { get; }

        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax(DicomUID.ImplicitVRLittleEndian, false);
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax(DicomUID.ExplicitVRLittleEndian, true);

        /// <summary>
        /// The syntax the dataset is read in. Compressed syntaxes are explicit VR little endian with
        /// encapsulated pixel data, which the reader skips, so they read (and save) as explicit VR
        /// little endian; big endian and deflated datasets are refused.
        /// </summary>
        internal static DicomTransferSyntax Parse(string uid)
        {
            uid = (uid ?? string.Empty).Trim('\0', ' ');
            if (uid == ImplicitVRLittleEndian.UID.UID) return ImplicitVRLittleEndian;
            if (uid == "1.2.840.10008.1.2.2" || uid == "1.2.840.10008.1.2.1.99") throw new DicomDataException("Unsupported transfer syntax: " + uid);
            return ExplicitVRLittleEndian;
        }
    }
}
