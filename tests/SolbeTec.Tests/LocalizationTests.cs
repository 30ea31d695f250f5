/*
 * Checks the client's resx texts through LocalizationManager and the round trip between enum
 * values and texts in LocalizedEnumConverter. The provider is set on the shared
 * LocalizationManager from the resources in TenderWriter's assembly.
 */
using SolbeTec.Client;
using SolbeTec.Cryptography;
using SolbeTec.Cryptography.Utilities.TypeConverter;
using SolbeTec.Localization;
using SolbeTec.Localization.LocalizationProviders;
using Xunit;

namespace SolbeTec.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void TheClientsResources_GiveTheTextOfAKey_ElseTheDefault_ElseTheMarkedKey()
        {
            var manager = LocalizationManager.Instance;
            manager.LocalizationProvider = ResxProvider.Create("SolbeTec.Client.Language", typeof(TenderWriter).Assembly);

            Assert.Equal("Decryption", manager.Localize("Caption_Cryptography", "default"));
            Assert.Equal("Open", manager.Localize("GenericTitle_OpenDialog", null));
            // A missing key gives the default when one is passed. With null it gives the key
            // between exclamation marks.
            Assert.Equal("default", manager.Localize("No_Such_Key", "default"));
            Assert.Equal("!No_Such_Key!", manager.Localize("No_Such_Key", null));
        }

        [Fact]
        public void LocalizedEnumConverter_NamesAStateByItsTextAndReadsItBack()
        {
            // The expected texts here equal the enum member names, and reading one back gives the
            // member again.
            Assert.Equal("DecryptFailed", LocalizedEnumConverter.GetString(EncryptionStatus.DecryptFailed));
            Assert.Equal("Empty", LocalizedEnumConverter.GetString(SignatureStatus.Empty));
            Assert.Equal(SignatureStatus.VerifyFailed, LocalizedEnumConverter.GetValueFromString<SignatureStatus>("VerifyFailed"));
        }
    }
}
