/*
 * Wraps the Linux tools chown, chmod, readlink, ln and unzip as AbstractExecExternalProcess
 * subclasses. Each constructor sets the argument list, registers the program under /usr/bin and
 * starts the process at once, so creating an object runs the command. Static helpers create the
 * object in a using block and read its exit code or captured output. Every wrapper except
 * UnzipFiles runs synchronously; UnzipFiles starts its run asynchronously.
 */
using DorviLia.Core.Library;
using DorviLia.Core.Library.ExternalProcess;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library
{

    public class FixOwnership
    {
        public class Chown : AbstractExecExternalProcess
        {
            /// <summary>
            /// Runs "chown -Rf user:group path": recursive, with most error messages suppressed.
            /// </summary>
            public Chown(ILogger<Chown> logger, string username,string group, string filepath) : base(logger, DorviLiaOsTypes.Linux,
                new List<string> { "-Rf", username+":"+group, filepath })
            {
                AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "chown");
                RunSyncronized();
            }

            public override void PostRun()
            {
            }

            public override void PreRun()
            {
            }



            /// <summary>
            /// Returns true only for exit code 0.
            /// </summary>
            public static bool Set(ILoggerFactory loggerFactory, string user, string group, string filepath)
            {
                using var externalProcess = new Chown(loggerFactory.CreateLogger<Chown>(), user, group, filepath);
                var exit = externalProcess.GetExitCode();
                if (exit != 0)
                {
                    return false;
                }
                else
                    return true;

            }
        }

        public class Chmod : AbstractExecExternalProcess
        {
            /// <summary>
            /// Runs "chmod -Rf mode path" recursively.
            /// </summary>
            public Chmod(ILogger<Chmod> logger, string filemode, string filepath) : base(logger, DorviLiaOsTypes.Linux, new List<string> {
                "-Rf", filemode, filepath
            })
            {
                AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "chmod");
                RunSyncronized();
            }

            public override void PostRun()
            {
            }

            public override void PreRun()
            {
            }



            /// <summary>
            /// The parameters come as filename then mask, in the reverse order of the constructor's
            /// mode then path.
            /// </summary>
            public static bool Set(ILoggerFactory loggerFactory, string filename, string mask)
            {
                using var externalProcess = new Chmod(loggerFactory.CreateLogger<Chmod>(), mask, filename);

                var exit = externalProcess.GetExitCode();
                if (exit != 0)
                {
                    return false;
                }
                else
                    return true;

            }
        }

        /// <summary>
        /// Runs chown and then chmod on the same path; the exit codes are not read here.
        /// </summary>
        public static void Run(ILoggerFactory loggerFactory, string username, string group, string mode, string filepath)
        {

            var chownobj = new Chown(loggerFactory.CreateLogger<Chown>(), username, group, filepath);
            var chmodobj = new Chmod(loggerFactory.CreateLogger<Chmod>(), mode, filepath);

        }

    };

    public class ReadLinkTarget : AbstractExecExternalProcess
    {
        private string LinkName;
        private bool IsLinkFound;
        private string LinkTargetPath;

        /// <summary>
        /// "readlink -f" follows every link in the path and prints the canonical absolute path.
        /// </summary>
        public ReadLinkTarget(ILogger<ReadLinkTarget> logger, string linkname) :
            base(logger, DorviLiaOsTypes.Linux, new List<string> {
            "-f", linkname
        })
        {
            LinkName = linkname;
            AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "readlink");
            // For a path that does not exist, no process runs and the given name stands as the
            // target.
            if (File.Exists(LinkName))
            {
                IsLinkFound = true;
                RunSyncronized();
            }
            else
            {
                IsLinkFound = false;
                LinkTargetPath = LinkName;
            }
        }

        public override void PreRun() { }


        /// <summary>
        /// Exit code 0 stores the trimmed output, which drops the trailing newline; any other exit
        /// code falls back to the given name and reports no link.
        /// </summary>
        public override void PostRun()
        {
            if (GetExitCode() == 0)
            {
                LinkTargetPath = GetAnyOutput().Trim();
            }
            else
            {
                IsLinkFound = false;
                LinkTargetPath = LinkName;
            }                
        }


        /// <summary>
        /// readlink -f also succeeds for an existing regular file, so this returns true with the
        /// file's canonical path even when it is not a symlink.
        /// </summary>
        public static bool Run(ILogger<ReadLinkTarget> logger, string linkname, out string linktarget)
        {
            using var externalProcess = new ReadLinkTarget(logger, linkname);
            linktarget = externalProcess.LinkTargetPath;
            return externalProcess.IsLinkFound;

        }
    }


    public class CreateSoftLink : AbstractExecExternalProcess
    {
        private string LinkSource;
        private string LinkName;

        /// <summary>
        /// The base class gets an empty list; the real arguments are set after the fields are
        /// stored.
        /// </summary>
        public CreateSoftLink(ILogger<CreateSoftLink> logger, string sourcefile, string linkfile, bool force) : base(logger, DorviLiaOsTypes.Linux, new List<string> {
        })
        {
            LinkSource = sourcefile;
            LinkName = linkfile;
            AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "ln");
            // With force set this runs "ln -s -f source link", which replaces an existing link
            // name.
            List<string> args = ["-s"];
            if (force)
                args.Add("-f");
            args.Add(sourcefile);
            args.Add(linkfile);
            SetArguments(args);
            RunSyncronized();
        }

        public override void PreRun() { }


        public override void PostRun()
        {
            // Logs a warning only; Run also throws for the same failure.
            if (GetExitCode() != 0)
            {
                Logger.JalviviaWarning("Problem make a link "+LinkSource + " -> " + LinkName);
            }
        }

        /// <summary>
        /// Always forces, and on a nonzero exit throws with the tool's trimmed output in the
        /// message.
        /// </summary>
        public static void Run(ILogger<CreateSoftLink> logger, string source, string linkname)
        {
            using var externalProcess = new CreateSoftLink(logger, source, linkname, true);
            if (externalProcess.GetExitCode() != 0)
            {
                var outputformattedlog = externalProcess.GetAnyOutput().Trim();
                throw new Exception($"Failed with '{outputformattedlog}', when trying to create the softlink '{linkname}' for the file '{source}'.");
            }
        }
    }


    public class UnzipFiles : AbstractExecExternalProcess
    {
        /// <summary>
        /// Runs "unzip infile -d targetdir".
        /// </summary>
        public UnzipFiles(ILogger<UnzipFiles> logger, string infile, string targetdir) : base(logger, DorviLiaOsTypes.Linux,
            new List<string> { infile, "-d", targetdir })
        {
            AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "unzip");

            // Directory.CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(targetdir))
            {
                Console.WriteLine("Creating unzip directory " + targetdir);
                Directory.CreateDirectory(targetdir);
            }

            // The constructor returns without waiting for unzip to finish.
            RunAsyncronized();

        }
        public override void PostRun()
        {
        }

        public override void PreRun()
        {
        }
    }



}
