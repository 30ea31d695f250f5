/*
 * Checks the ordering of FormManager's form list, the NoUnc path helper and OverviewPageParser's
 * title lookup. The form test first clears the static list returned by GetForms, so forms added
 * elsewhere do not change the expected order.
 */
using System.Linq;
using SolbeTec.Client;
using SolbeTec.Client.Helper;
using SolbeTec.Cryptography.Utilities;
using SolbeTec.Library.Entities;
using Xunit;

namespace SolbeTec.Tests
{
    public class FormManagerTests
    {
        [Fact]
        public void Forms_AreOrderedByTypeThenTitle_AndRemovingATypeDropsItsFirstForm()
        {
            var forms = FormManager.GetForms();
            forms.Clear();
            var manager = FormManager.Instance;
            manager.Add(new FormInfo(FormType.Help) { Title = "Help B" });
            manager.Add(new FormInfo(FormType.Report) { Title = "Report" });
            manager.Add(new FormInfo(FormType.Help) { Title = "Help A" });
            manager.Add(new FormInfo(FormType.StartPage) { Title = "Start" });

            // Forms are expected in type order StartPage, Report, Help, and by title within a
            // type: "Help A" comes before "Help B" although it was added later.
            Assert.Equal(new[] { "Start", "Report", "Help A", "Help B" }, FormManager.GetForms().Select(f => f.Title));

            // Removing a type drops only the first form of that type in sorted order, here "Help
            // A", and keeps "Help B".
            manager.Remove(FormType.Help);

            Assert.Equal(new[] { "Start", "Report", "Help B" }, FormManager.GetForms().Select(f => f.Title));
        }

        [Fact]
        public void NoUnc_KeepsTheServerOfAnExtendedUncPath()
        {
            // Only the \\?\UNC\ prefix is replaced by \\, so server, share and file stay as they
            // were.
            Assert.Equal(@"\\server\share\Start.htm", @"\\?\UNC\server\share\Start.htm".NoUnc());
        }

        [Fact]
        public void OverviewPageParser_FindsTheTitle_AndGivesNothingWithoutItsMarker()
        {
            Assert.Equal("Road works", OverviewPageParser.TryParseTenderTitle("<tr><td class=\"h5\" colspan=\"4\">Road works</td></tr>"));
            // Without the h5 cell marker the parser gives an empty string, not null.
            Assert.Equal("", OverviewPageParser.TryParseTenderTitle("<tr><td class=\"h4\">Road works</td></tr>"));
        }
    }
}
