/*
 * Groups the series of one study as a list of PictorialModel that is unique by series instance
 * UID. The study and patient properties are all read from the first series in the list, so they
 * are null while the group is empty, and series added later do not affect them.
 */
using System.Collections.Generic;
using System.Linq;
using Melvevan.WS.Model;

namespace ViewerControlLayout
{
    public class StudyGroup
    {
        #region 成员
        private Dictionary<string, List<string>> _dicDataSetGroupBySeriesUID = new Dictionary<string, List<string>>();
        private List<PictorialModel> _seriesGroup = new List<PictorialModel>();
        #endregion

        #region property
        /// <summary>
        /// uid - datasets
        /// </summary>
        public Dictionary<string, List<string>> DicDataSetGroupBySeriesUID { get => _dicDataSetGroupBySeriesUID; }

        /// <summary>
        /// study uid
        /// </summary>
        public string StudyUID => _seriesGroup?.FirstOrDefault()?.StudyInstanceUID;

        public string PatientName => _seriesGroup?.FirstOrDefault()?.PatientName;
        public string PatientID => _seriesGroup?.FirstOrDefault()?.PatientID;
        public string PatientBodyExamined => _seriesGroup?.FirstOrDefault()?.BodyPartExamined;
        public string PatientDescription => _seriesGroup?.FirstOrDefault()?.SeriesDescription;
        /// <summary>
        /// all pictorials within this study
        /// </summary>
        public List<PictorialModel> SeriesGroup => _seriesGroup;

        public int SeriesCount => _seriesGroup.Count;
        #endregion

        #region method
        public bool ExistsSeries(string seriesUID)
        {
            return _seriesGroup.Exists(item => item.SeriesInstanceUID == seriesUID);
        }

        public PictorialModel FindSeriesOrDefault(string seriesUID)
        {
            return _seriesGroup.FirstOrDefault(item => item.SeriesInstanceUID == seriesUID);
        }
        /// <summary>
        /// A series whose UID is already present is ignored, so the first series added with that
        /// UID stays in the list.
        /// </summary>
        public void AddSeries(PictorialModel pictorial)
        {
            if (!_seriesGroup.Exists(item => item.SeriesInstanceUID == pictorial.SeriesInstanceUID))
            {
                _seriesGroup.Add(pictorial);
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside 0 to SeriesCount - 1.
        /// </summary>
        public PictorialModel GetSeriesByIndex(int index)
        {
            return _seriesGroup[index];
        }

        /// <summary>
        /// Compares against the first series' PatientID; on an empty group that value is null, so
        /// only a null argument matches.
        /// </summary>
        public bool BelongTo(string patientID)
        {
            return this.PatientID == patientID;
        }

        #endregion
    }
}
