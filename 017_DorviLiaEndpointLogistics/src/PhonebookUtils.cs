/*
 * Searches a tree of phonebook catalogs: one method collects matching entries from a catalog and
 * all its descendants into a result catalog, and the other locates a catalog by id anywhere in a
 * list of catalog trees. Both walk the tree recursively, depth first, and write their output
 * through a ref parameter that the caller must set up beforehand.
 */
using DorviLia.EndpointLogistics.Models;
using DorviLia.EndpointLogistics.Models.Phonebooks;
using System.Linq;

namespace DorviLia.EndpointLogistics;

public static class PhonebookUtils
{
    /// <summary>
    /// An entry matches when its name or any of its routes' dial strings matches, and it is added
    /// once even if several fields match. Results are appended, a catalog's own matches before its
    /// subcatalogs', so searchResults.PhonebookEntries must already exist and is never cleared
    /// here.
    /// </summary>
    public static void SearchPhonebook(string searchString, bool caseSensitive, SearchType searchType, Catalog folder, ref Catalog searchResults)
    {
        var found = new List<PhonebookEntry>();
        switch (searchType)
        {
            // Example: searching "55" in dial string "0155" matches Free (anywhere) and Ending (at
            // the end) but not FromStart.
            case SearchType.Free:
                if (caseSensitive)
                {
                    found = folder.PhonebookEntries.Where(e => e.Name.Contains(searchString) || e.Routes.Any(r => r.DialString.Contains(searchString))).ToList();
                }
                else
                {
                    // Case-insensitive matching lowercases both sides with the current culture's
                    // rules before comparing.
                    found = folder.PhonebookEntries.Where(e => e.Name.ToLower().Contains(searchString.ToLower()) || e.Routes.Any(r => r.DialString.ToLower().Contains(searchString.ToLower()))).ToList();
                }
                break;
            case SearchType.FromStart:
                if (caseSensitive)
                {
                    found = folder.PhonebookEntries.Where(e => e.Name.StartsWith(searchString) || e.Routes.Any(r => r.DialString.StartsWith(searchString))).ToList();
                }
                else
                {
                    found = folder.PhonebookEntries.Where(e => e.Name.ToLower().StartsWith(searchString.ToLower()) || e.Routes.Any(r => r.DialString.ToLower().StartsWith(searchString.ToLower()))).ToList();
                }
                break;
            case SearchType.Ending:
                if (caseSensitive)
                {
                    found = folder.PhonebookEntries.Where(e => e.Name.EndsWith(searchString) || e.Routes.Any(r => r.DialString.EndsWith(searchString))).ToList();
                }
                else
                {
                    found = folder.PhonebookEntries.Where(e => e.Name.ToLower().EndsWith(searchString.ToLower()) || e.Routes.Any(r => r.DialString.ToLower().EndsWith(searchString.ToLower()))).ToList();
                }
                break;
        }
        // A searchType outside the three cases leaves found empty, yet subcatalogs are still
        // visited.
        searchResults.PhonebookEntries.AddRange(found);
        foreach (var c in folder.SubCatalogs)
        {
            SearchPhonebook(searchString, caseSensitive, searchType, c, ref searchResults);
        }
    }
    /// <summary>
    /// When no folder matches, foundFolder keeps the value the caller passed in; a folder is
    /// checked before its subcatalogs are searched.
    /// </summary>
    public static void SearchPhonebookForId(string id, List<Catalog> folders, ref Catalog foundFolder)
    {
        foreach(var folder in folders)
        {
            if (folder.Id == id)
            {
                foundFolder = folder;
                return;
            }
            SearchPhonebookForId(id,folder.SubCatalogs, ref foundFolder);
        }
    }

}
