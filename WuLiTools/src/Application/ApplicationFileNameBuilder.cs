namespace WuLiTools.Application
{
    /// <summary>
    /// Builds file names that keep the files of several instances apart.
    /// </summary>
    public class ApplicationFileNameBuilder
    {
        /// <summary>
        /// "name.ext", or "name_INSTANCE.ext" when an instance name is given.
        /// </summary>
        public string GetFileName(string name, string extension)
        {
            string instanceName = ApplicationContext.ApplicationLaunchArgs.InstanceName;

            if (string.IsNullOrEmpty(instanceName))
            {
                return name + "." + extension;
            }

            return name + "_" + instanceName + "." + extension;
        }
    }
}
