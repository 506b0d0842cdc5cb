/*
 * Builds a phonebook tree for one phonebook id from three flat repository lists: categories,
 * entries and dial routes. The finished tree is cached in memory under a per-id key with a
 * one-minute sliding expiration. Get loads all three lists and finds the root category, the one
 * whose parent id is 0. AddFolders then recurses down the category hierarchy, attaching each
 * category's entries and their routes before its subcategories. A separate private lookup caches
 * entry lists under their own key.
 */
using Microsoft.Extensions.Caching.Memory;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Models.Phonebooks;
using DorviLia.EndpointLogistics.Models.Phonebooks;

namespace DorviLia.EndpointLogistics;

public class Phonebook(PhonebookRepository phonebookRepository, IMemoryCache memoryCache)
{
    private PhonebookRepository phonebookRepository = phonebookRepository;
    private readonly IMemoryCache _memoryCache = memoryCache;

    public Catalog? Get(int phonebookid)
    {
        var cacheKey = $"phonebook-{phonebookid}";

        if (!_memoryCache.TryGetValue(cacheKey, out Catalog? phonebook))
        {
            phonebook = new Catalog();
            List<DBPhonebookCategory> categories = phonebookRepository.GetPhonebookCategories(phonebookid);
            List<DBPhonebookEntry> entries = phonebookRepository.GetPhonebookEntries(phonebookid);
            List<DBPhonebookEntryRoute> entryRoutes = phonebookRepository.GetPhonebookEntryRoutes(phonebookid);

            // With no root category, an empty Catalog is returned and nothing is cached, so the
            // next call queries the repository again.
            if (!categories.Any(c => c.parentid == 0))
                return phonebook;

            // If several categories have parent id 0, only the first becomes the root, and the
            // others do not appear in the tree.
            DBPhonebookCategory rootCategory = categories.First(c => c.parentid == 0);
            phonebook.Name = rootCategory.phonebookcategory;
            // Prefixes keep category and entry ids distinct: category 5 becomes "c_5" and entry 5
            // becomes "e_5".
            phonebook.Id = $"c_{rootCategory.phonebookcategoryid}";
            AddFolders(phonebook, categories, entries, entryRoutes, rootCategory.phonebookcategoryid);

            var cacheEntryOptions = new MemoryCacheEntryOptions()
                .SetSlidingExpiration(TimeSpan.FromMinutes(1));

            _memoryCache.Set(cacheKey, phonebook, cacheEntryOptions);
        }

        return phonebook;
    }

    private List<DBPhonebookEntry> GetPhonebookEntries(int phonebookId)
    {
        var cacheKey = $"GetPhonebookEntries-{phonebookId}";

        if (!_memoryCache.TryGetValue(cacheKey, out List<DBPhonebookEntry>? entries))
        {
            entries = phonebookRepository.GetPhonebookEntries(phonebookId);

            var cacheEntryOptions = new MemoryCacheEntryOptions()
                .SetSlidingExpiration(TimeSpan.FromMinutes(1));

            _memoryCache.Set(cacheKey, entries, cacheEntryOptions);
        }

        return entries!;
    }

    /// <summary>
    /// Adds the entries of category parentid, each with its routes, to parent. It then adds one
    /// child Catalog per subcategory and recurses into it. The full lists are scanned again at
    /// every level.
    /// </summary>
    private void AddFolders(
Catalog parent,
List<DBPhonebookCategory> categories,
List<DBPhonebookEntry> entries,
List<DBPhonebookEntryRoute> entryRoutes,
int parentid)
    {
        IEnumerable<DBPhonebookEntry> locEntries = entries.Where(e => e.phonebookcategoryid == parentid);
        foreach (DBPhonebookEntry entry in locEntries)
        {
            IEnumerable<DBPhonebookEntryRoute> routes = entryRoutes.Where(r => r.phonebookentryid == entry.phonebookentryid);
            PhonebookEntry xmlEntry = new()
            {
                Name = entry.phonebookentry,
                Description = string.Empty,
                Id = $"e_{entry.phonebookentryid}",
            };

            foreach (DBPhonebookEntryRoute route in routes)
            {
                xmlEntry.Routes.Add(new PhonebookEntryRoute() {
                    DialString = route.dialstring,
                    Bandwidth = route.bandwidth,
                    Protocol = route.protocol
                });
            }
            parent.PhonebookEntries.Add(xmlEntry);
        }

        IEnumerable<DBPhonebookCategory> cats = categories.Where(c => c.parentid == parentid);
        foreach (DBPhonebookCategory cat in cats)
        {
            Catalog xmlCatalog = new()
            {
                Name = cat.phonebookcategory,
                Id = $"c_{cat.phonebookcategoryid}"
            };
            parent.SubCatalogs.Add(xmlCatalog);
            AddFolders(xmlCatalog, categories, entries, entryRoutes, cat.phonebookcategoryid);
        }
    }
}
