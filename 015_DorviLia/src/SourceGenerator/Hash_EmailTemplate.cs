using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.SourceGenerator
{
    /// <summary>
    /// Snapshot of one email template. A null source leaves ConfigId at the enum's default value
    /// and Html null.
    /// </summary>
    public readonly struct Hash_EmailTemplate
    {
        public readonly ConfigIds ConfigId;

        //This is the actual HTML that makes of the email, Send to [recipient], Subject: [display name], Body: [html]
        public readonly string Html;

        public Hash_EmailTemplate(DorviLia.Config.Library.Models.V2.EmailTemplate obj)
        {
            ConfigId = default; 
            Html = default; 
            if (obj == null)
                return;
            
                ConfigId = obj.ConfigId;
                Html = obj.Html ?? string.Empty;
        }        
    }
}
