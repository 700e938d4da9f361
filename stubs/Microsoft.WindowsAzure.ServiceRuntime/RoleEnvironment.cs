// Stand-in for the Azure role host's RoleEnvironment: no role runs here, so it is never available.
using System;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public static class RoleEnvironment
    {
        public static bool IsAvailable
        {
            get { return false; }
        }

        public static string GetConfigurationSettingValue(string configurationSettingName)
        {
            throw new InvalidOperationException("The role environment is not available.");
        }
    }
}
