/*
 * Lets callers write type.IsSupportedByConnect() on a BasicmeetingtypeEnum value; the answer comes
 * from ConnectMeetingTypeIdentifier, with no logic of its own here.
 */
using DorviLia.Appliance.Core.Library.Connect;

namespace DorviLia.Appliance.Core.Library.Models.Core
{
    public static class BasicmeetingtypeEnumExtensions
    {
        /// <summary>
        /// The extension form of ConnectMeetingTypeIdentifier.IsSupportedByConnect.
        /// </summary>
        public static bool IsSupportedByConnect(this Basicmeetingtype.BasicmeetingtypeEnum type) => ConnectMeetingTypeIdentifier.IsSupportedByConnect(type);
    }
}
