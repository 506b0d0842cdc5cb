/*
 * Answers endpoint phonebook searches posted as a request body, replying with a catalog as an XML
 * string. The phonebook with id 1 is fetched when the controller is built. Each request is first
 * checked against the enabled configured systems. It is then served from that catalog by path
 * lookup, by text search, or as the whole catalog, in that order of precedence.
 */
using System.Runtime.InteropServices.JavaScript;
using Microsoft.AspNetCore.Mvc;
using DorviLia.Appliance.Core.Library.Database;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.EndpointLogistics.Models;
using DorviLia.EndpointLogistics.Models.Phonebooks;


namespace DorviLia.EndpointLogistics.Controllers
{
    [ApiController]
    [Route("phonebook")]
    public class PhonebookController : Controller
    {
        private readonly ILogger<PhonebookController> _logger;
        private Models.Phonebooks.Catalog phonebook;
        private PhonebookRepository phonebookRepository;
        private ConfigModel _config;
        private readonly UsageTracker _usageTracker;

        private int phonebookId = 1;

        public PhonebookController(ILogger<PhonebookController> logger, PhonebookRepository phonebookRepository,
            Phonebook phonebook, ConfigModel config, UsageTracker usageTracker)
        {
            _logger = logger;
            this.phonebookRepository = phonebookRepository;
            // Loaded in the constructor, so a request sees the catalog as it was when this
            // instance was created.
            this.phonebook = phonebook.Get(this.phonebookId);
            _config = config;
            _usageTracker = usageTracker;
        }

        [HttpPost]
        public string Index([FromBody] EndpointSearch body)
        {
            // Id søkes ikke i det hele tatt. Det viste seg å være lettere å la søkene sorteres etter det dto jeg skapte
            // for det kommer ingen requests med id fra det jeg har prøvd

            if (!_config.VideoSystems.Any(v => v.Enabled && v.SerialNumber.ToLower() == body.Body.Search.Identification.SerialNumber.ToLower()))
            {
                _logger.JalviviaDebug("Phonebook requested by unknown or disabled endpoint. Serial number: {0}", new object[] { body.Body.Search.Identification.SerialNumber });
                return String.Empty;
            }
            // A search that starts from an id returns nothing
            if (!String.IsNullOrEmpty(body.Body.Search.StartFromId))
            {
                return String.Empty;
            }
            _usageTracker.UpdateCounterAndTimestamp("endpointlogistics.phonebook.search");

            var returnCatalog = new Models.Phonebooks.Catalog();
            if (!String.IsNullOrEmpty(body.Body.Search.SearchPath))
            {
                Models.Phonebooks.Catalog subCatalog = null;
                // If subCatalog comes back null, the empty catalog created above is returned.
                PhonebookUtils.SearchPhonebookForId(body.Body.Search.SearchPath, phonebook.SubCatalogs, ref subCatalog);

                if (subCatalog != null)
                {
                    returnCatalog = subCatalog;
                }
            }
            else if (!String.IsNullOrEmpty(body.Body.Search.SearchString))
            {
                // Matching ignores case. fromstart selects FromStart, ending selects Ending, and
                // any other value, such as contains, falls back to Free.
                var type = SearchType.Free;
                if (body.Body.Search.SearchType.ToLower() == "fromstart")
                {
                    type = SearchType.FromStart;
                }else if (body.Body.Search.SearchType.ToLower() == "ending")
                {
                    type = SearchType.Ending;
                }
                PhonebookUtils.SearchPhonebook(body.Body.Search.SearchString, 
                    body.Body.Search.CaseSensitiveSearch, type, 
                    phonebook, ref returnCatalog);
                // A MaxResult of zero or less means no limit. MaxResult 5 with 12 hits keeps the
                // first 5.
                if (body.Body.Search.MaxResult > 0)
                {
                    returnCatalog.PhonebookEntries = returnCatalog.PhonebookEntries.Take(body.Body.Search.MaxResult).ToList();
                }
            }
            else
            {
                // With neither a path nor search text, the whole phonebook is returned.
                returnCatalog = phonebook;
            }

            return returnCatalog.GetXml;
        }

        /// <summary>
        /// Returns a fixed string and touches no state, so it works as a reachability check.
        /// </summary>
        [HttpGet("test")]
        public string test()
        {
            return "test";
        }
    }
}
