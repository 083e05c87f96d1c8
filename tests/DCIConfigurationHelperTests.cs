/*
 * DCIConfigurationHelper opens the AppDomain's config file and protects a section with
 * DDSProtectionProvider. Under Mono the protected copy is saved to a separate file and never reopened.
 */
using System;
using System.Configuration;
using System.IO;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using Xunit;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.tests
{
    public class DCIConfigurationHelperTests
    {
        [Fact]
        public void EncryptConfigValue_ProtectsExistingSection()
        {
            Configuration cfg = DCIConfigurationHelper.ProgramConfiguration;
            // The configuration opened is the AppDomain's own config file, which must define a
            // secretSettings appSettings-type section with password "clear-text-secret".
            Assert.Equal(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, cfg.FilePath);
            Assert.Equal("clear-text-secret", ((AppSettingsSection)cfg.GetSection("secretSettings")).Settings["password"].Value);

            // A section that does not exist yields false and leaves the configuration unchanged.
            Assert.False(DCIConfigurationHelper.encryptConfigValue(cfg, "noSuchSection", true));
            // Even with false as the third argument, an existing section is protected in memory
            // and true is returned.
            Assert.True(DCIConfigurationHelper.encryptConfigValue(cfg, "secretSettings", false));
            Assert.True(cfg.GetSection("secretSettings").SectionInformation.IsProtected);

            string sCopy = Path.Combine(Path.GetTempPath(), "dci_" + Guid.NewGuid().ToString("N") + ".config");
            // Saving to a temporary copy leaves the host's config file untouched. The copy must
            // name the provider, contain EncryptedData and no longer contain the clear text.
            cfg.SaveAs(sCopy, ConfigurationSaveMode.Full);
            string sText = File.ReadAllText(sCopy);
            File.Delete(sCopy);
            Assert.Contains("configProtectionProvider=\"DDSProtectionProvider\"", sText);
            Assert.Contains("EncryptedData", sText);
            Assert.DoesNotContain("clear-text-secret", sText);
        }
    }
}
