/*
 * Checks XmlNodeComparer, which is built from a "type,attribute" spec and a sort direction, on
 * Media elements that may lack the sorted attribute.
 */
using System.ComponentModel;
using System.Xml;
using Xunit;

namespace MediaManager.Tests
{
    public class XmlNodeComparerTests
    {
        /// <summary>
        /// A null argument leaves the Track attribute off entirely, which is a different case from
        /// an empty value.
        /// </summary>
        private static XmlElement Row(string strTrack)
        {
            XmlElement xmRow = new XmlDocument().CreateElement("Media");
            if (strTrack != null)
            {
                xmRow.SetAttribute("Track", strTrack);
            }
            return xmRow;
        }

        [Fact]
        public void IntColumnsCompareAsNumbersAndStringColumnsAsText()
        {
            XmlNodeComparer byNumber = new XmlNodeComparer("int,Track", ListSortDirection.Ascending);
            XmlNodeComparer byText = new XmlNodeComparer("string,Track", ListSortDirection.Ascending);

            Assert.True(byNumber.Compare(Row("9"), Row("10")) < 0);
            // As text, "9" sorts after "10" because their first characters, 9 and 1, are compared.
            Assert.True(byText.Compare(Row("9"), Row("10")) > 0);
        }

        [Fact]
        public void MissingAndEmptyValuesComeFirstAndDescendingReverses()
        {
            XmlNodeComparer ascending = new XmlNodeComparer("int,Track", ListSortDirection.Ascending);
            XmlNodeComparer descending = new XmlNodeComparer("int,Track", ListSortDirection.Descending);

            Assert.True(ascending.Compare(Row(null), Row("1")) < 0);
            Assert.True(ascending.Compare(Row(""), Row("1")) < 0);
            Assert.Equal(0, ascending.Compare(Row(null), Row(null)));
            // Descending flips the whole order, so missing values go last and 2 comes after 10 as
            // a number.
            Assert.True(descending.Compare(Row(null), Row("1")) > 0);
            Assert.True(descending.Compare(Row("2"), Row("10")) > 0);
        }
    }
}
