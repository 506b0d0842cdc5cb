using System.Diagnostics;
using System.IO;

namespace DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype;

[DebuggerDisplay("{Eventlistening}")]
public class AppliancetypeFilehandler
{
    public static readonly string Filename = "appliance_type.conf";
    public readonly string Path = FilepathsHelper.Get_configfolder_DORVILIA();
    /// <summary>
    /// Computed once when the type is first used. Later changes to the config folder are not
    /// reflected here, although Path is re-read for each instance.
    /// </summary>
    public static readonly string FullPath = System.IO.Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), Filename);
    
    /// <summary>
    /// Creating a 'null' file, will contain 'NOT_SET' inside, or appliancetype <br />
    /// </summary>
    private void CreateFile_ifNotExists()
    {
        // The directory is created first because File.WriteAllText does not create missing
        // folders.
        if (!File.Exists(FullPath))
        {
            CreateDirectory_ifNotExists();
            this.Write(ApplianceTypeEnum.NOT_SET);
        }
    }

    private void CreateDirectory_ifNotExists()
    {
        if (!Directory.Exists(this.Path))
        {
            Directory.CreateDirectory(this.Path);
        }
    }

    /// <summary>
    /// Reads file contents and interprets it into an Appliancetype. <br />
    /// If file doesn't exists or string-parsing fails, 'NOT_SET' is a valid input/output. <br />
    /// If file does not exists, it is created silently.<br />
    /// </summary>
    public ApplianceTypeEnum Read()
    {
        // Reading has a side effect: if the file is missing, NOT_SET is written, and a watcher on
        // the folder can see that write.
        this.CreateFile_ifNotExists();
        return AppliancetypeMapper.MapStringToAppliancetypenum(this.ReadInner());
    }

    private string ReadInner()
    {
        return File.ReadAllText(FullPath);
    }

    public void Write(ApplianceTypeEnum appliancetype)
    {
        string content = appliancetype.ToString();
        // Overwrites the whole file, which raises Changed for any watcher on it.
        File.WriteAllText(FullPath, content);
        SystemHelper.ForceImmediateRefresh();
    }
}
