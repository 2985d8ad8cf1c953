/*
 * Builds one VrtLUT for each file matching "*jpg" in data/lut under the parent of the startup
 * folder, or in a named subfolder of it. The search is not recursive, and Directory.GetFiles
 * throws if the folder is missing.
 */
namespace ViewerControlLayout
{
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Forms;

    public class LUTRepository
    {
        public IEnumerable<VrtLUT> GetAllLUTs(string lutFolderName)
        {
            List<VrtLUT> collection = new List<VrtLUT>();

            foreach (var imagePath in Directory.GetFiles(Application.StartupPath + "/../data/lut/" + lutFolderName, "*jpg"))
            {
                collection.Add(new VrtLUT(imagePath));
            }

            return collection;
        }

        public IEnumerable<VrtLUT> GetAllLUTs()
        {
            List<VrtLUT> collection = new List<VrtLUT>();

            foreach (var imagePath in Directory.GetFiles(Application.StartupPath + "/../data/lut/", "*jpg"))
            {
                collection.Add(new VrtLUT(imagePath));
            }

            return collection;
        }
    }
}
