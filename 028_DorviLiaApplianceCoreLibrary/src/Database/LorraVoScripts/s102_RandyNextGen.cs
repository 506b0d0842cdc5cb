/*
 * Replaces the subscription-based fetching objects in synergyevents with a per-application fetch
 * tracker. It drops the old subscribe, getreadydata and copy routines in both their enum-typed and
 * text-typed signatures, because DROP IF EXISTS with an argument list matches only that exact
 * signature. It then drops the subscription tables and telvaro.dataadapterssubs. In fetchtracker
 * the unique index on application allows one row per application, holding the last ready id, last
 * raw id and last fetch time.
 */
namespace DorviLia.Appliance.Core.Library.Database.LorraVoScripts
{
    public class s102_RandyNextGen : SimpleScriptBase
    {
        public override int Id => 102;
        public override string Name => "s102_RandyNextGen";
 
        public override DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;
        public override bool IsRepeatable => true;
        /// <summary>
        /// The raw index lists eventkind, providerkind, nextstep, datasetcomplete and
        /// processingstate in that order, so it serves filters on a leading prefix of those
        /// columns. The ready index leads with id. lastfetchat is converted to TIMESTAMPTZ, with
        /// its stored values read as UTC.
        /// </summary>
        protected override string Script => @"
        DROP FUNCTION IF EXISTS synergyevents.subscribe(_application text, _providers text[], _eventtypes text[]);
        DROP FUNCTION IF EXISTS synergyevents.updatesubscription(_application text, _subscriptionid text, _providers text[], _eventtypes text[]);

        DROP FUNCTION IF EXISTS synergyevents.getreadydata(_application text, _subscriptionid text, _limit bigint);
        DROP FUNCTION IF EXISTS synergyevents.getreadydatawithnotrace(_application text, _subscriptionid text, _limit bigint);

        DROP ROUTINE IF EXISTS synergyevents.copyrawtoprocessing(_eventtype synergyevents.eventtype, _provider synergyevents.provider);
        DROP PROCEDURE IF EXISTS synergyevents.copyrawtoprocessing(_eventkind text, _providerkind text);

        DROP ROUTINE IF EXISTS synergyevents.copyprocessingtoready(_eventtype synergyevents.eventtype, _provider synergyevents.provider);
        DROP PROCEDURE IF EXISTS synergyevents.copyprocessingtoready(_eventkind text, _providerkind text);

        DROP ROUTINE IF EXISTS synergyevents.copyrawtoready(_eventtype synergyevents.eventtype, _provider synergyevents.provider);
        DROP PROCEDURE IF EXISTS synergyevents.copyrawtoready(_eventkind text, _providerkind text);

        DROP PROCEDURE IF EXISTS synergyevents.setreadydatadone(_application text, _subscriptionid text, _readydatarawids bigint[]);

        DROP TABLE IF EXISTS synergyevents.appsubscriptions_providers_eventtypes;
        DROP TABLE IF EXISTS synergyevents.appsubscriptions_providers;
        DROP TABLE IF EXISTS synergyevents.ready_appsubscriptions;
        DROP TABLE IF EXISTS synergyevents.appsubscriptions;
        DROP TABLE IF EXISTS telvaro.dataadapterssubs;

        CREATE TABLE IF NOT EXISTS synergyevents.fetchtracker
        (
	        id 		        SERIAL,
	        application     TEXT NOT NULL,
            softwareversion TEXT NOT NULL,
	        lastreadyid     BIGINT,
            lastrawid       BIGINT,
            lastfetchat     TIMESTAMPTZ
        );
        CREATE UNIQUE INDEX IF NOT EXISTS fetchtracker_application ON synergyevents.fetchtracker(application);

        CREATE INDEX IF NOT EXISTS raw_event_provider_step_dataset_state_idx ON synergyevents.raw (eventkind, providerkind, nextstep, datasetcomplete, processingstate );
        CREATE INDEX IF NOT EXISTS ready_id_providerkind_eventkind ON synergyevents.ready (id, eventkind, providerkind);

      ALTER TABLE synergyevents.fetchtracker ALTER COLUMN lastfetchat TYPE TIMESTAMP WITH TIME ZONE USING lastfetchat AT TIME ZONE 'UTC';

";
		public s102_RandyNextGen(Bootstrap.BootstrapPersistentData bsd) : base(bsd) {}
	}
	
}
