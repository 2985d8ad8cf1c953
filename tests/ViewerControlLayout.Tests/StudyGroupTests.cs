/*
 * Checks that StudyGroup collects series by SeriesInstanceUID, ignores a repeated UID, and takes
 * its study facts from the first series added.
 */
using Melvevan.WS.Model;
using Xunit;

namespace ViewerControlLayout.Tests
{
    public class StudyGroupTests
    {
        /// <summary>
        /// All series share study 1.2.3.
        /// </summary>
        private static PictorialModel Series(string uid, string patientId = "P1") => new PictorialModel
        {
            StudyInstanceUID = "1.2.3", SeriesInstanceUID = uid, PatientID = patientId, PatientName = "Doe^John",
            BodyPartExamined = "CHEST", SeriesDescription = "desc " + uid
        };

        [Fact]
        public void GroupsSeriesByUidAndTakesStudyFactsFromTheFirst()
        {
            var group = new StudyGroup();
            var first = Series("1.2.3.1");
            group.AddSeries(first);
            group.AddSeries(Series("1.2.3.2", "P2"));
            group.AddSeries(Series("1.2.3.1", "P3"));

            Assert.Equal(2, group.SeriesCount);
            Assert.Same(first, group.FindSeriesOrDefault("1.2.3.1"));
            Assert.True(group.ExistsSeries("1.2.3.2"));
            Assert.Null(group.FindSeriesOrDefault("9.9"));
            Assert.Equal("1.2.3", group.StudyUID);
            Assert.Equal("desc 1.2.3.1", group.PatientDescription);
            // Only the first series' patient ID counts, so P2 does not match.
            Assert.True(group.BelongTo("P1"));
            Assert.False(group.BelongTo("P2"));
        }
    }
}
