using System.Collections.Generic;

namespace SelbeRio.Common.Logging.File
{
    /// <summary>
    /// The default file writer for the logging system.
    /// Automatically deletes older files to prevent filling the users HDD.
    /// </summary>
    internal class DefaultFileWriter : LogFileWriter
    {
        /// <summary>
        /// The base constructor runs before _FolderPath is set, so FolderPath is null during it.
        /// CreateFile is called only after the folder is known.
        /// </summary>
        public DefaultFileWriter() : base("GENERAL")
        {
            _FolderPath = GetDefaultLogFolder();
            this.CreateFile();
        }

        // Don't filter tags
        public override HashSet<string> HandledTags => null;

        // Auto delete the files
        protected override bool GuardFileCount => true;
        /// <summary>
        /// Used when GuardFileCount is true: at most 10 log files are kept.
        /// </summary>
        protected override int MaxFileCount => 10;
        
        private string _FolderPath;
        protected override string FolderPath => _FolderPath;

    }
}
