// Plain stand-in for the FusionSubstrate fusion engine's model types (FusionSubstrate.Models): the
// imaging and volume kinds, the synchronisation modes, the fusion layouts with their cell tables,
// and the SUV range presets by body part.
using System;
using MelveVanRenderer;

namespace FusionSubstrate.Models
{
    /// <summary>What a cell shows: MR the anatomical series (CT or MR), PT the functional one, CT the
    /// two fused; MPR a plain reformat.</summary>
    public enum ImagingType { MR, CT, PT, MPR }

    public enum VolumeModality { MR, PT, CT }

    /// <summary>Which cells share pan and zoom. The interactors use the ST_* names for the same
    /// modes as the view model's MODE_* (same plane, same imaging type, all cells, active cell only);
    /// ST_SINGLE_SELECTION is a mode of its own that also moves the active cell only.</summary>
    public enum SynchronizationType
    {
        MODE_NONE, MODE_PLANE, MODE_PURE, MODE_FULL, ST_SINGLE_SELECTION,
        ST_MULTI_PICTURE_MANIPULATE = MODE_NONE,
        ST_REFERENCE_SYNCHRONIZATION = MODE_PLANE,
        ST_IMAGE_LINKAGE = MODE_PURE,
        ST_MULTI_SERIES = MODE_FULL,
    }

    public enum FusionLayout { LT_1x1, LT_2x2, LT_3x3 }

    /// <summary>The cell table of each layout, row by row: imaging type and plane of each cell.</summary>
    public static class FusionLayoutLUT
    {
        private static Tuple<ImagingType, DicomPlanes> C(ImagingType t, DicomPlanes p) => Tuple.Create(t, p);

        public static Tuple<ImagingType, DicomPlanes>[][] GetLayoutLut(FusionLayout layout)
        {
            switch (layout)
            {
                case FusionLayout.LT_2x2:
                    return new[] {
                        new[] { C(ImagingType.CT, DicomPlanes.PLANE_TRA), C(ImagingType.CT, DicomPlanes.PLANE_SAG) },
                        new[] { C(ImagingType.CT, DicomPlanes.PLANE_COR), C(ImagingType.PT, DicomPlanes.PLANE_VOL) } };
                case FusionLayout.LT_3x3:
                    var planes = new[] { DicomPlanes.PLANE_TRA, DicomPlanes.PLANE_SAG, DicomPlanes.PLANE_COR };
                    return Array.ConvertAll(new[] { ImagingType.MR, ImagingType.PT, ImagingType.CT }, t => Array.ConvertAll(planes, p => C(t, p)));
                default:
                    return new[] { new[] { C(ImagingType.CT, DicomPlanes.PLANE_TRA) } };
            }
        }

        public static void FetchLayoutRank(FusionLayout layout, out int rows, out int columns)
        {
            var lut = GetLayoutLut(layout);
            rows = lut.Length;
            columns = lut[0].Length;
        }
    }

    public enum PresetSUVType { DEF_PRESET }

    /// <summary>SUV display ranges: the default preset depends on the body part examined.</summary>
    public static class PETSUVRangeLUT
    {
        public static void GetFinalRange(PresetSUVType type, string bodyPart, ref double low, ref double high)
        {
            string part = (bodyPart ?? string.Empty).ToUpperInvariant();
            low = 0;
            high = part.Contains("BRAIN") || part.Contains("HEAD") ? 10 : 5;
        }
    }
}
