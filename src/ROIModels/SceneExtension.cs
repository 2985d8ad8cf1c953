/*
 * Writes a raw pixel buffer with its size, spacing and representation into the scene image's
 * dataset, the same dataset the pixel lookups in SceneImgExtension read. It can also store the ROI
 * offset and scale that those lookups apply.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dicom;

namespace ViewerControlLayout.ROIModels
{
    public static class SceneExtension
    {
        public static void UpdateFusionROIDataset(this FusionScene pScene, byte[] pixelData, ushort width, ushort height, double pixSpacing, ushort pixelRepresentation = 0, Vector? pOffset = null, Vector? pScale = null)
        {
            // A null buffer leaves both the dataset and the ROI values unchanged.
            if (pixelData == null)
                return;
            FusionSceneImg img = pScene.GetSceneImage();
            img.GetDatasetByRef().AddOrUpdate(DicomTag.PixelData, pixelData);
            img.GetDatasetByRef().AddOrUpdate(DicomTag.Columns, width);
            img.GetDatasetByRef().AddOrUpdate(DicomTag.Rows, height);
            // Square pixels: the same spacing is written for both axes with three decimals and a
            // point whatever the locale, e.g. 0.5 becomes "0.500\0.500".
            img.GetDatasetByRef().AddOrUpdate(DicomTag.PixelSpacing, String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.000}\\{1:0.000}", pixSpacing, pixSpacing));
            img.GetDatasetByRef().AddOrUpdate(DicomTag.PixelRepresentation, pixelRepresentation);

            // Offset and scale are set only together; passing just one of them keeps both earlier
            // values.
            if (pOffset != null && pScale != null)
            {
                pScene.RoiSrcOffset = pOffset.Value;
                pScene.RoiSrcScale = pScale.Value;
            }
        }
    }
}
