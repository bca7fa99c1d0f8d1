namespace Siemens.Welrator.Hmi.Utah.Transfer
{
    /// <summary>
    /// Config parameters for restore project.
    /// </summary>
    public class RestoreProjectConfig
    {
        /// <summary>
        /// Indicates that project should be restored on ES side.
        /// </summary>
        public bool DoRestoreSource { get; set; }

        /// <summary>
        /// The size of the file which will be restored on ES side.
        /// </summary>
        public int SourceFileSize { get; set; }
    }
}
