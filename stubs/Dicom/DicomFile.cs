// Stand-in for fo-dicom 4 (not served by any registry): DicomFile, reading and writing DICOM
// Part 10 files (128-byte preamble, "DICM", group 0002 in explicit VR little endian, then the
// dataset in explicit or implicit VR little endian as TransferSyntaxUID says). Sequences are kept;
// encapsulated (compressed) pixel data is skipped.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Dicom
{
    public class DicomFile
    {
        private const uint Undefined = 0xFFFFFFFF;
        private const uint ItemTag = 0xFFFEE000, ItemEnd = 0xFFFEE00D, SequenceEnd = 0xFFFEE0DD;

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
        }

        public DicomDataset Dataset { get; }

        /// <summary>
        /// fo-dicom's DicomFile.Open wraps any failure while reading in a DicomFileException, while
        /// in this stub exceptions from BinaryReader, DicomVR.Parse or ReadItems propagate
        /// unchanged.
        /// </summary>
        public static DicomFile Open(string fileName)
        {
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
            {
                var stream = reader.BaseStream;
                var syntax = DicomTransferSyntax.ImplicitVRLittleEndian;
                bool part10 = stream.Length >= 132 && Encoding.ASCII.GetString(ReadAt(reader, 128, 4)) == "DICM";
                if (part10)
                {
                    var meta = new DicomDataset();
                    ReadDataset(reader, meta, true, stream.Length, group2Only: true);
                    syntax = DicomTransferSyntax.Parse(meta.GetString(DicomTag.TransferSyntaxUID));
                }
                else
                {
                    // No preamble: a bare dataset; explicit VR when bytes 4-5 read as a VR code.
                    stream.Position = 0;
                    if (stream.Length >= 6 && DicomVR.TryParse(Encoding.ASCII.GetString(ReadAt(reader, 4, 2)), out _))
                        syntax = DicomTransferSyntax.ExplicitVRLittleEndian;
                    stream.Position = 0;
                }
                var dataset = new DicomDataset { InternalTransferSyntax = syntax };
                // Only little endian is read, explicit or implicit as the transfer syntax says,
                // while fo-dicom also reads Explicit VR Big Endian and deflated datasets, which
                // this stub would misread.
                ReadDataset(reader, dataset, syntax.IsExplicitVR, stream.Length, group2Only: false);
                ToUtf8(dataset, dataset.GetSingleValueOrDefault(DicomTag.SpecificCharacterSet, string.Empty));
                return new DicomFile(dataset);
            }
        }

        /// <summary>
        /// fo-dicom keeps a FileMetaInfo read from the file and writes it back, but this stub has
        /// none and rebuilds group 0002 on every call. Meta values read from the file are therefore
        /// lost, and a dataset without SOPInstanceUID gets a fresh UID each time it is saved.
        /// </summary>
        public void Save(string fileName)
        {
            var syntax = Dataset.InternalTransferSyntax;
            var meta = new DicomDataset();
            meta.AddOrUpdate(DicomTag.FileMetaInformationVersion, new byte[] { 0, 1 });
            meta.AddOrUpdate(DicomTag.MediaStorageSOPClassUID,
                Dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, DicomUID.SecondaryCaptureImageStorage.UID));
            meta.AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID,
                Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, DicomUID.Generate().UID));
            meta.AddOrUpdate(DicomTag.TransferSyntaxUID, syntax.UID.UID);
            meta.AddOrUpdate(DicomTag.ImplementationClassUID, "2.25.116284379305437315913519410452536853431");
            meta.AddOrUpdate(DicomTag.ImplementationVersionName, "VCL_DICOM_1");

            var metaBytes = new MemoryStream();
            using (var w = new BinaryWriter(metaBytes, Encoding.ASCII, true)) WriteDataset(w, meta, true);

            using (var writer = new BinaryWriter(File.Create(fileName)))
            {
                writer.Write(new byte[128]);
                writer.Write(Encoding.ASCII.GetBytes("DICM"));
                WriteHeader(writer, DicomTag.FileMetaInformationGroupLength, DicomVR.UL, 4, true);
                writer.Write((uint)metaBytes.Length);
                writer.Write(metaBytes.ToArray());
                var body = new DicomDataset { InternalTransferSyntax = syntax };
                foreach (var pair in Dataset.Elements.Where(p => p.Key.Group != 0x0002)) body.SetRaw(pair.Key, pair.Value);
                WriteDataset(writer, body, syntax.IsExplicitVR);
            }
        }

        /// <summary>
        /// Text is held as UTF-8: values in Latin-1 or a Chinese character set are converted once on
        /// reading, and the dataset then says ISO_IR 192.
        /// </summary>
        private static void ToUtf8(DicomDataset dataset, string charset)
        {
            Encoding encoding;
            switch (charset.Split('\\').Last().Trim())
            {
                case "ISO_IR 100": encoding = Encoding.Latin1; break;
                case "GB18030": case "GBK":
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    encoding = Encoding.GetEncoding(charset.EndsWith("GBK") ? 936 : 54936);
                    break;
                default: return;
            }
            Convert(dataset, encoding);
            // fo-dicom keeps the file's SpecificCharacterSet and decodes text with it on access,
            // but this stub rewrites the stored bytes and the attribute, so Save then writes UTF-8
            // marked ISO_IR 192 instead of the original character set.
            dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, "ISO_IR 192");
        }

        private static void Convert(DicomDataset dataset, Encoding encoding)
        {
            foreach (var e in dataset.Elements.Select(p => p.Value))
            {
                if (e.Items != null) e.Items.ForEach(item => Convert(item, encoding));
                else if (e.VR.IsString && e.VR != DicomVR.UI) e.Data = Encoding.UTF8.GetBytes(encoding.GetString(e.Data));
            }
        }

        private static byte[] ReadAt(BinaryReader reader, long position, int count)
        {
            reader.BaseStream.Position = position;
            return reader.ReadBytes(count);
        }

        /// <summary>Reads elements up to <paramref name="end"/> or an item delimiter.</summary>
        private static void ReadDataset(BinaryReader reader, DicomDataset dataset, bool explicitVR, long end, bool group2Only)
        {
            var stream = reader.BaseStream;
            while (stream.Position + 8 <= end)
            {
                long start = stream.Position;
                var tag = new DicomTag(reader.ReadUInt16(), reader.ReadUInt16());
                if (group2Only && tag.Group != 0x0002) { stream.Position = start; return; }
                if (tag.Key == ItemEnd || tag.Key == SequenceEnd) { reader.ReadUInt32(); return; }

                DicomVR vr;
                uint length;
                // Group 0002 is always explicit VR.
                if ((explicitVR || tag.Group == 0x0002) && tag.Group != 0xFFFE)
                {
                    vr = DicomVR.Parse(Encoding.ASCII.GetString(reader.ReadBytes(2)));
                    if (vr.LongLength) { reader.ReadUInt16(); length = reader.ReadUInt32(); }
                    else length = reader.ReadUInt16();
                }
                else
                {
                    vr = tag.DefaultVR;
                    length = reader.ReadUInt32();
                }

                if (vr == DicomVR.SQ || (length == Undefined && vr != DicomVR.OB && vr != DicomVR.OW))
                {
                    // An element of undefined length is a sequence; inside UN its items are implicit VR.
                    var items = ReadItems(reader, explicitVR && vr != DicomVR.UN, length);
                    dataset.SetRaw(tag, new DicomElementValue { VR = DicomVR.SQ, Items = items });
                }
                else if (length == Undefined)
                {
                    // Encapsulated pixel data: skipped up to its sequence delimiter.
                    ReadItems(reader, explicitVR, length, skip: true);
                }
                else
                {
                    dataset.SetRaw(tag, new DicomElementValue { VR = vr, Data = reader.ReadBytes((int)length) });
                }
            }
        }

        private static System.Collections.Generic.List<DicomDataset> ReadItems(BinaryReader reader, bool explicitVR, uint length, bool skip = false)
        {
            var items = new System.Collections.Generic.List<DicomDataset>();
            var stream = reader.BaseStream;
            long end = length == Undefined ? stream.Length : stream.Position + length;
            while (stream.Position + 8 <= end)
            {
                uint tag = ((uint)reader.ReadUInt16() << 16) | reader.ReadUInt16();
                uint itemLength = reader.ReadUInt32();
                if (tag == SequenceEnd) break;
                if (tag != ItemTag) throw new DicomDataException($"Item expected in sequence, found {tag:X8}");
                if (skip) { stream.Position += itemLength; continue; }
                var item = new DicomDataset();
                ReadDataset(reader, item, explicitVR, itemLength == Undefined ? stream.Length : stream.Position + itemLength, false);
                items.Add(item);
            }
            return items;
        }

        private static void WriteDataset(BinaryWriter writer, DicomDataset dataset, bool explicitVR)
        {
            foreach (var pair in dataset.Elements)
            {
                var e = pair.Value;
                if (e.Items != null)
                {
                    WriteHeader(writer, pair.Key, DicomVR.SQ, Undefined, explicitVR);
                    foreach (var item in e.Items)
                    {
                        writer.Write((ushort)0xFFFE); writer.Write((ushort)0xE000); writer.Write(Undefined);
                        WriteDataset(writer, item, explicitVR);
                        writer.Write((ushort)0xFFFE); writer.Write((ushort)0xE00D); writer.Write(0u);
                    }
                    writer.Write((ushort)0xFFFE); writer.Write((ushort)0xE0DD); writer.Write(0u);
                    continue;
                }
                var data = e.Data;
                if (data.Length % 2 == 1)
                {
                    // Values have even length: UI pads with NUL, other text with a space, binary with 0.
                    Array.Resize(ref data, data.Length + 1);
                    data[data.Length - 1] = (byte)(e.VR == DicomVR.UI ? 0 : e.VR.IsString ? ' ' : 0);
                }
                WriteHeader(writer, pair.Key, e.VR, (uint)data.Length, explicitVR);
                writer.Write(data);
            }
        }

        private static void WriteHeader(BinaryWriter writer, DicomTag tag, DicomVR vr, uint length, bool explicitVR)
        {
            writer.Write(tag.Group);
            writer.Write(tag.Element);
            if (explicitVR || tag.Group == 0x0002)
            {
                writer.Write(Encoding.ASCII.GetBytes(vr.Code));
                if (vr.LongLength) { writer.Write((ushort)0); writer.Write(length); }
                else writer.Write((ushort)length);
            }
            else writer.Write(length);
        }
    }
}
