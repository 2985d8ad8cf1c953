/*
 * Holds a modality name and a body part, and derives file and folder name prefixes from the name.
 */
namespace ViewerControlLayout
{
    public struct ModalityInfo
    {
        public string ModalityName;

        public string ModalityFileHeadName => ModalityName + "_";

        public string ModalityFolderHeadName => ModalityName + "DIR_";

        public string BodyPartExamined;
    }
}
