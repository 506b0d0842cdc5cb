using System;
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype;

/// <summary>
/// Used to wait for changes in the Appliance Type.
///
/// Async: Yes
/// Scope: Single
/// </summary>
[DebuggerDisplay("{Eventlistening}")]
public class AppliancetypeHasChangedNotifier
{
    // Keeps track of current appliancetype so we can check if it has changed,
    // test scenario; Parallellsimulation_unikkrav - Unikkrav, hot handover main-medium.
    // We are currently running 'update single mails', it takes 10 minutes, during this update the appliance
    // chooses to change appliance type by deleting the 'is_medium_appliance' (from main to medium). 
    private ApplianceTypeEnum LastReadAppliancetype;
    
    /// <summary>
    /// Every notification re-reads the file through this handler, which may create the file with
    /// NOT_SET if it has been deleted.
    /// </summary>
    private AppliancetypeFilehandler AppliancetypeFilehandler;
    private EventHandler<AppliancetypeChangeInfo> ExternalListener;
    private System.IO.FileSystemWatcher AppliancetypeFilewatcher;

    public AppliancetypeHasChangedNotifier(EventHandler<AppliancetypeChangeInfo> notifyWhenAppliancetypeHasChangedInTheFile)
    {
        this.ExternalListener = notifyWhenAppliancetypeHasChangedInTheFile;

        this.AppliancetypeFilehandler = new AppliancetypeFilehandler();
        // This read runs before the watcher exists, so creating a missing file here does not raise
        // a change event.
        this.LastReadAppliancetype = this.AppliancetypeFilehandler.Read();

        // Watches only the appliance type file inside the config folder.
        this.AppliancetypeFilewatcher = new System.IO.FileSystemWatcher(this.AppliancetypeFilehandler.Path, AppliancetypeFilehandler.Filename);

        this.AppliancetypeFilewatcher.EnableRaisingEvents = true;
        // Removing the handler before adding it keeps a single subscription if this code runs
        // again.
        this.AppliancetypeFilewatcher.Changed -= AppliancetypeFilewatcher_Changed;
        this.AppliancetypeFilewatcher.Changed += AppliancetypeFilewatcher_Changed;
    }

    protected void OnAppliancetypeChanged(AppliancetypeChangeInfo info)
    {
        // Listeners receive null as the sender and must rely on the info object.
        this.ExternalListener?.Invoke(null, info);
    }

    /// <summary>
    /// FileSystemWatcher can raise Changed several times for one write. Comparing against the last
    /// read value means listeners are only called when the value actually differs.
    /// </summary>
    private void AppliancetypeFilewatcher_Changed(object sender, System.IO.FileSystemEventArgs e)
    {
        ApplianceTypeEnum freshlyReadAppliancetype = this.AppliancetypeFilehandler.Read();
        
        if (freshlyReadAppliancetype != this.LastReadAppliancetype)
        {
            AppliancetypeChangeInfo info = new AppliancetypeChangeInfo()
            {
                ChangedFrom = this.LastReadAppliancetype,
                ChangedTo = freshlyReadAppliancetype,
            };
            this.OnAppliancetypeChanged(info);
        }

        // Updated after the listener returns, and on every event, so the next comparison uses the
        // latest file content.
        this.LastReadAppliancetype = freshlyReadAppliancetype;
    }

    public class AppliancetypeChangeInfo
    {
        public ApplianceTypeEnum ChangedFrom { get; set; }
        public ApplianceTypeEnum ChangedTo { get; set; }
    }

    /// <summary>
    /// Text for the debugger display. When events are off, it returns only that line and drops the
    /// subscriber line.
    /// </summary>
    public string Eventlistening
    {
        get
        {
            if (AppliancetypeFilewatcher == null)
            {
                return "NULL";
            }
            string result = "HasSubscriber(s): YES" + Environment.NewLine;
            if (this.AppliancetypeFilewatcher.EnableRaisingEvents)
            {
                result += $"RaisingEvents: YES" + Environment.NewLine;
            }
            else
            {
                return $"RaisingEvents: no" + Environment.NewLine;
            }

            return result;
        }
    }
}
