/*
 * Base class for a set of numbered migration scripts whose history lives in one schema. A subclass
 * registers scripts by id. RunMigrations first makes sure the schema and its migration table
 * exist, then runs the scripts in ascending id order, each in its own transaction, reading and
 * recording results through MigrationsRepository. A script runs when it has no successful record,
 * or when its hash changed and it is repeatable. A changed non-repeatable script, or any script
 * error, stops the run with an exception, while scripts before it stay committed.
 */
using System.Data;
using System.Transactions;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Database;

public abstract class DatabaseMigrations
{
	private readonly ILogger _logger;
	/// <summary>
	/// Schema names shared with other code; this class itself only uses the schema name passed to
	/// its constructor.
	/// </summary>
	public const string MORDGUD_SCHEMA      = "synergymordgud";
	public const string JOIN_SCHEMA         = "synergyjoin";
	public const string CONTROL_SCHEMA      = "synergycontrol";
	public const string CORE_SCHEMA         = "telvaro";
	public const string CONFIG_SCHEMA       = "synergyconfig";
	public const string PITBULL_SCHEMA      = "synergypitbull";
	public const string EVENTS_SCHEMA       = "synergyevents";
	public const string REPORT_SCHEMA       = "synergyreports";
	public const string CALLRECORDS_SCHEMA  = "synergycallrecords";
	public const string STATS_SCHEMA        = "synergystats";
	
	private MigrationsRepository MigrationsRepository { get; }
	/// <summary>
	/// Kept in registration order. RunMigrations sorts them by id, and the first entry decides
	/// which database holds the migration schema.
	/// </summary>
	private List<IDbScript> Scripts { get; } = new();

	protected readonly BootstrapPersistentData Bootstrap;
	protected DatabaseMigrations(
		BootstrapPersistentData bsd,
		 ILogger logger,
		string schemaname,
		string applicationname = "Unknown")
	{
		_logger = logger;
		MigrationsRepository = new MigrationsRepository(schemaname);
		_applicationname = applicationname;
		Bootstrap = bsd;
	}
	
	private string _applicationname;
	/// <summary>
	/// Per-instance flag so the schema bootstrap runs at most once per object. It is set after the
	/// bootstrap block even when no bootstrap script executed.
	/// </summary>
	private bool hasExecutedMigrationtableBootstrapscripts { get; set; } = false;
	
	public int RunMigrations()
	{
		//Returns the number of affected rows

		int numberOfAffectedRows = 0;
		
		CreateSchemaAndMigrationTable_ifMissing();

		if (Scripts == null || Scripts.Count == 0)
		{
			return numberOfAffectedRows;
		}

		// Sorting by id makes registration order irrelevant; for example, ids 200, 101 and 150 run
		// as 101, 150, 200.
		var orderedScripts = Scripts.OrderBy(x => x.Id);
		foreach (var script in orderedScripts)
		{
			var scriptresult = (RunScriptIfNeeded_andMarkresults(script));
			// A null result means the script was up to date, so it adds no rows.
			numberOfAffectedRows += scriptresult?.RowsAffected ?? 0;

			if (scriptresult is { Success: false })
			{
				// The first failed script aborts the run, with its id and name attached to the
				// exception's Data. Results of earlier scripts are already committed.
				var dataObject = new Exception(scriptresult.ErrorMessage);
				dataObject.Data.Add("SCRIPT.ID", script.Id);
				dataObject.Data.Add("SCRIPT.NAME", script.Name);
                
				throw dataObject;
			}
		}
		hasExecutedMigrationtableBootstrapscripts = true;
		return numberOfAffectedRows;
	}
	/// <summary>
	/// NOTE: ensure calling  CreateSchemaAndMigrationTable_ifMissing() has been executed first
	/// NOTE: The returned result is only non-null if the script is actually executed
	/// </summary>
	/// <param name="script"></param>
	/// <returns>status result of the script - null if script is up to date and wasn't executed</returns>
	/// <exception cref="InvalidOperationException"></exception>
    /// <exception cref="PostgresException"></exception>
    private MigrationScriptResult? RunScriptIfNeeded_andMarkresults(IDbScript script)
	{
		// Built from the script's own Databasetype, so scripts in one set may target different
		// databases. The migration table's location is still fixed by the first registered script.
		var connectionString = SQLConnectionString.CreateNew(Bootstrap, _applicationname, script.Databasetype, 131072, 90, 15, (int)TimeSpan.FromMinutes(5).TotalSeconds, needsTransactionCommitScope: true);
		MigrationScriptResult? scriptresult;
        // The script and its success record share one ambient transaction with a ten-minute
        // timeout. Complete is called only on success, so a failed script's changes roll back when
        // the scope is disposed.
        using (var transactionscope = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromMinutes(10), TransactionScopeAsyncFlowOption.Enabled))
        {
            using (var connection1 = new NpgsqlConnection(connectionString))
            {
                scriptresult = RunScriptIfNeeded(connection1, script);
                
                if (scriptresult is { Success: true })
                {
                    MigrationsRepository.InsertMigrationResult(connection1, scriptresult);
                    transactionscope.Complete();
                    _logger.JalviviaDebug($"Ran script: {script.Name}. Success: {scriptresult.Success}");
                } 
            }
        }
        
