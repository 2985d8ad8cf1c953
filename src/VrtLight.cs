/*
 * Wraps the 16 floats of a lighting file. LightP[0..2] is the light position, slots 4 to 7 are
 * ambient, 8 to 10 diffuse and 12 to 14 specular, and each setter copies one value into its whole
 * group. Load fixes slots 3, 7, 11 and 15 after reading, and Save writes the array back in the
 * same order.
 */
using System.IO;
using System.Windows.Media.Media3D;

namespace ViewerControlLayout
{
  public  class VrtLight
    {
        private float[] _lightp;

        public float[] LightP
        {
            get { return _lightp; }
            set { _lightp = value; }
        }

        public float Ambient
        {
            get { return LightP[4]; }
            // Slot 7 belongs to the ambient group here, so setting Ambient overwrites the 1 that
            // Load placed in it.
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

        /// <summary>
        /// Keeps the caller's array itself, so the property setters change that array too.
        /// </summary>
        public VrtLight(float[] lightP)
        {
            this._lightp = lightP;
        }

        /// <summary>
        /// The file must hold at least 16 floats, or ReadSingle throws EndOfStreamException; any
        /// bytes after those 16 are not read.
        /// </summary>
        public static VrtLight Load(string filename)
        {
            float[] values = new float[16];

            using FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            using BinaryReader br = new BinaryReader(fs);

            for(int i=0, l = values.Length; i < l; i++)
           {
               values[i] = br.ReadSingle();
           }
            fs.Close();
            br.Close();

            values[3] = 1f;
            values[7] = 1f;
            values[11] = 1f;
            values[15] = 8f;

            return new VrtLight(values);
        }

        public void Save(string filename)
        {
            FileStream fs = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            BinaryWriter bw = new BinaryWriter(fs);
            foreach (var p in LightP)
            {
                bw.Write(p);
            }
            fs.Close();
            bw.Close();
        }
    }
}
