/*
 * Holds one study's list fields as plain strings and booleans for binding: identifiers, patient,
 * dates, modality, counts and status flags.
 */
using Melvevan.WS.Model;
using Melvevan.WS.Model.Mvvm;

namespace ViewerControlLayout
{
    public class StudyModule : BindableObject
    {
        private string protocolName;
        public string AccessionNumber { get; set; }
        public string StudyInstanceUID { get; set; }
        public string StudyID { get; set; }
        public string PatientName { get; set; }
        public string PatientIndex { get; set; }
        public string PatientID { get; set; }
        public string PatientAge { get; set; }
        public string StudyDate { get; set; }
        public string StudyTime { get; set; }
        public string Modality { get; set; }
        public string StudyDescription { get; set; }
        public string BodyPartExamined { get; set; }

        /// <summary>
        /// Only this property raises a property change when set, so bound views see later
        /// ProtocolName edits; the other properties reach the view only when it re-reads them.
        /// </summary>
        public string ProtocolName
        {
            get
            {
                return this.protocolName;
            }
            set
            {
                this.protocolName = value;
                RaisePropertyChanged("ProtocolName");
            }
        }

        public string referringPhysician { get; set; }
        public string OperatorName { get; set; }
        public string LockedState { get; set; }
        public bool IsSearched { get; set; }
        public bool IsCompleted { get; set; }
        public bool transfered { get; set; }
        public string NumberOfStudyRelatedInstances { get; set; }
        public string NumberOfStudyRelatedSeries { get; set; }
    }
}