        // The failure is recorded after the rollback, on a fresh connection outside the scope. The
        // failure row therefore persists while the script's partial changes do not.
        if (scriptresult is { Success: false })
        {
            using (var connection1 = new NpgsqlConnection(connectionString))
            {
                MigrationsRepository.InsertMigrationResult(connection1, scriptresult);
            }
        }
        
        return scriptresult;
    }

    private MigrationScriptResult? RunScriptIfNeeded(IDbConnection connection, IDbScript script)
    {
        var scriptresult = new MigrationScriptResult(script);
        try
        {
            // The history read and the hash check sit inside this try. A read error, or a changed
            // non-repeatable script, becomes a failed result instead of escaping here, and
            // RunMigrations then throws.
            var lastScriptRan = MigrationsRepository.GetResultLastRun(connection, script);
            if (!ShouldExecuteScript(script, lastScriptRan))
            {
                return null;
            }
        }
        catch (Exception e)
        {
            scriptresult.End(false, null, e.Message);
            return scriptresult;
        }
        return RunScript(connection, script);
    }
	
	private bool ShouldExecuteScript(IDbScript script, MigrationScriptResult? lastScriptResult)
	{
		// A script with no earlier run, or whose last run failed, always runs.
		if (lastScriptResult is not {Success: true })
		{
			return true;
		}

		string currentHash;
		// Stored hashes 64 characters long are compared with the script's HashOld, and all others
		// with Hash.
		if (lastScriptResult.Hash.Length == 64)
		{
			currentHash = script.HashOld;
		}
		else
		{
			currentHash = script.Hash;
		}
		
		// The comparison ignores case. Equal hashes skip the script; a differing hash reruns a
		// repeatable script and throws for any other.
		if (!string.Equals(currentHash, lastScriptResult.Hash, StringComparison.OrdinalIgnoreCase))
		{
			if (script.IsRepeatable)
			{
				_logger.JalviviaDebug("Script " + script.Name + " has changed (hash differs):");
				_logger.JalviviaDebug("IN DB: " + lastScriptResult.Hash);
				_logger.JalviviaDebug("NEW  : " + script.Hash);
				return true;
			}
			else
			{
				throw new Exception("Script " + script.Name + " has changed but is not repeatable");
			}
		}
		else
		{
			return false;
		}
	}
	
	/// <exception cref="PostgresException"></exception>
    private MigrationScriptResult? RunScript(IDbConnection db, IDbScript script)
    {
        _logger.JalviviaDebug("Running migration script " + script.Name);
        var scriptResult = new MigrationScriptResult(script);
        try
        {
            // Start and End bracket the run in the result. Any exception from the script is logged
            // and turned into a failed result, so script errors never propagate from here.
            scriptResult.Start();

            var rowsAffected = script.Run(db);

            scriptResult.End(true, rowsAffected, null);
        }
        catch (Exception e)
        {
            _logger.JalviviaCritical(e, $"Migration script {script.Name} failed with {e.Message}.");

            scriptResult.End(false, null, e.Message);
        }

            return scriptResult;
    }
	
	/// <exception cref="InvalidOperationException"></exception>
	/// <exception cref="ArgumentException"></exception>
	public void RegisterScript(IDbScript script)
	{
		//Undgå id i[1..99] fordi disse skriptnumre er reserveret
		if (script.Id < 100)
		{
			throw new InvalidOperationException("Invalid id for script " + script.Name + ", must be > 100");
		}

		// Ids must be unique, because run order is decided by id alone.
		if (Scripts.Any(x => x.Id == script.Id))
		{
			throw new ArgumentException($"More than one script with the same id {script.Id}");
		}

		Scripts.Add(script);
	}
	
	
	/// <exception cref="PostgresException"></exception>
	/// <exception cref="Exception"></exception>
	internal void CreateSchemaAndMigrationTable_ifMissing()
	{
		if (hasExecutedMigrationtableBootstrapscripts)
		{
			//We have already executed the schemabootstrap-script
			return;
		}
		
		//Her skal vi bruge fællesskemaet til både postgres og den primære
		var databasetype = GetDatabaseToUseInConnectionstring();
		
		// Used only in error messages; it joins the database type and the schema name.
		string MainDB_schemaName = $"{databasetype}.{MigrationsRepository.Schemaname}";
		
		var connectionString = SQLConnectionString.CreateNew(Bootstrap, _applicationname, databasetype, needsTransactionCommitScope: true);
		
		using TransactionScope t = new TransactionScope();
		
		using (var connection = new NpgsqlConnection(connectionString))
		{
			var script2 = new BootstrapScripts.s002_CreateSchema(MigrationsRepository.Schemaname, Bootstrap);
			var s2result = RunBootstrapScriptIfNeeded(connection, script2);

			if (s2result != null && s2result.Success != true)
			{
				throw new Exception("Failed to create schema " + MainDB_schemaName + ". " + s2result.ErrorMessage);
			}


			var script3 = new BootstrapScripts.s003_CreateMigrationTable(MigrationsRepository.Schemaname, Bootstrap);
			var s3result = RunBootstrapScriptIfNeeded(connection, script3);

			if (s3result != null && s3result.Success != true)
			{
				throw new Exception("Failed to create migration table in " + MainDB_schemaName + ". " +
				                    s3result.ErrorMessage);
			}


			// Results are recorded, and the transaction completed, only when both bootstrap
			// scripts actually ran. If either returned null as up to date, the scope is disposed
			// without Complete and anything done in it is rolled back.
			if (s2result != null && s3result != null)
			{
				//Insert the results
				if (s2result != null)
				{
					MigrationsRepository.InsertMigrationResult(connection, s2result);
				}

				if (s3result != null)
				{
					MigrationsRepository.InsertMigrationResult(connection, s3result);
				}

				//SUCCESS
				t.Complete();
			}
		}
		
		hasExecutedMigrationtableBootstrapscripts = true;
	}

	/// <summary>
	/// De skal altid være de samme for alle scripts.
	/// Hvis det godt kan være der er blandet dbTyper indenfor skriptsættet, brug IDbScript.Databasetype
	/// </summary>
	private DatabasetypeEnum GetDatabaseToUseInConnectionstring()
	{
		// With no registered scripts the main application database is used. Otherwise the first
		// registered script's database type is used, taken in registration order rather than id
		// order.
		var defaultDbName = DatabasetypeEnum.MainApplicationDB;
		if (Scripts != null && Scripts.Count > 0)
		{
			//De skal alle have den samme DB for skemaet
			defaultDbName = Scripts.First().Databasetype;
		}
		return defaultDbName;
	}
	
	/// <summary>
	/// Udføres hver gang før enhver migration, so we know the decrypter is still in working order. it has happened (ExpiredKeyException)
	/// </summary>
	public bool Verify_DorviliaDatabaseExistsAndWeCanConnect()
	{
		try
		{
			// The query result is discarded. The call only proves that a connection to the main
			// database opens with the decrypted credentials and a query executes. Any failure
			// propagates unchanged; success returns true.
			var query = $"SELECT d.datname as Name, pg_catalog.pg_get_userbyid(d.datdba) as Owner " +
			            $" FROM pg_catalog.pg_database d " +
			            $" WHERE d.datname = @DatabaseName " +
			            $" ORDER BY 1";
			using (var connection = new NpgsqlConnection(SQLConnectionString.CreateNew(Bootstrap, _applicationname, DatabasetypeEnum.MainApplicationDB, needsTransactionCommitScope: true)))
			{
				connection.Open();
				connection.Execute(query, param: new { DatabaseName = Bootstrap.DatabaseMain.DatabaseName });
			}
            
			return true;
		}
        catch
        {
            throw;
        }
	}
    
	private MigrationScriptResult? RunBootstrapScriptIfNeeded(IDbConnection db, IDbScript script)
	{
        // Before the migration table exists there is no history to read, so the script runs
        // unconditionally. Once the table exists, it runs only when needed, like any registered
        // script.
        if (MigrationsRepository.MigrationsTableExists(db))
        {
            return RunScriptIfNeeded(db, script);
        }

        return RunScript(db, script);
	}
}
