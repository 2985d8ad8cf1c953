using Dicom;
using Dicom.Imaging;
using FusionSubstrate.Fuser;
using MelveVanRenderer;

namespace ViewerControlLayout.Helpers
{
    public static class DicomPixelDataFactoryExtension
    {
        /// <summary>
        /// Pixel data for a renderer frame of a PT volume: the renderer's frame format, marked PT
        /// and shown as inverse grey (MONOCHROME1), the way PET projections are read.
        /// </summary>
        public static DicomPixelData CreateDicomPixelDataForPt(int width, int height, int bpp)
        {
            var pixelData = DicomPixelDataFactory.CreateDicomPixelData(width, height, bpp);
            pixelData.Dataset.AddOrUpdate(DicomTag.Modality, DicomFuserInfo.PT_MODALITY);
            if (pixelData.SamplesPerPixel == 1)
                pixelData.PhotometricInterpretation = PhotometricInterpretation.Monochrome1;
            return pixelData;
        }
    }
}
