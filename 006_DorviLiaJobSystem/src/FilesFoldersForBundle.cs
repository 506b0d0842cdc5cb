/*
 * Describes one file or folder to bundle: a directory, a file name and a destination root that
 * starts as the bundler's zip bundle folder, with FullPath joining whichever of directory and file
 * are set.
 */
using System.IO;

namespace DorviLia.JobSystem
{
    public class FilesFoldersForBundle
    {
        /// <summary>
        /// Directory before file
        /// </summary>
        public string Directory { get; set; }

        /// <summary>
        /// File after directory
        /// </summary>
        public string File { get; set; }

        public string DestinationRootPath
        {
            get;
            set;
        }
        /// <summary>
        /// Each new instance starts with the destination root read from
        /// Logbundler.ZipFileBundleFolder, so callers set it only to use another root.
        /// </summary>
        public FilesFoldersForBundle()
        {
            DestinationRootPath = DefaultDestinationRootPath;
        }

        public string DefaultDestinationRootPath 
        {
            get
            { 
                return Logbundler.ZipFileBundleFolder;
            }
            private set
            {
                //we do not want to allow external access to setting it to null/empty. 
                if (string.IsNullOrEmpty(DestinationRootPath))
                    DestinationRootPath = Logbundler.ZipFileBundleFolder;
            }
        }

        /// <summary>
        /// Gives Path.Combine(Directory, File) when both are set, the one that is set when the
        /// other is null or empty, and an empty string when neither is; Directory "logs" and File
        /// "a.txt" give "logs" and "a.txt" joined by the platform separator.
        /// </summary>
        public string FullPath
        {
            get
            {
                string fullPath = string.Empty;
                
                if(!string.IsNullOrEmpty(Directory) && !string.IsNullOrEmpty(File))
                {
                    fullPath = Path.Combine(Directory, File);
                }
                else if(string.IsNullOrEmpty(Directory) && !string.IsNullOrEmpty(File))
                {
                    fullPath = File;
                }
                else if (!string.IsNullOrEmpty(Directory) && string.IsNullOrEmpty(File))
                {
                    fullPath = Directory;
                }
                return fullPath; 
            }
        }
    }
}
