// Stand-in for fo-dicom 4 (not served by any registry): DicomDataset, a sorted set of elements
// kept as their little endian value bytes, with typed reads (strings, DS/IS parsed to numbers,
// multi-values split by '\') and typed writes encoded by the element's VR.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Dicom.IO.Buffer;

namespace Dicom
{
    /// <summary>One element: its VR and value bytes, or the items of a sequence.</summary>
    internal sealed class DicomElementValue
    {
        public DicomVR VR;
        public byte[] Data = Array.Empty<byte>();
        public List<DicomDataset> Items;

        public DicomElementValue Copy() => new DicomElementValue
        {
            VR = VR,
            Data = (byte[])Data.Clone(),
            Items = Items?.Select(i => i.Clone()).ToList(),
        };
    }

    public class DicomSequence
    {
        internal DicomSequence(IList<DicomDataset> items)
        {
            Items = items;
        }

        public IList<DicomDataset> Items { get; }
    }

    public class DicomDataset
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly SortedDictionary<DicomTag, DicomElementValue> _elements = new SortedDictionary<DicomTag, DicomElementValue>();

        internal DicomTransferSyntax InternalTransferSyntax { get; set; } = DicomTransferSyntax.ExplicitVRLittleEndian;

        internal IEnumerable<KeyValuePair<DicomTag, DicomElementValue>> Elements => _elements;

        internal void SetRaw(DicomTag tag, DicomElementValue value) => _elements[tag] = value;

        internal DicomElementValue GetRaw(DicomTag tag) => _elements.TryGetValue(tag, out var e) ? e : null;

