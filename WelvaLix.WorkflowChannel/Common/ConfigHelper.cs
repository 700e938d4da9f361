namespace WelvaLix.CustomChannels.Common
{
    using WelvaLix.WorkflowChannel;

    public static class ConfigHelper
    {
        /// <summary>
        /// A value that names a setting stands for that setting's value; any other value stands as it is;
        /// an empty one gives the default.
        /// </summary>
        public static string GetValueFromAlias(string value, string defaultValue = null)
        {
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            return RuntimeRepository.GetConfigString(value, value);
        }
    }
}
