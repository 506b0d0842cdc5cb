/*
 * Tracks which grid rows are selected, matching rows by UniqueId rather than by object reference,
 * so a refreshed view model for the same row still counts as selected. Callers toggle single rows,
 * select or clear a whole page, swap in updated instances with Replace, and read back ids or the
 * header checkbox state.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.ConfigV2.Components.VideoSystems;

public class VideoSystemGridSelection
{
    /// <summary>
    /// Keeps insertion order and holds one entry per UniqueId, since SetSelected and SelectAll both
    /// check ids before adding.
    /// </summary>
    private readonly List<VideoSystemVM> _selectedVideoSystems = [];

    public bool HasSelectedVideoSystems => _selectedVideoSystems.Count > 0;

    public bool IsSelected(VideoSystemVM videoSystem)
        => _selectedVideoSystems.Any(x => x.UniqueId == videoSystem.UniqueId);

    public void SetSelected(VideoSystemVM videoSystem, bool selected)
    {
        if (selected)
        {
            if (!IsSelected(videoSystem))
            {
                _selectedVideoSystems.Add(videoSystem);
            }

            return;
        }

        _selectedVideoSystems.RemoveAll(x => x.UniqueId == videoSystem.UniqueId);
    }

    public void SelectAll(IEnumerable<VideoSystemVM> videoSystems)
    {
        // Seeding the set with the current ids skips rows that are already selected, and it also
        // skips duplicates within the input.
        var existingIds = _selectedVideoSystems.Select(x => x.UniqueId).ToHashSet();

        foreach (var videoSystem in videoSystems)
        {
            if (existingIds.Add(videoSystem.UniqueId))
            {
                _selectedVideoSystems.Add(videoSystem);
            }
        }
    }

    public void DeselectAll(IEnumerable<VideoSystemVM> videoSystems)
    {
        var videoSystemIds = videoSystems.Select(x => x.UniqueId).ToHashSet();
        _selectedVideoSystems.RemoveAll(x => videoSystemIds.Contains(x.UniqueId));
    }

    public void Remove(VideoSystemVM videoSystem)
        => _selectedVideoSystems.RemoveAll(x => x.UniqueId == videoSystem.UniqueId);

    public void Replace(VideoSystemVM videoSystem)
    {
        var currentIndex = _selectedVideoSystems.FindIndex(x => x.UniqueId == videoSystem.UniqueId);

        // Only an entry that is already selected is updated; an unselected row is not added.
        if (currentIndex >= 0)
        {
            _selectedVideoSystems[currentIndex] = videoSystem;
        }
    }

    /// <summary>
    /// Null or empty ids are dropped before the ids are returned.
    /// </summary>
    public List<string> GetSelectedIds()
        => _selectedVideoSystems
            .Select(x => x.UniqueId)
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct()
            .ToList();

    /// <summary>
    /// Example: with 3 rows and 2 of them selected, the result is (false, true); with all 3
    /// selected, it is (true, false). Selected rows outside the given collection are ignored.
    /// </summary>
    public (bool AllSelected, bool PartialSelection) GetSelectionState(IReadOnlyCollection<VideoSystemVM> videoSystems)
    {
        if (videoSystems.Count == 0)
        {
            return (false, false);
        }

        var selectedVideoSystemIds = _selectedVideoSystems.Select(x => x.UniqueId).ToHashSet();
        var selectedCount = videoSystems.Count(x => selectedVideoSystemIds.Contains(x.UniqueId));
        var allSelected = selectedCount == videoSystems.Count;

        return (allSelected, !allSelected && selectedCount > 0);
    }
}
