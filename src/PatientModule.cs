/*
 * Holds one patient's demographic fields as bindable properties, of which only PatientName raises
 * a property change when set; changes to any other field reach bound views only when those views
 * re-read it.
 */
using Melvevan.WS.Model;
using Melvevan.WS.Model.Mvvm;

namespace ViewerControlLayout
{
    public class PatientModule : BindableObject
    {
        private string patientName;
        public string PatientIndex { get; set; }
        public string PatientID { get; set; }
        public string PatientName
        {
            get
            {
                return this.patientName;
            }
            set
            {
                this.patientName = value;
                RaisePropertyChanged("PatientName");
            }
        }
        public string PatientBirthDate { get; set; }
        public string PatientBirthTime { get; set; }
        public Sexs PatientSex { get; set; }
        public string PatientHeight { get; set; }
        public string PatientWeight { get; set; }
        public string PatientComments { get; set; }
    }
}
