using DorviLia.MeetingReports.Models;

namespace DorviLia.MeetingReports
{
    /// <summary>
    /// Source side of the copy into the report tables. AllRows returns every archive row, while
    /// AllNewRows narrows to rows since the last sync.
    /// </summary>
    public interface IRepositoryLegacy
    {
        /// <summary>
        /// Add Legacy data
        /// </summary>
        /// <param name="legacyData"></param>
        void AddData(LegacyArchive legacyData);

        /// <summary>
        /// Get all the data from the legacy database
        /// </summary>
        /// <returns>IEnumerable<<see cref="LegacyArchive"/>></returns>
        IEnumerable<LegacyArchive> AllRows();

        /// <summary>
        /// Get all the data from the last sync
        /// </summary>
        /// <returns>IEnumerable<<see cref="LegacyArchive"/>></returns>
        IEnumerable<LegacyArchive> AllNewRows();
    }
}
