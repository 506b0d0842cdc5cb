/*
 * Migration 109 creates telvaro.userlogins, holding one last-login time per user and application
 * through its composite primary key.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    public class s109_CreateCoreUserTables : SimpleScriptBase
    {
        public override int Id => 109;
        public override string Name => nameof(s109_CreateCoreUserTables);
        /// <summary>
        /// Runs against the main application database.
        /// </summary>
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        protected override string Script
        {
            get
            {
                // After creation the ALTER sets lastlogin to timestamptz, converting existing
                // values with AT TIME ZONE 'UTC', and gives it a now() default; it runs on every
                // execution since the script is repeatable.
                return @"
        CREATE TABLE IF NOT EXISTS telvaro.userlogins
        (
            username text NOT NULL,
            lastlogin timestamptz NOT NULL,
            application text NOT NULL,
	        PRIMARY KEY(username, application)
        );
        ALTER TABLE telvaro.userlogins
ALTER COLUMN lastlogin
TYPE TIMESTAMP WITH TIME ZONE
USING lastlogin AT TIME ZONE 'UTC', ALTER COLUMN lastlogin set DEFAULT now();
        ";
            }
        }

        public s109_CreateCoreUserTables(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
