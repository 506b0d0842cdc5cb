using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static Dapper.SqlMapper;

namespace DorviLia.FC.Library.ConnectConfiguration.Database
{
    /// <summary>
    /// Keeps one theme per tenant in connectthemes, and that theme's images in connectimages, which
    /// is keyed by connectthemeid.
    /// </summary>
    public class ThemeRawSqlHandler : IThemeRawSqlHandler
    {
        private readonly IDbConnectionFactory _connectionFactory;

        /// <summary>
        /// Some recurring fields used in queries for theme fetching, etc.
        /// </summary>
        private const string SqlPartConnectThemesColumns = "connectthemeid, suffix, tenantid, createdat, updatedat, createdby, backgroundcolor, fontcolor, accentcolor, showconnectingdialog";

        public ThemeRawSqlHandler(IDbConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Saves a theme in the server.
        /// </summary>
        public async Task<QuickConnectTheme> SaveTheme(QuickConnectTheme theme)
        {
            using var db = _connectionFactory.GetDbConnection();
            // COALESCE reuses the theme id already stored for the tenant, so a re-save keeps
            // connectthemeid stable and images saved under it stay attached. The passed id is used
            // only for a tenant's first theme. ON CONFLICT (tenantid) needs a unique constraint on
            // tenantid, so the subquery returns at most one row. On update, createdat and
            // createdby keep their first values.
            return await db.QuerySingleAsync<QuickConnectTheme>(@$"INSERT INTO synergyconnect.connectthemes
       (connectthemeid,
        suffix,
        tenantid,
        CreatedBy,
        backgroundcolor,
        fontcolor,
        accentcolor,
        showconnectingdialog)
VALUES (COALESCE((SELECT connectthemeid FROM synergyconnect.connectthemes WHERE tenantid = @tenantid), @connectthemeid),
        @suffix,
        @tenantid,
        @CreatedBy,
        @backgroundcolor,
        @fontcolor,
        @accentcolor,
        @showconnectingdialog
)
ON CONFLICT (tenantid) DO UPDATE
  SET suffix=EXCLUDED.suffix,
      updatedat=now(),
      backgroundcolor=EXCLUDED.backgroundcolor,
      fontcolor=EXCLUDED.fontcolor,
      accentcolor=EXCLUDED.accentcolor,
      showconnectingdialog=EXCLUDED.showconnectingdialog
RETURNING {SqlPartConnectThemesColumns}", theme);

        }

        /// <summary>
        /// Takes in all of the images uploaded by the user and adds them themeside.
        /// </summary>
        public async Task SaveThemeImages(string connectThemeId, byte[] logo, byte[] splashScreen, byte[] originalImage)
        {
            var servedSplashScreen = GetImageServedAsSplashScreen(originalImage, splashScreen);
            // The hash is taken over the image actually served, not always over the splashScreen
            // column. SHA-384 gives 48 bytes, so the hash is 96 uppercase hex characters. It is
            // null when neither image has any bytes.
            var splashScreenHash = servedSplashScreen != null ? Convert.ToHexString(SHA384.HashData(servedSplashScreen)) : null;

            using var db = _connectionFactory.GetDbConnection();
            // Each save replaces all four image columns, so passing null for the logo clears a
            // stored logo.
            await db.ExecuteAsync(@"INSERT INTO synergyconnect.connectimages
           ( connectThemeId, splashScreen, splashScreenHash, logo, originalImage)
     VALUES(@connectThemeId, @splashScreen, @splashScreenHash, @logo, @originalImage)
ON CONFLICT(connectThemeId) DO UPDATE
       SET splashscreen = EXCLUDED.splashScreen,
           splashScreenHash = EXCLUDED.splashScreenHash,
           logo = EXCLUDED.logo,
           originalimage = EXCLUDED.originalImage;",
 new
 {
     connectThemeId = connectThemeId,
     splashScreen = splashScreen,
     splashScreenHash = splashScreenHash,
     logo = logo,
     originalImage = originalImage
 });
        }

        /// <summary>
        /// Just a little helper method that fetches the "served" splashscreen, which is the
        /// user-uploaded original image first, and the compressed image second.
        /// </summary>
        /// <param name="originalImage">Specifies the user's original uploaded image, if any.</param>
        /// <param name="splashScreen">Specifies the compressed splash screen.</param>
        /// <returns>Returns the served splash screen.</returns>
        private static byte[]? GetImageServedAsSplashScreen(byte[]? originalImage, byte[]? splashScreen)
        {
            // An empty array counts as no image. The order, original first, matches the CASE in
            // FetchSplashScreenForTenant, so the stored hash describes the bytes that are served.
            if (originalImage != null && originalImage.Length > 0)
            {
                return originalImage;
            }
            if (splashScreen != null && splashScreen.Length > 0)
            { 
                return splashScreen; 
            }
            return null;
        }

        /// <summary>
        /// Fetches the tenant id and splash screen hash for all tenants from the FC.
        /// </summary>
        public async Task<List<ConnectSplashScreenHash>> FetchSplashScreenHashes()
        {
            using var db = _connectionFactory.GetDbConnection();
            // The IS NOT NULL filter drops the unmatched LEFT JOIN rows, so tenants without
            // images, or without a hash, are left out.
            return (await db.QueryAsync<ConnectSplashScreenHash>(@$"   SELECT ct.tenantId, ci.splashscreenhash
     FROM synergyconnect.connectthemes ct
LEFT JOIN synergyconnect.connectimages ci
       ON ci.ConnectThemeId = ct.ConnectThemeId
   WHERE ci.splashscreenhash IS NOT NULL")).ToList();
        }

        /// <summary>
        /// Fetches a theme from the server based on the tenant id, if it exists.
        /// </summary>
        public async Task<QuickConnectTheme?> FetchByTenantId(string tenantId)
        {
            using var db = _connectionFactory.GetDbConnection();
            return await db.QuerySingleOrDefaultAsync<QuickConnectTheme>(@$"SELECT {SqlPartConnectThemesColumns} FROM synergyconnect.connectthemes WHERE tenantid = @tenantId", new { tenantId });
        }

        /// <summary>
        /// Given a theme id, this will fetch a tenant id from the server.
        /// </summary>
        public async Task<string?> FetchTenantId(string themeId)
        {
            using var db = _connectionFactory.GetDbConnection();
            // Returns null when no theme has that id.
            return await db.QuerySingleOrDefaultAsync<string>(@"SELECT tenantid FROM synergyconnect.connectthemes WHERE ConnectThemeId = @themeId;", new { themeId });
        }

        /// <summary>
        /// Similar to a method above, but fetches all theme settings + images pertaining to a given tenant.
        /// </summary>
        public async Task<QuickConnectThemeWithImages?> FetchByTenantIdWithImages(string tenantId)
        {
            using var db = _connectionFactory.GetDbConnection();
            // The LEFT JOIN still returns a theme that has no images row, with its image fields
            // null. The whole result is null when the tenant has no theme.
            return await db.QuerySingleOrDefaultAsync<QuickConnectThemeWithImages>(@$"   SELECT ct.connectthemeid, ct.suffix, ct.tenantid, ct.createdat, ct.updatedat, ct.createdby, ct.backgroundcolor, ct.fontcolor,
          ct.accentcolor, ct.showconnectingdialog, ci.originalImage, ci.splashscreen, ci.logo
     FROM synergyconnect.connectthemes ct
LEFT JOIN synergyconnect.connectimages ci
       ON ci.ConnectThemeId = ct.ConnectThemeId
    WHERE ct.tenantId = @tenantId", new { tenantId });
        }

        public async Task<byte[]?> FetchSplashScreenForTenant(string tenantId)
        {
            using var db = _connectionFactory.GetDbConnection();
            // OCTET_LENGTH of a null or empty original is not above zero, so the compressed splash
            // screen is served instead. The result is null when there is no theme, no images row,
            // or neither image.
            return await db.QuerySingleOrDefaultAsync<byte[]?>(@$"   SELECT CASE
            WHEN OCTET_LENGTH(ci.originalimage) > 0 THEN ci.originalimage
            ELSE ci.splashscreen
          END
     FROM synergyconnect.connectthemes ct
LEFT JOIN synergyconnect.connectimages ci
       ON ci.ConnectThemeId = ct.ConnectThemeId
    WHERE ct.tenantId = @tenantId", new { tenantId });
        }

        /// <summary>
        /// Removes a theme from a given tenant.
        /// </summary>
        public async Task<bool> DeleteTheme(string tenantId)
        {
            using var db = _connectionFactory.GetDbConnection();
            // Returns true only when the tenant had a theme row to remove.
            return (await db.ExecuteAsync(@"DELETE FROM synergyconnect.connectthemes WHERE tenantid=@tenantId;", new { tenantId })) > 0;
        }

        /// <summary>
        /// Fetches all themes for all tenants.
        /// </summary>
        public async Task<List<QuickConnectTheme>> FetchThemesForAllTenants()
        {
            using var db = _connectionFactory.GetDbConnection();
            return (await db.QueryAsync<QuickConnectTheme>(@$"SELECT {SqlPartConnectThemesColumns} FROM synergyconnect.connectthemes;")).ToList();
        }

        /// <summary>
        /// Fetches all themes mappings for all tenants.
        /// </summary>
        public async Task<List<QuickConnectThemeMappings>> FetchThemeMappingsForAllTenants()
        {
            using var db = _connectionFactory.GetDbConnection();
            return (await db.QueryAsync<QuickConnectThemeMappings>(@"SELECT connectthemeid, suffix, tenantid FROM synergyconnect.connectthemes")).ToList();
        }

        /// <summary>
        /// Fetches the theme id for a given tenant based on the tenant id.
        /// </summary>
        public async Task<string?> FetchThemeId(string tenantId)
        {
            using var db = _connectionFactory.GetDbConnection();
            // Returns null when the tenant has no theme.
            return await db.QuerySingleOrDefaultAsync<string>(@"SELECT connectthemeid FROM synergyconnect.connectthemes WHERE tenantid = @tenantId;", new { tenantId });
        }
    }
}
