/*
 * Diagnostic endpoints under api/test, guarded by AdminAuthorize: one throws, one prints a bound
 * list, three echo the caller's identity, three start two overlapping lookups of one cache key,
 * and one dumps the active-calls search cache. Each cache endpoint starts both lookups before
 * awaiting either, so their one-second factories overlap and the console shows how often "cache
 * miss" prints per request. The injected config is accepted by the constructor but not kept. The
 * caches are held as properties set once in the constructor and shared by the helper methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using LazyCache;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Nito.AsyncEx;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.ConferenceControl.Authentication;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.Filters;
using DorviLia.ConferenceControl.Models;
using CacheWrapper =  DorviLia.ConferenceControl.Caching.ActiveCallsSearchCacheWrapper;
using CacheWrapper2 =  DorviLia.ConferenceControl.Caching.Cache;
using LazyCache.Mocks;

namespace DorviLia.ConferenceControl.Controllers
{
    [ErrorOnExceptionFilter]
    [Route("api/test")]
    [AdminAuthorize]
    public class TestController : Controller
    {
        public IMemoryCache MemoryCache { get; }
        public IAppCache AppCache { get; }
        public CacheWrapper2 Cache { get; }
        private CacheWrapper SearchCache {  get; }

        public TestController(IMemoryCache memoryCache, IAppCache appCache, Models.Config.Config config, CacheWrapper2 cache, CacheWrapper searchCache)
        {
            MemoryCache = memoryCache;
            AppCache = appCache;
            Cache = cache;
            SearchCache = searchCache;
        }

        [HttpGet("throw")]
        public Task throww() { throw new Exception("error"); }

        /// <summary>
        /// The list is bound from the query string, e.g. ?list=a&amp;list=b prints "a, b" to the
        /// console.
        /// </summary>
        [HttpGet("listtest")]
        public void listtest(List<string> list)
        {
            Console.WriteLine(string.Join(", ", list));
        }

        [HttpGet("whoami")]
        [SupportedOSPlatform("windows")]
        public object WhoAmI()
        {
            // The cast yields null unless the request was authenticated with a Windows identity.
            var wid = HttpContext.User.Identity as WindowsIdentity;
            // Groups holds SIDs; Translate turns each into an NTAccount, whose string form is the
            // account name, and the names are joined with commas.
            var groups = string.Join(", ", wid.Groups.Select(x => x.Translate(typeof(NTAccount))));

            return new
            {
                HttpContext.User.Identity.Name,
                HttpContext.User.Identity.IsAuthenticated,
                HttpContext.User.Identity.AuthenticationType,
                Claims = string.Join(", ", HttpContext.User.Claims),
                groups,
            };
        }

        [HttpGet("whoamijwt")]
        public object WhoAmIjwt()
        {
            return new
            {
                HttpContext.User.Identity.Name,
                HttpContext.User.Identity.IsAuthenticated,
                HttpContext.User.Identity.AuthenticationType,
            };
        }

        [HttpGet("secret")]
        public string Secret()
        {
            return "You has access! " + HttpContext.User.Identity.Name;
        }

        [HttpGet("cache1")]
        public async Task Test()
        {
            var task1 = GetFromCache();
            var task2 = GetFromCache();
            // Awaiting both keeps the request open until each lookup has finished, so both
            // outcomes are logged before the response.
            await Task.WhenAll(task1, task2);
        }
        
        [HttpGet("cache2")]
        public async Task Test2()
        {
            var task1 = GetFromCache2();
            var task2 = GetFromCache2();
            await Task.WhenAll(task1, task2);
        }
        [HttpGet("cache3")]
        public async Task Test3()
        {
            var task1 = GetFromCache3();
            var task2 = GetFromCache3();
            await Task.WhenAll(task1, task2);
        }



        /// <summary>
        /// IMemoryCache.GetOrCreateAsync takes no lock, so two callers that both miss can each run
        /// the factory and print "cache miss" twice.
        /// </summary>
        private Task<string> GetFromCache()
        {
            var ret = MemoryCache.GetOrCreateAsync<string>("test", async (entry) => 
            {
                Console.WriteLine("cache miss");
                // Ten seconds after the entry is stored it expires, and the next call misses
                // again.
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(10);
                // The one-second delay keeps the factory running long enough for the second caller
                // to arrive before the value is stored.
                await Task.Delay(1000);
                return "test";
            });

            return ret;
        }

        /// <summary>
        /// LazyCache wraps the factory so concurrent callers for the same key share a single run,
        /// which this endpoint checks against the IMemoryCache version.
        /// </summary>
        private Task<string> GetFromCache2()
        {
            var ret = AppCache.GetOrAddAsync<string>("test2", async (entry) => 
            {
                Console.WriteLine("cache miss");
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(10);
                await Task.Delay(1000);
                return "test";
            });

            return ret;
        }

        private Task<string> GetFromCache3()
        {
            // This overload takes the expiry as a TimeSpan argument instead of setting it on the
            // cache entry inside the factory.
            var ret = AppCache.GetOrAddAsync<string>("test3", async () =>
            {
                Console.WriteLine("cache miss");
                await Task.Delay(1000);
                return "test";
            }, TimeSpan.FromSeconds(10));

            return ret;
        }

        [HttpGet("dump")]
        public async Task<object> DumpCache()
        {
            var conferences = await SearchCache.GetDebugDump();
            // Projecting into anonymous types picks exactly which fields are serialized, down to
            // merged participants and merged conferences with their participant addresses.
            return conferences.Select(x => new
            {
                x.Id,
                x.Key,
                x.ClusteredId,
                x.Name,                
                Participants = x.Participants.Select(y => new
                {
                    y.Name,
                    y.Address,
                    y.DestinationAddress,
                    y.ParticipantKey,
                    y.ConferenceKey,
                    MergedParticipants = y.MergedParticipants.Select(z => new
                    {
                        z.Address,
                        z.DestinationAddress,
                    })
                }),
                MergedConferences = x.MergedConferences.Select(y => new
                {
                    y.Key,
                    Participants = y.Participants.Select(z => new
                    {
                        z.Address,
                    })
                })
            });
        }
    }
}
