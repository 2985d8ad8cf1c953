// Stand-in for fo-dicom 4 (not served by any registry): Dicom.Imaging. DicomPixelData (frames
// concatenated in PixelData (7FE0,0010)), DicomImage (greyscale rendering of 8/16/32-bit signed or
// unsigned samples through rescale slope/intercept and the linear VOI window of PS3.3 C.11.2.1.2,
// RGB shown as stored, overlay planes drawn on top), GrayscaleRenderOptions, Color32, IImage and
// its AsWriteableBitmap (WPF, Bgra32).
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dicom.IO;
using Dicom.IO.Buffer;

namespace Dicom.Imaging
{
    public enum PixelRepresentation : ushort
    {
        Unsigned = 0,
        Signed = 1,
    }

    public sealed class PhotometricInterpretation
    {
        private PhotometricInterpretation(string value) { Value = value; }

        public string Value { get; }

        public static readonly PhotometricInterpretation Monochrome1 = new PhotometricInterpretation("MONOCHROME1");
        public static readonly PhotometricInterpretation Monochrome2 = new PhotometricInterpretation("MONOCHROME2");
        public static readonly PhotometricInterpretation Rgb = new PhotometricInterpretation("RGB");

        public static PhotometricInterpretation Parse(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value == Monochrome1.Value) return Monochrome1;
            if (value == Rgb.Value) return Rgb;
            // fo-dicom's Parse throws for an empty or unknown value and has members for the YBR
            // and palette interpretations, whereas this stub maps empty to MONOCHROME2 and wraps
            // any other unknown value in a new instance.
            return value == Monochrome2.Value || value.Length == 0 ? Monochrome2 : new PhotometricInterpretation(value);
        }

