/*
 * Holds the light and material parameters of a volume-rendering preset as 16 floats read from and
 * written to a binary file. Properties map fixed slots: 0 to 2 position, 4 to 7 ambient, 8 to 10
 * diffuse and 12 to 14 specular. Load forces four slots to fixed values after reading, and Save
 * writes every float back in order.
 */
using System.IO;
using System.Windows.Media.Media3D;

namespace ViewerControlLayout.Models
{
    public class FusionVrtLight
    {
        #region 位置，材质信息
        private float[] _lightp;

        #region 公共属性
        public float[] LightP
        {
            get { return _lightp; }
            set { _lightp = value; }
        }

        public float Ambient
        {
            get { return LightP[4]; }
            // Setting ambient also overwrites slot 7, which Load sets to 1.0.
            set { LightP[4] = LightP[5] = LightP[6] = LightP[7] = value; }
        }

        public float Diffuse
        {
            get { return LightP[8]; }
            set { LightP[8] = LightP[9] = LightP[10] = value; }
        }

        public float Specular
        {
            get { return LightP[12]; }
            set { LightP[12] = LightP[13] = LightP[14] = value; }
        }

        public float X
        {
            get { return LightP[0]; }
            set { LightP[0] = value; }
        }

        public float Y
        {
            get { return LightP[1]; }
            set { LightP[1] = value; }
        }

        public float Z
        {
            get { return LightP[2]; }
            set { LightP[2] = value; }
        }

        public Vector3D Position
        {
            get { return new Vector3D(X, Y, Z); }
        }
        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="lightP"></param>
        public FusionVrtLight(float[] lightP)
        {
            _lightp = lightP;
        }

        #region 加载和保存
        public static FusionVrtLight Load(string filename)
        {
            var lightp = new float[16];
            // Reads exactly 16 floats (64 bytes); a shorter file makes ReadSingle throw
            // EndOfStreamException, and any extra bytes are ignored.
            using var fsread = new FileStream(filename, FileMode.Open, FileAccess.Read);
            var binRead = new BinaryReader(fsread);
            var n = lightp.Length;

            for (int i = 0; i < n; i++)
            {
                lightp[i] = binRead.ReadSingle();
            }

            fsread.Close();
            binRead.Close();

            // These slots are overwritten whatever the file holds, so edits to them do not survive
            // a reload.
            lightp[3] = 1.0f;
            lightp[7] = 1.0f;
            lightp[11] = 1.0f;
            lightp[15] = 8.0f;

            return new FusionVrtLight(lightp);
        }

        public void Save(string filename)
        {
            var fswrite = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            var binWrite = new BinaryWriter(fswrite);

            // Writes each float as 4 little-endian bytes in array order.
            foreach (var para in LightP)
            {
                binWrite.Write(para);
            }

            fswrite.Close();
            binWrite.Close();
        }
        #endregion
        #endregion
    }
}
