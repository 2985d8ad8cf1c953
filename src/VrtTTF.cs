/*
 * Holds a transfer table as one float list. Element 0 is the point count N, followed by N (y, x)
 * pairs; index 2N + 1 holds the colour count M, followed by M records of r, g, b, alpha and
 * position. Example: with N = 2, the colour count sits at 5 and record i spans 6 + 5i to 10 + 5i.
 * Every accessor recomputes that offset from element 0, so inserting or removing a point shifts
 * the whole colour section. Load and Save use the same order on disk.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;

namespace ViewerControlLayout
{
  public  class VrtTTF
    {
        private List<float> _ttfp;

        /// <summary>
        /// Returns a fresh array copy, so changes made to it never reach the table.
        /// </summary>
        public float[] TTFP { get { return _ttfp.ToArray(); } }

        public VrtTTF(float[] ttfp)
        {
            _ttfp = ttfp.ToList();
        }

        /// <summary>
        /// Builds a list shaped like the table but with four floats per colour. Each point's second
        /// value has 1024 subtracted, and each colour becomes hue/360, saturation/100, value/100
        /// and position minus 1024, with alpha left out. Colours pass through GetRGBAColor and the
        /// two-decimal rounding of HSVColor.
        /// </summary>
        public List<float> TTFP2
        {
            get
            {
                List<float> ret = new List<float>();
                ret.Add(_ttfp[0]);
                for (int i = 0; i < _ttfp[0]; i++)
                {
                    ret.Add(_ttfp[i * 2 + 1]);
                    ret.Add(_ttfp[i * 2 + 2] - 1024);
                }

                var colorCountIndex = (int)(_ttfp[0] * 2) + 1;
                ret.Add(_ttfp[colorCountIndex]);
                for (int i = 0; i < _ttfp[colorCountIndex]; i++)
                {
                    var rgb = this.GetRGBAColor(i);
                    var hsv = HSVColor.FromColor(rgb);
                    ret.Add((float)(hsv.Hue / 360));
                    ret.Add((float)(hsv.Saturation / 100));
                    ret.Add((float)(hsv.Value / 100));
                    ret.Add(_ttfp[i * 5 + 5 + colorCountIndex] - 1024);
                }

                return ret;
            }
        }

        /// <summary>
        /// Returns the stored pair in stored order: y first, then x.
        /// </summary>
        public List<float> GetPoint(int idx)
        {
            var result = new List<float>();
            result.Add(_ttfp[idx * 2 + 1]);
            result.Add(_ttfp[idx * 2 + 2]);
            return result;
        }

        public List<float> GetRGBAPoint(int idx)
        {
            var colorCountIndex = (int)(2 * _ttfp[0] + 1);
            var result = new List<float>();
            result.Add(_ttfp[idx * 5 + 1 + colorCountIndex]);
            result.Add(_ttfp[idx * 5 + 2 + colorCountIndex]);
            result.Add(_ttfp[idx * 5 + 3 + colorCountIndex]);
            result.Add(_ttfp[idx * 5 + 4 + colorCountIndex]);
            result.Add(_ttfp[idx * 5 + 5 + colorCountIndex]);
            return result;
        }

        public void SetRGBAPoint(int idx, float r, float g, float b, float a, float p)
        {
            var colorCountIndex = (int)(2 * _ttfp[0] + 1);
            _ttfp[idx * 5 + 1 + colorCountIndex] = r;
            _ttfp[idx * 5 + 2 + colorCountIndex] = g;
            _ttfp[idx * 5 + 3 + colorCountIndex] = b;
            _ttfp[idx * 5 + 4 + colorCountIndex] = a;
            _ttfp[idx * 5 + 5 + colorCountIndex] = p;
        }

        public void SetRGBAPoint(int idx,float p)
        {
            var colorCountIndex = (int)(2 * _ttfp[0] + 1);
            _ttfp[idx * 5 + 5 + colorCountIndex] = p;
        }

        /// <summary>
        /// Each fraction is scaled by 255 and truncated, so 0.5 becomes 127. A component outside 0
        /// to 1 makes Color.FromArgb throw ArgumentException.
        /// </summary>
        public Color GetRGBAColor(int idx)
        {
            var rgba = this.GetRGBAPoint(idx);
            return Color.FromArgb((int)(rgba[3] * 255), (int)(rgba[0] * 255), (int)(rgba[1] * 255), (int)(rgba[2] * 255));
        }

        /// <summary>
        /// Stores Y before X to match the file order that Load reads.
        /// </summary>
        public void SetPoint(int idx, Vector xy)
        {
            _ttfp[idx * 2 + 1] = (float) xy.Y;
            _ttfp[idx * 2 + 2] = (float) xy.X;
        }

        /// <summary>
        /// Inserting the pair moves the colour count and every colour record two places later. The
        /// count in element 0 is raised last, and after that colorCountIndex points at the moved
        /// colour count.
        /// </summary>
        public void InsertPoint(int idx, Vector xy)
        {
            _ttfp.Insert(idx * 2 + 1, (float) xy.Y);
            _ttfp.Insert(idx * 2 + 2, (float) xy.X);
            _ttfp[0]++;
        }

        public void RemovePoint(int idx)
        {
            // The later slot is removed first, so idx * 2 + 1 still names the y value.
            _ttfp.RemoveAt(idx * 2 + 2);
            _ttfp.RemoveAt(idx * 2 + 1);
            _ttfp[0]--;
        }

        /// <summary>
        /// Must run after any point insert or remove, because colorCountIndex depends on the current
        /// pair count. Alpha is always inserted as 1.
        /// </summary>
        public void InsertRgbPoint(int idx, float r, float g, float b, float p)
        {
            var colorCountIndex = (int)(2 * _ttfp[0] + 1);
            _ttfp.Insert(idx * 5 + 1 + colorCountIndex, r);
            _ttfp.Insert(idx * 5 + 2 + colorCountIndex, g);
            _ttfp.Insert(idx * 5 + 3 + colorCountIndex, b);
            _ttfp.Insert(idx * 5 + 4 + colorCountIndex, 1);
            _ttfp.Insert(idx * 5 + 5 + colorCountIndex, p);
            _ttfp[colorCountIndex]++;
        }

        /// <summary>
        /// Removes the record from its last slot down, so each index still names its intended
        /// element, then lowers the colour count.
        /// </summary>
        public void RemoveAt(int idx)
        {
            var colorCountIndex = (int)(2 * _ttfp[0] + 1);
            _ttfp.RemoveAt(idx * 5 + 5 + colorCountIndex);
            _ttfp.RemoveAt(idx * 5 + 4 + colorCountIndex);
            _ttfp.RemoveAt(idx * 5 + 3 + colorCountIndex);
            _ttfp.RemoveAt(idx * 5 + 2 + colorCountIndex);
            _ttfp.RemoveAt(idx * 5 + 1 + colorCountIndex);
            _ttfp[colorCountIndex]--;
        }

        public static VrtTTF Load(string filename)
        {
            var values = new List<float>();
            using FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            using BinaryReader br = new BinaryReader(fs);
            // Counts are stored as floats and compared with the int loop index. A short file makes
            // ReadSingle throw EndOfStreamException.
            var pairCount = br.ReadSingle();
            values.Add(pairCount);
            for (int i = 0; i < pairCount; i++)
            {
                var y = br.ReadSingle();
                var x = br.ReadSingle();
                values.Add(y);
                values.Add(x);
            }
            var colorCount =  br.ReadSingle();
            values.Add(colorCount);
            for (int i = 0; i < colorCount; i++)
            {
                var r = br.ReadSingle();
                var g = br.ReadSingle();
                var b = br.ReadSingle();
                var a = br.ReadSingle();
                var p = br.ReadSingle();
                values.Add(r);
                values.Add(g);
                values.Add(b);
                values.Add(a);
                values.Add(p);
            }

            fs.Close();
            br.Close();

            return new VrtTTF(values.ToArray());
        }

        public void Save(string filename)
        {
            // FileMode.Create truncates any existing file, and TTFP writes the floats in the order
            // Load expects.
            FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
            BinaryWriter bw = new BinaryWriter(fs);
            foreach (var p in TTFP)
            {
                bw.Write(p);
            }
            fs.Close();
            bw.Close();
        }


    }
}
