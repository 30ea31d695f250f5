/*
 * Checks how TenderInfo derives code, lot and target folders from an archive name, or takes them
 * as given for a folder. The paths are relative and none of them has to exist.
 */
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
            // "D412345678_2.zip" splits at the underscore into code D412345678 and lot 2. The
            // target is out/D412345678, with the unzip folder Entpackt below it.
            var tender = TenderInfo.Create(Path.Combine("in", "D412345678_2.zip"), "out");

            Assert.Equal("D412345678", tender.BiCode);
            Assert.Equal("2", tender.PartNumber);
            Assert.Equal(Path.Combine("out", "D412345678"), tender.TargetDirectory);
            Assert.Equal(Path.Combine("out", "D412345678", "Entpackt"), tender.UnzipTargetDirectory);
        }

        [Fact]
        public void Create_FilesProofArchivesUnderTheApplicationWithLotAndPart()
        {
            // A Nachweise_ name goes under "<code> Bewerbung", with "Los3" written as "Los 3" and
            // a trailing part as one more folder. Without that part, the lot folder itself is the
            // target.
            var tender = TenderInfo.Create("Nachweise_D412345678_Los3_Teil.zip", "out");

            Assert.Equal(Path.Combine("out", "D412345678 Bewerbung", "Los 3", "Teil"), tender.TargetDirectory);
            Assert.Equal(Path.Combine("out", "D412345678 Bewerbung", "Los 3"), TenderInfo.Create("Nachweise_D412345678_Los3.zip", "out").TargetDirectory);
        }

        [Fact]
        public void Create_FilesCompleteArchivesUnderTheOpeningWithTheLotOfTheCode()
        {
            // A komplett_ archive goes under "<code> Öffnung" in the lot folder taken from the
            // part after the code.
            var tender = TenderInfo.Create("komplett_D412345678_2.zip", "out");

            Assert.Equal(Path.Combine("out", "D412345678 Öffnung", "Los 2"), tender.TargetDirectory);
        }

        [Fact]
        public void CreateFromFolder_TakesTheGivenCodeAndLot()
        {
            // No archive is involved, so SourceArchiveName is null and the source folder is kept
            // as SourceFolderName. The targets follow the Öffnung layout with the lot passed in.
            var tender = TenderInfo.CreateFromFolder("in", "out", "D412345678", "4");

            Assert.Equal("D412345678", tender.BiCode);
            Assert.Equal("in", tender.SourceFolderName.Name);
            Assert.Null(tender.SourceArchiveName);
            Assert.Equal(Path.Combine("out", "D412345678 Öffnung", "Los 4"), tender.TargetDirectory);
        }
    }
}
