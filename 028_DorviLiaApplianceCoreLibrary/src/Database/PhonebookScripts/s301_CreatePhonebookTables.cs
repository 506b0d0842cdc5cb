/*
 * Defines repeatable migration 301. Its SQL creates the phonebook, category, entry and entry-route
 * tables in the telvaro schema, adds their lookup indexes, and seeds a 'Default' phonebook with id
 * 1.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.PhonebookScripts
{
    public class s301_CreatePhonebookTables : SimpleScriptBase
    {
        public override int Id => 301;
        public override string Name => "s301_CreatePhonebookTables";
        public override DatabasetypeEnum Databasetype { get => DatabasetypeEnum.MainApplicationDB; }
        /// <summary>
        /// A rerun changes nothing already present, because every CREATE uses IF NOT EXISTS and the
        /// seed insert uses ON CONFLICT DO NOTHING.
        /// </summary>
        public override bool IsRepeatable => true;

        /// <summary>
        /// Routes are keyed by entry and protocol, so each entry holds at most one dial string and
        /// bandwidth per protocol. Categories reference their phonebook and a parentid that
        /// defaults to 0.
        /// </summary>
        protected override string Script => @"
CREATE TABLE IF NOT EXISTS telvaro.phonebook
(
    phonebookid serial NOT NULL,
    phonebook text NOT NULL,
    PRIMARY KEY (phonebookid)
);

INSERT INTO telvaro.phonebook (phonebookid, phonebook) VALUES (1, 'Default')
ON CONFLICT DO NOTHING;


CREATE TABLE IF NOT EXISTS telvaro.phonebookcategories
(
    	phonebookcategoryid serial NOT NULL,
    	phonebookcategory text NOT NULL,
    	parentid integer NOT NULL default 0,
	    phonebookid integer NOT NULL, 
    	PRIMARY KEY (phonebookcategoryid)
);

CREATE INDEX IF NOT EXISTS phonebookcategories_phonebookid_idx ON telvaro.phonebookcategories (phonebookid);


CREATE TABLE IF NOT EXISTS telvaro.phonebookentries
(
	phonebookentryid serial NOT NULL,
	phonebookcategoryid integer NOT NULL,
	phonebookentry text NOT NULL,
	PRIMARY KEY (phonebookentryid)
);
CREATE INDEX IF NOT EXISTS phonebookentries_phonebookcategoryid_idx ON telvaro.phonebookentries (phonebookcategoryid);

CREATE TABLE IF NOT EXISTS telvaro.phonebookentryroutes
(
	phonebookentryid int NOT NULL,
	dialstring text NOT NULL,
	bandwidth smallint NOT NULL,
	protocol text NOT NULL,
	PRIMARY KEY (phonebookentryid, protocol)
);
";
        public s301_CreatePhonebookTables(BootstrapPersistentData bsd) : base(bsd)
        {
        }
    }
}
