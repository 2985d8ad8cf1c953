// Plain stand-in for the MelveVanRenderer volume renderer: DicomPixelDataFactory makes the
// empty pixel data (and its dataset) that a renderer frame is added to with AddFrame.
using Dicom;
using Dicom.Imaging;

namespace MelveVanRenderer
{
    public static class DicomPixelDataFactory
    {
        /// <summary>
        /// One frame size: 8 bits unsigned grey, 16 bits signed grey (the renderer's raw and MPR
        /// values), 24 bits RGB.
        /// </summary>
        public static DicomPixelData CreateDicomPixelData(int width, int height, int bpp)
        {
            bool colour = bpp == 24;
            ushort bits = (ushort)(colour ? 8 : bpp);
            var dataset = new DicomDataset();
            dataset.AddOrUpdate(DicomTag.Columns, (ushort)width);
            dataset.AddOrUpdate(DicomTag.Rows, (ushort)height);
            dataset.AddOrUpdate(DicomTag.BitsAllocated, bits);
            var pixelData = DicomPixelData.Create(dataset, true);
            pixelData.BitsStored = bits;
            pixelData.HighBit = (ushort)(bits - 1);
            pixelData.SamplesPerPixel = (ushort)(colour ? 3 : 1);
            pixelData.PixelRepresentation = bits == 16 ? PixelRepresentation.Signed : PixelRepresentation.Unsigned;
            pixelData.PhotometricInterpretation = colour ? PhotometricInterpretation.Rgb : PhotometricInterpretation.Monochrome2;
            if (colour) dataset.AddOrUpdate(DicomTag.PlanarConfiguration, (ushort)0);
            return pixelData;
        }
    }
}
