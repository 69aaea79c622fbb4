namespace WuLiTools.Application
{
    /// <summary>
    /// The command line switches: --verbose and --instance NAME.
    /// </summary>
    public class ApplicationLaunchArgs
    {
        public string InstanceName { get; set; }

        public bool Verbose { get; set; }
    }
}
