/*
 * Holds a volume-rendering transfer function as one flat float list: a point count n, then n
 * stored pairs, then a color count m, then m groups of five (r, g, b, alpha, threshold). Offsets
 * into the color block are computed from the current point count, so inserting or removing points
 * keeps color indexes valid. Load and Save move that list as raw floats. TTFP2 builds a second
 * form with values shifted by 32768 and colors turned into normalized HSV.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;

namespace ViewerControlLayout.Models
{
    public class FusionVrtTTF
    {
        #region 传输函数

        private List<float> _ttfp;

        public float[] TTFP
        {
            // Returns a copy, so changing the array does not alter the function.
            get { return _ttfp.ToArray(); }
        }

        /// <summary>
        /// 获取由HSV表征的透明传输tf
        /// </summary>
        /// <param name="ttfp">
        /// ttfp[0]        : 传输函数点的数量
        /// ttfp[1, 2n]    : 传输函数点                (在(-32768, +32767)的范围内逼近阈值); 
        /// ttfp[2n+1]     : 透明传输的传输函数点的数量
        /// ttfp[2n+1 + 5m]: 透明传输传输函数点后的数据 (色度,饱和度,明度,透明度,颜色映射的阈值)
        /// </param>
        /// <returns></returns>
        public List<float> TTFP2
        {
            get
            {
                var ttfp2 = new List<float>();
                ttfp2.Add(_ttfp[0]);
                for (int i = 0; i < _ttfp[0]; i++)
                {
                    ttfp2.Add(_ttfp[2 * i + 1]);
                    // Each point's second stored value is shifted down by 32768, e.g. 33768
                    // becomes 1000; the first is copied as is.
                    ttfp2.Add(_ttfp[2 * i + 2] - 32768);
                }
                int n0 = (int)(_ttfp[0] * 2 + 1);
                ttfp2.Add(_ttfp[n0]);
                // Each color adds four values, not five: hue/360, saturation/100 and value/100
                // from the stored color, then the threshold shifted by 32768; alpha is not copied.
                for (int i = 0; i < _ttfp[n0]; i++)
                {
                    var hsv = HSVColor.FromColor(GetRGBAColor(i));
                    ttfp2.Add((float)(hsv.Hue / 360.0));
                    ttfp2.Add((float)(hsv.Saturation / 100.0));
                    ttfp2.Add((float)(hsv.Value / 100.0));
                    ttfp2.Add(_ttfp[i * 5 + 5 + n0] - 32768);
                }
                return ttfp2;
            }
        }

        public FusionVrtTTF(float[] ttfp)
        {
            _ttfp = ttfp.ToList();
        }

        #region 公共方法
        public List<float> GetPoint(int idx)
        {
            var xy = new List<float>();
            xy.Add(_ttfp[2 * idx + 1]);
            xy.Add(_ttfp[2 * idx + 2]);
            return xy;
        }

        public List<float> GetRGBAPoint(int idx)
        {
            // With n points the color block starts after slot 2n+1; for n = 2, slot 5 holds the
            // color count and color 0 occupies slots 6 to 10.
            int n = (int)(2 * _ttfp[0] + 1);
            var rgba = new List<float>();
            rgba.Add(_ttfp[5 * idx + 1 + n]);
            rgba.Add(_ttfp[5 * idx + 2 + n]);
            rgba.Add(_ttfp[5 * idx + 3 + n]);
            rgba.Add(_ttfp[5 * idx + 4 + n]);
            rgba.Add(_ttfp[5 * idx + 5 + n]);
            return rgba;
        }

        public void SetRGBAPoint(int idx, float r, float g, float b, float a, float p)
        {
            int n = (int)(2 * _ttfp[0] + 1);
            _ttfp[5 * idx + 1 + n] = r;
            _ttfp[5 * idx + 2 + n] = g;
            _ttfp[5 * idx + 3 + n] = b;
            _ttfp[5 * idx + 4 + n] = a;
            _ttfp[5 * idx + 5 + n] = p;
        }

        public void SetRGBAPoint(int idx, float p)
        {
            int n = (int)(2 * _ttfp[0] + 1);
            _ttfp[5 * idx + 5 + n] = p;
        }

        public Color GetRGBAColor(int idx)
        {
            var rgba = GetRGBAPoint(idx);
            // Components stored in 0 to 1 are scaled to 0 to 255 and truncated, e.g. 0.5 gives
            // 127; alpha goes first in FromArgb.
            return Color.FromArgb((int)(rgba[3] * 255), (int)(rgba[0] * 255), (int)(rgba[1] * 255), (int)(rgba[2] * 255));
        }

        public void SetPoint(int idx, Vector xy)
        {
            // Pairs are stored Y first, then X, matching the order Load reads them.
            _ttfp[2 * idx + 1] = (float)xy.Y;
            _ttfp[2 * idx + 2] = (float)xy.X;
        }

        public void InsertPoint(int idx, Vector xy)
        {
            _ttfp.Insert(2 * idx + 1, (float)xy.Y);
            _ttfp.Insert(2 * idx + 2, (float)xy.X);
            // Inserting two values before the color count shifts the color block right by two, and
            // incrementing the count moves the computed offset by the same amount.
            _ttfp[0]++;
        }

        public void RemovePoint(int idx)
        {
            // The higher slot is removed first so the lower index still points at the right value.
            _ttfp.RemoveAt(2 * idx + 2);
            _ttfp.RemoveAt(2 * idx + 1);
            _ttfp[0]--;
        }

        public void InsertRgbPoint(int idx, float r, float g, float b, float p)
        {
            int n = (int)(2 * _ttfp[0] + 1);
            _ttfp.Insert(5 * idx + 1 + n, r);
            _ttfp.Insert(5 * idx + 2 + n, g);
            _ttfp.Insert(5 * idx + 3 + n, b);
            // Alpha of a new color point is always 1.0; n is taken before inserting, and the count
            // at slot n is unaffected because the inserts land after it.
            _ttfp.Insert(5 * idx + 4 + n, 1.0f);
            _ttfp.Insert(5 * idx + 5 + n, p);
            _ttfp[n]++;
        }

        public void RemoveAt(int idx)
        {
            int n = (int)(2 * _ttfp[0] + 1);
            // Removes from the last slot of the group back to the first so earlier indexes stay
            // valid.
            _ttfp.RemoveAt(5 * idx + 5 + n);
            _ttfp.RemoveAt(5 * idx + 4 + n);
            _ttfp.RemoveAt(5 * idx + 3 + n);
            _ttfp.RemoveAt(5 * idx + 2 + n);
            _ttfp.RemoveAt(5 * idx + 1 + n);
            _ttfp[n]--;
        }
        #endregion

        #region 加载和保存
        public static FusionVrtTTF Load(string filename)
        {
            var ttfp = new List<float>();
            using var fsread = new FileStream(filename, FileMode.Open, FileAccess.Read);
            var binRead = new BinaryReader(fsread);

            // Counts are stored as floats and truncated to int as loop bounds; a file shorter than
            // the counts imply makes ReadSingle throw EndOfStreamException.
            float count = binRead.ReadSingle();
            ttfp.Add(count);
            int n = (int)ttfp[0];
            for (int i = 0; i < n; i++)
            {
                float pointY = binRead.ReadSingle();
                float pointX = binRead.ReadSingle();
                ttfp.Add(pointY);
                ttfp.Add(pointX);
            }

            count = binRead.ReadSingle();
            ttfp.Add(count);
            int m = (int)ttfp[n * 2 + 1];
            for (int i = 0; i < m; i++)
            {
                float r = binRead.ReadSingle();
                float g = binRead.ReadSingle();
                float b = binRead.ReadSingle();
                float a = binRead.ReadSingle();
                float p = binRead.ReadSingle();
                ttfp.Add(r);
                ttfp.Add(g);
                ttfp.Add(b);
                ttfp.Add(a);
                ttfp.Add(p);
            }

            fsread.Close();
            binRead.Close();

            return new FusionVrtTTF(ttfp.ToArray());
        }

        public void Save(string filename)
        {
            var fswrite = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            var binWrite = new BinaryWriter(fswrite);

            foreach (var para in TTFP)
            {
                binWrite.Write(para);
            }

            fswrite.Close();
            binWrite.Close();
        }
        #endregion
        #endregion 传输函数
    }
}
