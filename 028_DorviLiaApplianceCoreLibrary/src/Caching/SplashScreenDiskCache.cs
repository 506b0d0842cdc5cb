using System.Security.Cryptography;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Caching
{
    public class SplashScreenDiskCache
    {
        private SplashScreenDiskCacheOptions _Options;
        private Microsoft.Extensions.Logging.ILogger<SplashScreenDiskCache> _Logger;

        public SplashScreenDiskCache(SplashScreenDiskCacheOptions options, Microsoft.Extensions.Logging.ILogger<SplashScreenDiskCache> logger)
        {
            _Options = options;
            _Logger = logger;
        }

        public string GetFilename(string tenantId)
        {
            if (!IsSafeTenantIdForCacheFile(tenantId))
                throw new ArgumentException();

            return Path.Combine(_Options.CachePath, (tenantId + ".jpg"));
        }

        private string GetTempFilename(string tenantId)
        {
            return Path.Combine(_Options.CachePath, ".tmp." + tenantId + ".jpg");
        }
        
        //Note: This only stops common hacker escapes like .. but still allows letters from foreign languages etc.
        private static bool IsSafeTenantIdForCacheFile(string tenantId)
        {
            return
                // Need an id
                !string.IsNullOrWhiteSpace(tenantId)
                &&
                // Catch the common issue of embedded or path validation
                tenantId == Path.GetFileName(tenantId)
                &&
                // Catch allowed filenames based on OS
                tenantId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                &&
                // Extra safety for unix
                !tenantId.Contains("..");
        }

        /// <summary>
        ///  UpdateCache Updates the local cache with any splashscreens that have been added or updated.
        /// </summary>
        /// <param name="hashesToCache"> A complete list of all splashscreens and thier corisponding hash that the cache should contain.
        /// This is the list that would typlyically get delivered either by a DorviLia.Core yggdrasil message, or by calling the GetConnectSplashScreenHashes in a SynergyGatsby class.</param>
        /// <param name="splashScreenFetcher">a delegate function that takes an path it wants to fetch, and returns the actual contents of the file (in our case it is usually a call to SynergyGatsby's GetConnectImage). The bistream content will get converted to a byte[].</param>
        /// <returns></returns>
        public async Task UpdateCache(List<ConnectSplashScreenHash> hashesToCache, Func<string, Task<byte[]>> splashScreenFetcher)
        {
            // This function is heavy on i/o, but low in resource usage and hopefully fast.
            // If we end up having closer to 10k files in this cache directory, we should instead change this to some sort of external file DB.
            // DB would be needed to be able to do comparison and per file updates without dealing with mtimes and stat for the whole cache folder.
            // Timewise GetDirectoryContent + twice linq + foreach + sha + file operations on localhost when there is one updated file took on avg 20ms on a hdd,
            // and on avg 12ms when there are 100 files that need updating???
            // (GetDirectoryContents is roughly half of the time lost from linq, so its acceptable for the time being but might be worth looking into it if it becomes a bottleneck)


            if (hashesToCache == null)
                return;

            List<ConnectSplashScreenHash> hashesOnDisk = GetSplashScreenHashes();
            List<ConnectSplashScreenHash> addedToDb = hashesToCache.Where(
                x => !hashesOnDisk.Any(
                    y => y.TenantId == x.TenantId
                )
            ).ToList();

            List<ConnectSplashScreenHash> changedInDb = hashesToCache.Where(
                x => hashesOnDisk.Any(
                    y => y.TenantId == x.TenantId && y.SplashScreenHash != x.SplashScreenHash
                )
            ).ToList();

            List<ConnectSplashScreenHash> deletedFromDb = hashesOnDisk.Where(
                x => !hashesToCache.Any(
                    y => y.TenantId == x.TenantId
                )
            ).ToList();


            // Same as list concat, but has a better memory footprint / lower GC time (regular concat is disgustingly bad, but in this instance the CPUtime is short enough that it doesn't impact real life performance)
            List<ConnectSplashScreenHash> addedAndChanged = [.. addedToDb, .. changedInDb];

            int totalChangesToDo = addedToDb.Count + changedInDb.Count + deletedFromDb.Count;
            if (totalChangesToDo > 0)
            {
                _Logger.JalviviaInformation($"Updating splashscreen cache with {addedToDb.Count} new, {changedInDb.Count} changed, {deletedFromDb.Count} deleted");
            }

            foreach (var changed in addedAndChanged)
            {
                // This does git style saving, where we first download the full file, and once we have successfully downloaded it we save it to disk.
                // if we fail when downloading for any reasons, existing file (if there was one) will be unaffected, and the next cache update gets to retry.
                string filename = GetFilename(changed.TenantId);
                string tempFilename = GetTempFilename(changed.TenantId);
                try
                {
                    var splashbytes = await splashScreenFetcher(changed.TenantId);
                    File.WriteAllBytes(tempFilename, splashbytes);
                    File.Move(tempFilename, filename, true);
                    File.Delete(tempFilename);
                }
                catch (Exception e)
                {
                    _Logger.JalviviaError("Failed when saving splash screen for tenant " + changed.TenantId + ": " + e.Message);
                }
            }

            foreach (var deletedTenant in deletedFromDb)
            {
                string inputfilename = GetFilename(deletedTenant.TenantId);
                try
                {
                    File.Delete(inputfilename);
                }
                catch (Exception e)
                {
                    _Logger.JalviviaError("Failed when deleting splash screen " + inputfilename + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Get the local cached copy of the splashscreen with the specified tenantid.
        /// </summary>
        /// <param name="tenantId">TenantId of a splashscreen that is requested.</param>
        /// <returns>If not exist returns null, otherwise returns the raw jpg bytestream. No additional processing is done.</returns>
        public byte[]? GetSplashScreenForTenant(string tenantId)
        {
            string inputfilename = GetFilename(tenantId);
            try
            {
                if (File.Exists(inputfilename))
                {
                    return File.ReadAllBytes(inputfilename);
                }
            }
            catch (Exception e)
            {
                _Logger.JalviviaError("Failed when reading splash screen " + inputfilename + " from cache: " + e.Message);
            }
            return null;
        }

        /// <summary>
        ///  GetSplashScreenHashes returns a list of all available splashscreens and the hash to the contents of that splashscreen.
        /// </summary>
        /// <returns>A list of all the available splashscreens and their hashes. List is empty if cache do not have any splashscreens.</returns>
        public List<ConnectSplashScreenHash> GetSplashScreenHashes()
        {
            var splashscreenHashes = new List<ConnectSplashScreenHash>();

            if (!Directory.Exists(_Options.CachePath))
                Directory.CreateDirectory(_Options.CachePath);


            // This is fairly heavy on IO. We might have to make this multithreaded (heavily limited based on core count) if we want to get lower times when there are about 1k+ splashscreens.
            // In my benchmarking HDD system it spiked to 1.5 second on a complete cache miss with ~1k splashscreens. Individual fules are roughly 10ms.
            foreach (var filename in Directory.EnumerateFiles(_Options.CachePath))
            {
                // Only load files as hashing calculation is the last time we will actually care about the file (and we don't want to deal with timeout issues when reading the file from disk)
                var filecontent = File.ReadAllBytes(filename);
                var filehash = Convert.ToHexString(SHA384.HashData(filecontent)); //Naive attempt expected to max IO rather than CPU, should work ok with larger cache

                var tenantId = Path.GetFileNameWithoutExtension(filename);
                splashscreenHashes.Add(new ConnectSplashScreenHash
                {
                    TenantId = tenantId,
                    SplashScreenHash = filehash
                });
            }
            return splashscreenHashes;
        }
    }


    public class SplashScreenDiskCacheOptions
    {
        public required string CachePath { get; set; }
    }
}