        public override string ToString() => Value;
    }

    public class DicomPixelData
    {
        private DicomPixelData(DicomDataset dataset)
        {
            Dataset = dataset;
        }

        public DicomDataset Dataset { get; }

        /// <summary>
        /// The pixel data of <paramref name="dataset"/>; with <paramref name="newPixelData"/> an empty
        /// PixelData element (OW when BitsAllocated is above 8, else OB) that frames are added to.
        /// </summary>
        public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false)
        {
            var pixelData = new DicomPixelData(dataset);
            if (newPixelData)
            {
                bool word = !dataset.InternalTransferSyntax.IsExplicitVR || dataset.GetSingleValue<ushort>(DicomTag.BitsAllocated) > 8;
                dataset.AddOrUpdate(word ? DicomVR.OW : DicomVR.OB, DicomTag.PixelData, new byte[0]);
                pixelData.NumberOfFrames = 0;
            }
            else if (!dataset.Contains(DicomTag.PixelData))
            {
                throw new DicomDataException("DICOM dataset is missing pixel data element");
            }
            return pixelData;
        }

        public ushort Width
        {
            // Columns and Rows fall back to 0 here when absent, while fo-dicom's DicomPixelData
            // reads them with GetSingleValue, which throws.
            get => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.Columns, 0);
            set => Dataset.AddOrUpdate(DicomTag.Columns, value);
        }

        public ushort Height
        {
            get => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.Rows, 0);
            set => Dataset.AddOrUpdate(DicomTag.Rows, value);
        }

        public ushort BitsAllocated => Dataset.GetSingleValue<ushort>(DicomTag.BitsAllocated);

        public ushort BitsStored
        {
            get => Dataset.GetSingleValueOrDefault(DicomTag.BitsStored, BitsAllocated);
            set => Dataset.AddOrUpdate(DicomTag.BitsStored, value);
        }

        public ushort HighBit
        {
            get => Dataset.GetSingleValueOrDefault(DicomTag.HighBit, (ushort)(BitsStored - 1));
            set => Dataset.AddOrUpdate(DicomTag.HighBit, value);
        }

        public ushort SamplesPerPixel
        {
            get => Dataset.GetSingleValueOrDefault<ushort>(DicomTag.SamplesPerPixel, 1);
            set => Dataset.AddOrUpdate(DicomTag.SamplesPerPixel, value);
        }

        public PixelRepresentation PixelRepresentation
        {
            get => Dataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, PixelRepresentation.Unsigned);
            set => Dataset.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)value);
        }

        public PhotometricInterpretation PhotometricInterpretation
        {
            get => PhotometricInterpretation.Parse(Dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, string.Empty));
            set => Dataset.AddOrUpdate(DicomTag.PhotometricInterpretation, value.Value);
        }

        public int NumberOfFrames
        {
            get => Dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1);
            set => Dataset.AddOrUpdate(DicomTag.NumberOfFrames, value);
        }

        internal int FrameSize => Width * Height * SamplesPerPixel * ((BitsAllocated + 7) / 8);

        public IByteBuffer GetFrame(int frame)
        {
            var data = Dataset.GetValues<byte>(DicomTag.PixelData);
            int size = FrameSize;
            if (frame < 0 || frame >= NumberOfFrames || (long)(frame + 1) * size > data.Length)
                throw new IndexOutOfRangeException($"Requested frame {frame} is out of range");
            if (frame == 0 && size == data.Length) return new MemoryByteBuffer(data);
            return new MemoryByteBuffer(data.AsSpan(frame * size, size).ToArray());
        }

        /// <summary>Appends a frame's bytes to PixelData and counts it in NumberOfFrames.</summary>
        public void AddFrame(IByteBuffer data)
        {
            var raw = Dataset.GetRaw(DicomTag.PixelData);
            var old = raw.Data;
            var joined = new byte[old.Length + data.Size];
            Buffer.BlockCopy(old, 0, joined, 0, old.Length);
            Buffer.BlockCopy(data.Data, 0, joined, old.Length, (int)data.Size);
            raw.Data = joined;
            NumberOfFrames++;
        }

        /// <summary>The stored value of sample index, masked to BitsStored and sign-extended when signed.</summary>
        internal static Func<byte[], int, long> SampleReader(DicomPixelData pixelData)
        {
            int bytes = (pixelData.BitsAllocated + 7) / 8, stored = pixelData.BitsStored;
            int shift = Math.Max(0, pixelData.HighBit + 1 - stored);
            long mask = stored >= 32 ? 0xFFFFFFFFL : (1L << stored) - 1;
            bool signed = pixelData.PixelRepresentation == PixelRepresentation.Signed;
            return (data, index) =>
            {
                int at = index * bytes;
                long raw = bytes == 1 ? data[at] : bytes == 2 ? BitConverter.ToUInt16(data, at) : BitConverter.ToUInt32(data, at);
                long v = (raw >> shift) & mask;
                return signed && (v >> (stored - 1) & 1) == 1 ? v - (mask + 1) : v;
            };
        }
    }

    public class GrayscaleRenderOptions
    {
        public double RescaleSlope { get; set; } = 1.0;
        public double RescaleIntercept { get; set; }
        public double WindowWidth { get; set; }
        public double WindowCenter { get; set; }
        internal bool Invert { get; set; }

        /// <summary>
        /// Rescale from the dataset (slope 1, intercept 0 when absent); the window from its first
        /// WindowWidth/WindowCenter values, else from the min/max of the frame after rescale,
        /// else from the range BitsStored allows.
        /// </summary>
        public static GrayscaleRenderOptions FromDataset(DicomDataset dataset) => FromDataset(dataset, 0);

        internal static GrayscaleRenderOptions FromDataset(DicomDataset dataset, int frameIndex)
        {
            var options = new GrayscaleRenderOptions();
            if (dataset.TryGetValue(DicomTag.RescaleSlope, 0, out double slope) && slope != 0) options.RescaleSlope = slope;
            if (dataset.TryGetValue(DicomTag.RescaleIntercept, 0, out double intercept)) options.RescaleIntercept = intercept;
            var pixelData = dataset.Contains(DicomTag.PixelData) ? DicomPixelData.Create(dataset) : null;
            options.Invert = pixelData?.PhotometricInterpretation == PhotometricInterpretation.Monochrome1;

            if (dataset.TryGetValue(DicomTag.WindowWidth, 0, out double width) && width > 0
                && dataset.TryGetValue(DicomTag.WindowCenter, 0, out double center))
            {
                options.WindowWidth = width;
                options.WindowCenter = center;
                return options;
            }

            double min, max;
            if (pixelData != null && pixelData.NumberOfFrames > frameIndex && pixelData.FrameSize > 0)
            {
                var frame = pixelData.GetFrame(frameIndex).Data;
                var read = DicomPixelData.SampleReader(pixelData);
                min = double.MaxValue; max = double.MinValue;
                for (int i = 0, n = frame.Length / ((pixelData.BitsAllocated + 7) / 8); i < n; i++)
                {
                    long v = read(frame, i);
                    if (v < min) min = v;
                    if (v > max) max = v;
                }
            }
            else
            {
                int bits = dataset.GetSingleValueOrDefault(DicomTag.BitsStored, dataset.GetSingleValueOrDefault<ushort>(DicomTag.BitsAllocated, 16));
                bool signed = dataset.GetSingleValueOrDefault<ushort>(DicomTag.PixelRepresentation, 0) == 1;
                min = signed ? -(1L << (bits - 1)) : 0;
                max = signed ? (1L << (bits - 1)) - 1 : (1L << bits) - 1;
            }
            min = min * options.RescaleSlope + options.RescaleIntercept;
            max = max * options.RescaleSlope + options.RescaleIntercept;
            options.WindowWidth = Math.Max(1, Math.Abs(max - min));
            options.WindowCenter = (max + min) / 2.0;
            return options;
        }
    }

    public struct Color32
    {
        public Color32(int value)
        {
            Value = value;
        }

        public Color32(byte a, byte r, byte g, byte b)
        {
            Value = (a << 24) | (r << 16) | (g << 8) | b;
        }

        /// <summary>ARGB, which is Bgra32 in memory on a little endian machine.</summary>
        public int Value { get; set; }
        /// <summary>
        /// Only B is exposed in this stub, while fo-dicom's Color32 also has A, R and G.
        /// </summary>
        public byte B => (byte)Value;
    }

    public interface IImage
    {
        int Width { get; }
        int Height { get; }
        /// <summary>One Color32 value (ARGB) a pixel, row by row.</summary>
        PinnedIntArray Pixels { get; }
    }

    internal sealed class RenderedImage : IImage
    {
        public RenderedImage(int width, int height, PinnedIntArray pixels)
        {
            Width = width; Height = height; Pixels = pixels;
        }

        public int Width { get; }
        public int Height { get; }
        public PinnedIntArray Pixels { get; }
    }

    public static class ImageExtensions
    {
        public static WriteableBitmap AsWriteableBitmap(this IImage image)
        {
            var bitmap = new WriteableBitmap(image.Width, image.Height, 96, 96, PixelFormats.Bgra32, null);
            bitmap.WritePixels(new Int32Rect(0, 0, image.Width, image.Height), image.Pixels.Data, image.Width * 4, 0);
            return bitmap;
        }
    }

    public class DicomImage
    {
        private const int OverlayColor = unchecked((int)0xFFFF00FF);
        private readonly GrayscaleRenderOptions _options;

        public DicomImage(DicomDataset dataset, int frame = 0)
        {
            Dataset = dataset;
            PixelData = DicomPixelData.Create(dataset);
            _options = GrayscaleRenderOptions.FromDataset(dataset, frame);
            WindowWidth = _options.WindowWidth;
            WindowCenter = _options.WindowCenter;
        }

        public DicomDataset Dataset { get; }
        public DicomPixelData PixelData { get; }
        public int Width => PixelData.Width;
        public int Height => PixelData.Height;
        public double WindowWidth { get; set; }
        public double WindowCenter { get; set; }
        public bool ShowOverlays { get; set; } = true;

        public IImage RenderImage(int frame = 0)
        {
            int width = Width, height = Height, count = width * height;
            var data = PixelData.GetFrame(frame).Data;
            var pixels = new PinnedIntArray(count);
            var read = DicomPixelData.SampleReader(PixelData);

            // Any three-sample image is shown as RGB whatever its PhotometricInterpretation says,
            // while fo-dicom converts YBR_FULL and the other YBR interpretations to RGB before
            // display.
            if (PixelData.SamplesPerPixel == 3)
            {
                // Colour by pixel (planar 0) or by plane (planar 1); the top 8 bits of each sample.
                bool planar = Dataset.GetSingleValueOrDefault<ushort>(DicomTag.PlanarConfiguration, 0) == 1;
                int shift = Math.Max(0, PixelData.BitsStored - 8);
                for (int i = 0; i < count; i++)
                {
                    byte Sample(int c) => (byte)(read(data, planar ? c * count + i : i * 3 + c) >> shift);
                    pixels.Data[i] = new Color32(255, Sample(0), Sample(1), Sample(2)).Value;
                }
            }
            else
            {
                // The window here is always linear, while fo-dicom switches to a sigmoid function
                // when VOILUTFunction is SIGMOID and also applies VOI LUT and modality LUT
                // sequences, which this stub ignores.
                double w = Math.Max(1, WindowWidth), low = WindowCenter - 0.5 - (w - 1) / 2, high = WindowCenter - 0.5 + (w - 1) / 2;
                for (int i = 0; i < count; i++)
                {
                    double x = read(data, i) * _options.RescaleSlope + _options.RescaleIntercept;
                    double y = x <= low ? 0 : x > high ? 255 : ((x - (WindowCenter - 0.5)) / (w - 1) + 0.5) * 255;
                    byte grey = (byte)Math.Round(_options.Invert ? 255 - y : y);
                    pixels.Data[i] = new Color32(255, grey, grey, grey).Value;
                }
            }

            if (ShowOverlays) DrawOverlays(pixels.Data, width, height);
            return new RenderedImage(width, height, pixels);
        }

        /// <summary>Overlay planes (60xx): each set bit of OverlayData at Rows/Columns from OverlayOrigin.</summary>
        private void DrawOverlays(int[] pixels, int width, int height)
        {
            for (ushort group = 0x6000; group <= 0x601E; group += 2)
            {
                var dataTag = new DicomTag(group, 0x3000);
                // Only overlays stored in OverlayData are drawn, and only their first frame, while
                // fo-dicom also extracts overlays embedded in unused high bits of the pixel data.
                if (!Dataset.Contains(dataTag)) continue;
                var bits = Dataset.GetValues<byte>(dataTag);
                int rows = Dataset.GetSingleValueOrDefault(new DicomTag(group, 0x0010), 0);
                int columns = Dataset.GetSingleValueOrDefault(new DicomTag(group, 0x0011), 0);
                var originTag = new DicomTag(group, 0x0050);
                int top = Dataset.TryGetValue(originTag, 0, out int r0) ? r0 - 1 : 0;
                int left = Dataset.TryGetValue(originTag, 1, out int c0) ? c0 - 1 : 0;
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                    {
                        int bit = r * columns + c, y = top + r, x = left + c;
                        if (bit / 8 < bits.Length && (bits[bit / 8] >> (bit % 8) & 1) == 1 && x >= 0 && x < width && y >= 0 && y < height)
                            pixels[y * width + x] = OverlayColor;
                    }
            }
        }
    }
}
