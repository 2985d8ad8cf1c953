/*
 * Turns a canvas point over a scene image into a pixel of that image's dataset and reads a value
 * there. IsPixelInside gates both lookups. The point is then made relative to the image's rotated
 * corner, shifted by the scene's ROI offset, scaled to a row and column, and read from a pixel
 * grid rotated like the display. TryGetSUValue passes the raw sample to the SU calculation,
 * TryGetHuValueEx applies the rescale, and GetSUValue formats the result for PT images.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Dicom;

using FusionSubstrate.Fuser;

namespace ViewerControlLayout.ROIModels
{
    public static class SceneImgExtension
    {
        /// <summary>
        /// Returns false for points off the image, or when the mapped pixel or pixel data is
        /// unusable.
        /// </summary>
        public static bool TryGetSUValue(this FusionSceneImg pSceneImg, Point pCoordinate, out double pSuv)
        {
            // The result mirrors this flag, so a point inside the image returns true even when the
            // SU calculation fails, leaving pSuv at 0.
            bool inside = pSceneImg.IsPixelInside(pCoordinate);
            pSuv = 0;
            int pixelValue = 0;
            if (inside)
            {
                //尺子在的画布位置
                Vector positionInImage = new Vector(pCoordinate.X, pCoordinate.Y) - pSceneImg.GetRotationVertex(pSceneImg.Visuals.First().TranslationPoint, pSceneImg.AngleRotation);

                ushort column = 0, row = 0;
                double rescale_intercept = 0, rescale_slope = 0;
                ushort pixelrepresent = 0;

                if (pSceneImg.GetDatasetByRef().TryGetSingleValue(DicomTag.RescaleIntercept, out double res_inter))
                    rescale_intercept = res_inter;

                if (pSceneImg.GetDatasetByRef().TryGetSingleValue(DicomTag.RescaleSlope, out double res_slope))
                    rescale_slope = res_slope;

                if (pSceneImg.GetDatasetByRef().TryGetSingleValue(DicomTag.Columns, out ushort columns))
                    column = columns;
                if (pSceneImg.GetDatasetByRef().TryGetSingleValue(DicomTag.Rows, out ushort rows))
                    row = rows;

                if (pSceneImg.GetDatasetByRef().TryGetSingleValue(DicomTag.PixelRepresentation, out ushort representation))
                    pixelrepresent = representation;

                // Offsets are fractions of the displayed size: a Height of 400 with RoiSrcOffset.Y
                // of 0.25 moves the position up by 100.
                positionInImage.Y -= pSceneImg.Height * pSceneImg.Parent.RoiSrcOffset.Y;
                positionInImage.X -= pSceneImg.Width * pSceneImg.Parent.RoiSrcOffset.X;

                byte[] pixelSource = pSceneImg.GetDatasetByRef().GetValues<byte>(DicomTag.PixelData);

                // Samples are two bytes each, so a 256 by 256 image needs at least 131072 bytes.
                if (pixelSource == null || pixelSource.Count() < column * row * 2)
                    return false;

                ushort[] sources = new ushort[column * row];
                // Longer pixel data, such as several frames, is cut to the first frame's bytes.
                System.Buffer.BlockCopy(pixelSource, 0, sources, 0, System.Math.Min(pixelSource.Length, sources.Length * sizeof(ushort)));

                // The pixel grid is rotated to match the displayed image. For 90 or 270 degrees
                // the width and height swap, so the position is mapped and the index taken with
                // the swapped row and column counts.
                ushort[] rotatedImage = pSceneImg.GetRotateImage(column, row, pSceneImg.ImageAngleRotation, sources);
                if (pSceneImg.ImageAngleRotation % 180 != 0)
                {
                    ushort temp = column;//cols
                    column = row;
                    row = temp;
                }
                // Divides by the scaled display size and stretches the result to the last index.
                // With Y 100, Height 400, RoiSrcScale.Y 0.5 and 256 rows, this is 100 / 200 * 255
                // = 127.5, which Math.Round takes to the even 128.
                int outY = (int)System.Math.Round(positionInImage.Y / (pSceneImg.Height * pSceneImg.Parent.RoiSrcScale.Y) * (row - 1));
                int outX = (int)System.Math.Round(positionInImage.X / (pSceneImg.Width * pSceneImg.Parent.RoiSrcScale.X) * (column - 1));

                // Rejects rows and columns off the grid; a small negative value such as -0.4
                // rounds to 0 and is kept.
                if (!(outY < row && outY >= 0 && outX < column) || outX < 0)
                    return false;
                // Guards the flat index into the rotated array of column * row samples.
                if (outY * column + outX < 0 || outY * column + outX >= column * row)
                {
                    return false;
                }
                pixelValue = rotatedImage[outY * column + outX];

                double suv = 0;
                // The SU calculation reads its parameters from the same dataset through
                // DicomFuserInfo.
                if (FuseStatics.CalculateSUValueFromPixel(new DicomFuserInfo(pSceneImg.GetDatasetByRef()), pixelValue, out suv))
                    pSuv = suv;

            }
            return inside;
        }

        /// <summary>
        /// Works like TryGetSUValue, but samples are read as signed 16-bit values and the rescale
        /// is applied here. The cast to int truncates toward zero, so -3.6 becomes -3.
        /// </summary>
        public static bool TryGetHuValueEx(this FusionSceneImg pSceneImg, Point pCoordinate, out int pHu)
        {
            bool inside = pSceneImg.IsPixelInside(pCoordinate);
            pHu = 0;

            if (inside)
            {
                Vector positionInImage = new Vector(pCoordinate.X, pCoordinate.Y) - pSceneImg.GetRotationVertex(pSceneImg.Visuals.First().TranslationPoint, pSceneImg.AngleRotation);

                ushort column = 0, row = 0;
                double rescale_intercept = 0, rescale_slope = 1;
                ushort pixelrepresent = 0;

                if (pSceneImg.GetDatasetByRef().TryGetSingleValue(DicomTag.RescaleIntercept, out double res_inter))
                    rescale_intercept = res_inter;

                if (pSceneImg.GetDatasetByRef().TryGetSingleValue(DicomTag.RescaleSlope, out double res_slope))
                    rescale_slope = res_slope;

                if (pSceneImg.GetDatasetByRef().TryGetSingleValue(DicomTag.Columns, out ushort columns))
                    column = columns;
                if (pSceneImg.GetDatasetByRef().TryGetSingleValue(DicomTag.Rows, out ushort rows))
                    row = rows;

                if (pSceneImg.GetDatasetByRef().TryGetSingleValue(DicomTag.PixelRepresentation, out ushort representation))
                    pixelrepresent = representation;

                positionInImage.Y -= pSceneImg.Height * pSceneImg.Parent.RoiSrcOffset.Y;
                positionInImage.X -= pSceneImg.Width * pSceneImg.Parent.RoiSrcOffset.X;

                byte[] pixelSource = pSceneImg.GetDatasetByRef().GetValues<byte>(DicomTag.PixelData);

                if (pixelSource == null || pixelSource.Count() < column * row * 2)
                    return false;

                // Signed samples: the stored bits 0xFFFF read as -1 here but as 65535 in the SU
                // path.
                short[] sources = new short[column * row];
                System.Buffer.BlockCopy(pixelSource, 0, sources, 0, System.Math.Min(pixelSource.Length, sources.Length * sizeof(short)));
                short[] rotatedImage = pSceneImg.GetRotateImage(column, row, pSceneImg.ImageAngleRotation, sources);
                // For 90 or 270 degrees the counts swap, as in the SU path.
                if (pSceneImg.ImageAngleRotation % 180 != 0)
                {
                    ushort temp = column;
                    column = row;
                    row = temp;
                }
                int outY = (int)System.Math.Round(positionInImage.Y / (pSceneImg.Height * pSceneImg.Parent.RoiSrcScale.Y) * (row - 1));
                int outX = (int)System.Math.Round(positionInImage.X / (pSceneImg.Width * pSceneImg.Parent.RoiSrcScale.X) * (column - 1));
                if (!(outY < row && outY >= 0 && outX < column) || outX < 0)
                    return false;
                //out of bounds
                if (outY * column + outX < 0 || outY * column + outX >= column * row)
                {
                    return false;
                }
                // Applies the rescale: value = stored * slope + intercept. For example, stored
                // 1024 with slope 1 and intercept -1024 gives 0. A missing RescaleSlope leaves
                // slope at its default of 1.
                pHu = (int)(rotatedImage[outY * column + outX] * rescale_slope + rescale_intercept);
            }
            return inside;
        }

        /// <summary>
        /// True only strictly inside the displayed image rectangle.
        /// </summary>
        public static bool IsPixelInside(this FusionSceneImg pSceneImg, Point coordinate)
        {
            //get image pixel size
            Image img = pSceneImg.Visuals.Last().VisualElement as Image;
            // The last visual must be an Image; its Width and Height give the displayed size
            // before rotation.
            double width = img.Width;
            double height = img.Height;

            Vector vec;
            // Non-square images are tested from the rotated corner, square ones from the absolute
            // position of the first visual's translation point.
            if (width != height)
                vec = pSceneImg.GetRotationVertex(pSceneImg.Visuals.First().TranslationPoint, pSceneImg.AngleRotation);
            else
                vec = pSceneImg.GetAbsPosition(pSceneImg.Visuals.First().TranslationPoint);

            // A quarter turn swaps the extents, so a 300 by 200 image at 90 degrees is tested as
            // 200 wide and 300 high.
            if (pSceneImg.ImageAngleRotation % 180 != 0)
            {
                double temp = width;
                width = height;
                height = temp;
            }

            return vec.X < coordinate.X && coordinate.X < (vec.X + width) && vec.Y < coordinate.Y && coordinate.Y < (vec.Y + height);
        }

        public static string GetModality(this FusionSceneImg pSceneImg)
        {
            return DicomFuserInfo.GetDcmModality(pSceneImg.GetDatasetByRef());
        }

        public static bool IsPTModality(this FusionSceneImg pSceneImg)
        {
            // Compares the dataset modality with the PT constant by exact string equality.
            return DicomFuserInfo.GetDcmModality(pSceneImg.GetDatasetByRef()).Equals(DicomFuserInfo.PT_MODALITY);
        }

        /// <summary>
        /// Returns "*" for non-PT images and for points off the image. Otherwise it returns the SU
        /// value with one decimal in the current culture, so 2.345 gives 2.3 or 2,3.
        /// </summary>
        public static string GetSUValue(this FusionSceneImg pSceneImg, Point coordinate)
        {
            if (!IsPTModality(pSceneImg))
                return "*";
            // The lookup expects an absolute position, so the coordinate is converted first.
            Vector pos = pSceneImg.GetAbsPosition(new Vector(coordinate.X, coordinate.Y));
            if (TryGetSUValue(pSceneImg, new Point(pos.X, pos.Y), out double suv))
            {
                return suv.ToString("0.0");
            }
            else
            {
                return "*";
            }
        }
    }
}
