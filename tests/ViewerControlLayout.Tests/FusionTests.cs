using Dicom;
using ViewerControlLayout.ViewModels;
using Xunit;

namespace ViewerControlLayout.Tests
{
    /// <summary>
    /// Fusion viewer parts that run without WPF types: the image data the ruler and the ROI
    /// figures read from a cell's dataset, the ruler's text and tick size per cell size, and the
    /// zero tolerance of the crosshair hit test.
    /// </summary>
    public class FusionTests
    {
        private static DicomDataset Slice(params (DicomTag tag, string value)[] extra)
        {
            var ds = new DicomDataset();
            ds.AddOrUpdate(DicomTag.Rows, (ushort)2);
            ds.AddOrUpdate(DicomTag.Columns, (ushort)3);
            ds.AddOrUpdate(DicomTag.BitsAllocated, (ushort)16);
            ds.AddOrUpdate(DicomTag.BitsStored, (ushort)16);
            ds.AddOrUpdate(DicomTag.HighBit, (ushort)15);
            ds.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)1);
            ds.AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)1);
            ds.AddOrUpdate(DicomTag.PhotometricInterpretation, "MONOCHROME2");
            ds.AddOrUpdate(DicomTag.PixelData, new byte[] { 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 6, 0 });
            foreach (var (tag, value) in extra) ds.AddOrUpdate(tag, value);
            return ds;
        }

        [Fact]
        public void ImageDtoReadsSpacingSizeFrameAndRescale()
        {
            var dto = DicomImageDto.ReadFrom(Slice((DicomTag.PixelSpacing, "0.5\\0.6"), (DicomTag.RescaleSlope, "2"), (DicomTag.RescaleIntercept, "-1024")));

            Assert.Equal(0.5, dto.PixelSpacingRow);
            Assert.Equal(3, dto.Width);
            Assert.Equal(2, dto.Height);
            Assert.Equal(1, dto.PixelRepresentation);
            Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 6, 0 }, dto.PixelData);
            Assert.Equal(2, dto.RescaleSlope);
            Assert.Equal(-1024, dto.RescaleIntercept);
        }

        [Fact]
        public void ImageDtoWithoutPixelSpacingGivesZeroSpacing()
        {
            Assert.Equal(0, DicomImageDto.ReadFrom(Slice()).PixelSpacingRow);
        }

        [Theory]
        [InlineData(350, 350, 10, 9)]
        [InlineData(500, 120, 5, 3)]
        [InlineData(160, 700, 7, 5)]
        [InlineData(900, 800, 13, 11)]
        public void RulerFontAndTickFollowTheSmallerSideOfTheCell(double width, double height, double font, double tick)
        {
            var ruler = new FusionRulerControlViewModel();
            ruler.AdjustTextFontSize(width, height);
            Assert.Equal(font, ruler.FontSize);
            Assert.Equal(tick, ruler.RulerSize);
        }

        [Fact]
        public void RulerWithAnUnsetCellSizeKeepsItsFontAndTick()
        {
            var ruler = new FusionRulerControlViewModel();
            ruler.AdjustTextFontSize(300, 300);
            ruler.AdjustTextFontSize(double.NaN, double.NaN);
            Assert.Equal(10, ruler.FontSize);
            Assert.Equal(9, ruler.RulerSize);
        }

        /// <summary>
        /// The crosshair hit test (VectorHelper) takes cross products under 1e-10, of either sign,
        /// as zero, so nearly parallel centre lines count as parallel.
        /// </summary>
        [Fact]
        public void CrossProductsUnderTheToleranceOfEitherSignCountAsZero()
        {
            Assert.True(1e-11.IsZero());
            Assert.True((-1e-11).IsZero());
            Assert.False(1e-9.IsZero());
            Assert.False((-1e-9).IsZero());
        }
    }
}
