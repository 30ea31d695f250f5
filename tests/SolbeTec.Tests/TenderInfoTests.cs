using System.IO;
using SolbeTec.Library.Entities;
using Xunit;

namespace SolbeTec.Tests
{
    public class TenderInfoTests
    {
        [Fact]
        public void Create_TakesCodeLotAndTargetFolderFromThePlainArchiveName()
        {
            var tender = TenderInfo.Create(Path.Combine("in", "D412345678_2.zip"), "out");

            Assert.Equal("D412345678", tender.BiCode);
            Assert.Equal("2", tender.PartNumber);
            Assert.Equal(Path.Combine("out", "D412345678"), tender.TargetDirectory);
        }
    }
}
