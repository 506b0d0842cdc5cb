/*
 * Implements each file and directory call directly with System.IO, passing the path through
 * unchanged. Failures surface as the usual System.IO exceptions.
 */
using System.Text;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles.FileStructures;

/// <summary>
/// The real filesystem.
/// </summary>
public class RawFileAndDirectoryHandlerRaw : IRawFileAndDirectoryHandler
{
    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public string FileReadAllText(string path)
    {
        return File.ReadAllText(path);
    }

    public void FileWriteAllText(string path, string content)
    {
        File.WriteAllText(path, content);
    }

    public void FileWriteAllTextWithLock(string path, string content)
    {
        // FileMode.Create creates the file or truncates an existing one. FileShare.None refuses
        // any other open until the stream is disposed. UTF8Encoding(false) writes no byte order
        // mark.
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            writer.Write(content);
        }
    }

    public bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    public void DirectoryCreate(string path)
    {
        Directory.CreateDirectory(path);
    }
}
