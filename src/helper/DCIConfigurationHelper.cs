/*
 * Protects configuration sections with the provider named by DDS_PROTECTION_PROVIDER and opens the
 * current AppDomain's configuration file for editing. A caller fetches ProgramConfiguration,
 * encrypts sections in it and then saves that same object.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    public sealed class DCIConfigurationHelper
    {
        public static readonly string DDS_PROTECTION_PROVIDER = "DDSProtectionProvider";

        #region methods
        public static bool encryptConfigValue(Configuration cfg, string sProtectedSectionName, bool IsEnforced)
        {
            // ref: http://msdn.microsoft.com/zh-cn/library/53tyfkaw(v=VS.85).aspx
            ConfigurationSection section = cfg.GetSection(sProtectedSectionName);
            if (section != null)
            {
                // Without IsEnforced, an already protected section is left as it is. The method
                // still returns true whenever the section exists, and false only when cfg has no
                // such section.
                if (IsEnforced || !section.SectionInformation.IsProtected)
                {
                    section.SectionInformation.ProtectSection(DDS_PROTECTION_PROVIDER);
                    // ForceSave makes the section get written on the next cfg.Save, and nothing
                    // reaches disk until the caller saves.
                    section.SectionInformation.ForceSave = true;
                }
                return true;
            }
            else
                return false;
        }
        #endregion

        public static Configuration ProgramConfiguration
        {
            get
            {
                Configuration configuration = null;
                Assembly asmCurrent = Assembly.GetEntryAssembly();
                if (asmCurrent == null)
                {
                    asmCurrent = Assembly.GetCallingAssembly();
                }
                if (asmCurrent == null)
                    asmCurrent = Assembly.GetExecutingAssembly();

                ExeConfigurationFileMap cfgFileMap = new ExeConfigurationFileMap();
                // Maps to the file the AppDomain was set up with. Each get opens a new
                // Configuration object, so edits must be saved through the same instance.
                cfgFileMap.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                configuration = ConfigurationManager.OpenMappedExeConfiguration(cfgFileMap,
                            ConfigurationUserLevel.None);

                return configuration;
            }
        }
    }
}
