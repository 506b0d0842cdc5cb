/*
 * Recomputes the splash screen hash of every connectimages row from its original image, falling
 * back to the splash screen itself, and writes each result back one row at a time.
 */
using Dapper;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using System;
using System.Data;
using System.Security.Cryptography;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2026DataMigrationOriginalImageSplashScreenHash : SimpleScriptBase, IDbSqlScript
    {
        public S2026DataMigrationOriginalImageSplashScreenHash(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2026;

        public override string Name => nameof(S2026DataMigrationOriginalImageSplashScreenHash);

        public override bool IsRepeatable => false;

        protected override string Script =>
@"-- Recalculates splash screen hashes from OriginalImage with a SplashScreen fallback in managed code.";

        public string SqlScript => Script;

        /// <summary>
        /// Every row is read and rewritten whatever its current hash is, so existing hashes are
        /// replaced.
        /// </summary>
        public override int? Run(IDbConnection db)
        {
            var selectSql =
@"SELECT connectthemeid, originalimage, splashscreen
  FROM synergyconnect.connectimages";

            var updateSql =
@"UPDATE synergyconnect.connectimages
   SET splashscreenhash = @hash
 WHERE connectthemeid = @id";

            // AsList materializes the rows before the loop starts, and Dapper maps connectthemeid,
            // originalimage and splashscreen onto ImageRow by case-insensitive name.
            var rows = db.Query<ImageRow>(selectSql);
            var rowsList = rows.AsList();

            foreach (var row in rowsList)
            {
                // An empty OriginalImage with a 10-byte SplashScreen hashes the splash screen.
                // When both are null or empty, the hash is set to null.
                var bytes = row.OriginalImage is { Length: > 0 }
                    ? row.OriginalImage
                    : row.SplashScreen;

                var hashString = bytes is { Length: > 0 }
                    ? Convert.ToHexString(SHA384.HashData(bytes))
                    : null;

                db.Execute(updateSql, new { hash = hashString, id = row.ConnectThemeId });
            }

            // The count covers all rows, including those whose hash was set to null.
            return rowsList.Count;
        }

        private sealed class ImageRow
        {
            public string ConnectThemeId { get; set; }
            public byte[] OriginalImage { get; set; }
            public byte[] SplashScreen { get; set; }
        }
    }
}
