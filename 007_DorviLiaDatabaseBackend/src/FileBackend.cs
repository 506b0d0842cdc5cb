/*
 * Works out where the database folder lives on disk. The root is computed once from the executing
 * assembly's directory and then cached under a lock. A trailing config folder is stripped from it.
 * On Windows, a fixed folder on the system drive is used instead when that path is longer than 50
 * characters. Combine joins path segments with forward slashes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace DorviLia.Database.Backend
{
    public class FileBackend
    {


        #region "File Paths"



        public const int MAX_DATABASE_PATH_LENGTH = 50;

        static object LockObject = new object();

        private static string GetExecutingAssemblyPath()
        {
            lock (LockObject)
            {

                if (string.IsNullOrEmpty(_rootpath))
                {
                    // Keeps only the directory part, cutting at the last separator.
                    _rootpath = Assembly.GetExecutingAssembly().Location.Substring(0, Assembly.GetExecutingAssembly().Location.LastIndexOf(Path.DirectorySeparatorChar));

                    if (_rootpath.EndsWith("config"))
                    {
                        // For example, C:\app\config becomes C:\app.
                        _rootpath = _rootpath.Replace($"{Path.DirectorySeparatorChar}config", "");
                    }

                    // The length is checked only after the config folder is stripped.
                    if (_rootpath.Length > MAX_DATABASE_PATH_LENGTH && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        _rootpath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "DorviLia", "DorviLiaEnterpriseScheduling");
                    }
                }

                return _rootpath;

            }
        }

        /// <summary>
        /// Gets the original databases location which will exerience a Path too Long exception on Windows
        /// </summary>
        public static string GetOldDatabaseRoot()
        {
            return Path.Combine(GetExecutingAssemblyPath(), _databaseName);

        }

        /// <summary>
        /// Gets the root database location when connecting to a database
        /// </summary>
        public static string GetDatabaseRoot()
        {
            return _databaseName;
        }

        /// <summary>
        /// Combines the paths together, separated by forward slashes.
        /// </summary>
        public static string Combine(params string[] paths)
        {

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < paths.Length; i++)
            {
                // Strips leading and trailing slashes of both kinds, so Combine("/a/", "b\\")
                // gives "a/b".
                sb.Append(paths[i].Trim(new char[] { '\\', '/' }));

                if (i < paths.Length - 1)
                {
                    sb.Append("/");
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// An empty value means the root has not been computed yet.
        /// </summary>
        static string _rootpath = "";

        static string _databaseName = "databases";

        #endregion
    }
}