        public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values) => AddOrUpdate(tag.DefaultVR, tag, values);

        public DicomDataset AddOrUpdate<T>(DicomVR vr, DicomTag tag, params T[] values)
        {
            _elements[tag] = new DicomElementValue { VR = vr, Data = Encode(vr, values ?? new T[0]) };
            return this;
        }

        public DicomDataset Remove(params DicomTag[] tags)
        {
            foreach (var tag in tags) _elements.Remove(tag);
            return this;
        }

        public bool Contains(DicomTag tag) => _elements.ContainsKey(tag);

        /// <summary>A copy whose elements can be changed without touching this dataset.</summary>
        public DicomDataset Clone()
        {
            var copy = new DicomDataset { InternalTransferSyntax = InternalTransferSyntax };
            foreach (var pair in _elements) copy._elements[pair.Key] = pair.Value.Copy();
            return copy;
        }

        public T GetSingleValue<T>(DicomTag tag)
        {
            var e = Require(tag);
            int count = Count(e);
            if (count != 1) throw new DicomDataException($"Tag {tag} holds {count} values, not a single value");
            return ValueAt<T>(e, 0);
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) => TryGetSingleValue(tag, out T value) ? value : defaultValue;

        public bool TryGetSingleValue<T>(DicomTag tag, out T value)
        {
            value = default;
            var e = GetRaw(tag);
            if (e == null || Count(e) != 1) return false;
            try { value = ValueAt<T>(e, 0); return true; }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return false; }
        }

        public bool TryGetValue<T>(DicomTag tag, int index, out T value)
        {
            value = default;
            var e = GetRaw(tag);
            if (e == null || index < 0 || index >= Count(e)) return false;
            try { value = ValueAt<T>(e, index); return true; }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return false; }
        }

        public T[] GetValues<T>(DicomTag tag)
        {
            var e = Require(tag);
            // The bytes of an OB/OW/UN element are handed out as they are stored.
            if (typeof(T) == typeof(byte) && e.VR.UnitSize > 0 && e.VR.LongLength) return (T[])(object)e.Data;
            var result = new T[Count(e)];
            for (int i = 0; i < result.Length; i++) result[i] = ValueAt<T>(e, i);
            return result;
        }

        public bool TryGetSequence(DicomTag tag, out DicomSequence sequence)
        {
            var e = GetRaw(tag);
            sequence = e?.Items == null ? null : new DicomSequence(e.Items);
            return sequence != null;
        }

        /// <summary>The whole value as text; several values are joined with '\'.</summary>
        public string GetString(DicomTag tag) => Text(Require(tag));

        public bool TryGetString(DicomTag tag, out string value)
        {
            var e = GetRaw(tag);
            value = e == null ? null : Text(e);
            return e != null;
        }

        private DicomElementValue Require(DicomTag tag) =>
            GetRaw(tag) ?? throw new DicomDataException($"Tag: {tag} not found in dataset");

        private static bool IsText(DicomVR vr) => vr.IsString || vr == DicomVR.UN;

        private static string Text(DicomElementValue e)
        {
            if (e.Items != null) return string.Empty;
            // Text is always decoded as UTF-8 here and encoded as UTF-8 in Encode, whatever
            // SpecificCharacterSet holds. fo-dicom chooses the encoding from that tag.
            if (IsText(e.VR)) return Encoding.UTF8.GetString(e.Data).TrimEnd('\0', ' ');
            return string.Join("\\", Enumerable.Range(0, Count(e)).Select(i => ValueAt<string>(e, i)));
        }

        private static string[] Strings(DicomElementValue e)
        {
            string text = Text(e);
            return text.Length == 0 ? Array.Empty<string>() : text.Split('\\');
        }

        private static int Count(DicomElementValue e)
        {
            if (e.Items != null) return e.Items.Count;
            if (IsText(e.VR)) return Strings(e).Length;
            return e.VR.UnitSize == 0 ? 0 : e.Data.Length / e.VR.UnitSize;
        }

        private static T ValueAt<T>(DicomElementValue e, int index)
        {
            if (IsText(e.VR))
            {
                string s = Strings(e)[index].Trim();
                if (typeof(T) == typeof(string) || typeof(T) == typeof(object)) return (T)(object)s;
                return Convert<T>(double.Parse(s, NumberStyles.Float, Inv));
            }
            object raw;
            int at = index * e.VR.UnitSize;
            switch (e.VR.Code)
            {
                case "US": raw = BitConverter.ToUInt16(e.Data, at); break;
                case "OW": raw = BitConverter.ToUInt16(e.Data, at); break;
                case "SS": raw = BitConverter.ToInt16(e.Data, at); break;
                case "UL": case "OL": raw = BitConverter.ToUInt32(e.Data, at); break;
                case "SL": raw = BitConverter.ToInt32(e.Data, at); break;
                case "FL": case "OF": raw = BitConverter.ToSingle(e.Data, at); break;
                case "FD": case "OD": raw = BitConverter.ToDouble(e.Data, at); break;
                case "SV": raw = BitConverter.ToInt64(e.Data, at); break;
                case "UV": case "OV": raw = BitConverter.ToUInt64(e.Data, at); break;
                case "AT": raw = new DicomTag(BitConverter.ToUInt16(e.Data, at), BitConverter.ToUInt16(e.Data, at + 2)); break;
                default: raw = e.Data[at]; break;
            }
            if (typeof(T) == typeof(string)) return (T)(object)(raw is IFormattable f ? f.ToString(null, Inv) : raw.ToString());
            return Convert<T>(raw);
        }

        private static T Convert<T>(object value)
        {
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsInstanceOfType(value)) return (T)value;
            if (type.IsEnum) return (T)Enum.ToObject(type, System.Convert.ToInt64(value, Inv));
            if (value is double d && type != typeof(float) && type != typeof(decimal)) value = Math.Round(d);
            return (T)System.Convert.ChangeType(value, type, Inv);
        }

        private static byte[] Encode<T>(DicomVR vr, T[] values)
        {
            if (values is byte[] bytes) return (byte[])bytes.Clone();
            if (values is IByteBuffer[] buffers) return buffers.SelectMany(b => b.Data).ToArray();
            if (IsText(vr)) return Encoding.UTF8.GetBytes(string.Join("\\", values.Select(v => FormatText(v))));
            var result = new List<byte>();
            foreach (object v in values)
            {
                switch (vr.Code)
                {
                    case "US": case "OW": result.AddRange(BitConverter.GetBytes(System.Convert.ToUInt16(v, Inv))); break;
                    case "SS": result.AddRange(BitConverter.GetBytes(System.Convert.ToInt16(v, Inv))); break;
                    case "UL": case "OL": result.AddRange(BitConverter.GetBytes(System.Convert.ToUInt32(v, Inv))); break;
                    case "SL": result.AddRange(BitConverter.GetBytes(System.Convert.ToInt32(v, Inv))); break;
                    case "FL": case "OF": result.AddRange(BitConverter.GetBytes(System.Convert.ToSingle(v, Inv))); break;
                    case "FD": case "OD": result.AddRange(BitConverter.GetBytes(System.Convert.ToDouble(v, Inv))); break;
                    case "SV": result.AddRange(BitConverter.GetBytes(System.Convert.ToInt64(v, Inv))); break;
                    case "UV": case "OV": result.AddRange(BitConverter.GetBytes(System.Convert.ToUInt64(v, Inv))); break;
                    case "AT":
                        var t = (DicomTag)v;
                        result.AddRange(BitConverter.GetBytes(t.Group));
                        result.AddRange(BitConverter.GetBytes(t.Element));
                        break;
                    default: result.Add(System.Convert.ToByte(v, Inv)); break;
                }
            }
            return result.ToArray();
        }

        /// <summary>Numbers as text; a DS holds at most 16 characters.</summary>
        private static string FormatText(object v)
        {
            if (v is double || v is float || v is decimal)
            {
                double d = System.Convert.ToDouble(v, Inv);
                for (int digits = 15; ; digits--)
                {
                    string s = d.ToString("G" + digits, Inv);
                    if (s.Length <= 16 || digits == 1) return s;
                }
            }
            return v is IFormattable f ? f.ToString(null, Inv) : v?.ToString() ?? string.Empty;
        }
    }
}
