namespace DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles.FileStructures;

/// <summary>
/// A file system of one file whose content is given up front: every path exists and reads as
/// that content. Nothing goes to disk; a write only replaces the content held in memory.
/// </summary>
public class DirectFromContentFakedRawFileHandler : IRawFileAndDirectoryHandler
{
    private string _content;

    public DirectFromContentFakedRawFileHandler(string content)
    {
        _content = content;
    }

    public bool FileExists(string path)
    {
        return true;
    }

    public string FileReadAllText(string path)
    {
        return _content;
    }

    public void FileWriteAllText(string path, string content)
    {
        _content = content;
    }

    public void FileWriteAllTextWithLock(string path, string content)
    {
        _content = content;
    }

    public bool DirectoryExists(string path)
    {
        return true;
    }

    public void DirectoryCreate(string path)
    {
    }
}
