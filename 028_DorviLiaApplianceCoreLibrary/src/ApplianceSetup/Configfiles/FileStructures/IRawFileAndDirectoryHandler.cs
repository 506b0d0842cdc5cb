namespace DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles.FileStructures;

/// <summary>
/// The file and directory calls that the key=value config file handlers make, so a test or an
/// in-memory source can stand in for the disk.
/// </summary>
public interface IRawFileAndDirectoryHandler
{
    bool FileExists(string path);

    string FileReadAllText(string path);

    void FileWriteAllText(string path, string content);

    /// <summary>
    /// Writes while holding the file open exclusively, so no other writer or reader gets in.
    /// </summary>
    void FileWriteAllTextWithLock(string path, string content);

    bool DirectoryExists(string path);

    void DirectoryCreate(string path);
}
