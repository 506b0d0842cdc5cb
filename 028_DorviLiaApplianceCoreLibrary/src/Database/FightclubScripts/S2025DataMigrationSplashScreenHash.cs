/*
 * Computes a SHA-384 hash for each connectimages splash screen that has none and stores it as a
 * hex string, doing the work in .NET code rather than SQL.
 */
using Dapper;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2025DataMigrationSplashScreenHash : SimpleScriptBase, IDbSqlScript
    {
        public S2025DataMigrationSplashScreenHash(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        public override int Id => 2025;

        public override string Name => nameof(S2025DataMigrationSplashScreenHash);

        public override bool IsRepeatable => false;

        protected override string Script => "";

        public string SqlScript => Script;

        /// <summary>
        /// Only rows with a splash screen and no hash are read. Each non-empty splash screen yields
        /// 48 hash bytes, written as 96 uppercase hex characters, while empty arrays are skipped
        /// and keep a null hash. The return value counts every selected row, skipped ones included.
        /// </summary>
        public override int? Run(IDbConnection db)
        {
            var selectSql = @"SELECT connectthemeid, splashscreen FROM synergyconnect.connectimages WHERE splashscreen IS NOT NULL AND splashscreenhash IS NULL";
            var updateSql = @"UPDATE synergyconnect.connectimages SET splashscreenhash = @hash WHERE connectthemeid = @id";

            var rows = db.Query<(string Id, byte[] Splashscreen)>(selectSql);

            foreach (var (id, data) in rows)
            {
                if (data != null && data.Length > 0)
                {
                    var hashString = Convert.ToHexString(SHA384.HashData(data));
                    db.Query(updateSql, new { hash = hashString, id = id });
                }
            }

            return rows.Count();
        }
    }
}
