/*
 * Runs the sqlite3 command-line tool against a database file and parses its text output into one
 * SQLResponseObject per query. The constructor stores the queries and starts the run itself.
 * PreRun packs all the queries into one argument and appends a select of a marker string after
 * each one. PostRun walks the output lines and uses the marker to close one result and start the
 * next. RunFactory wraps construction and disposal and hands back the parsed results.
 */
using DorviLia.Core.Library;
using DorviLia.Core.Library.ExternalProcess;

namespace DorviLia.Appliance.Core.Library.GrafanaLogic;

public class SQLResponseObject
{
    public bool IsEmpty
    {
        get { return Rows.Count == 0; }
    }
    /// <summary>
    /// True only before a header line has been read; PostRun relies on this to treat the first
    /// non-marker line of each result as its column names.
    /// </summary>
    public bool IsNew
    {
        get { return IsEmpty && ColumnNames.Count == 0; }
    }
    public List<Dictionary<string, object>> Rows = new();
    public List<string> ColumnNames = new();
}

public class RunSQLite3Query : AbstractExecExternalProcess
{
    private string FullSQLite3Path;
    private readonly List<string> Queries;
    public List<SQLResponseObject> ResponseObjects = new();

    public RunSQLite3Query(Microsoft.Extensions.Logging.ILogger<RunSQLite3Query> logger,
        DorviLiaOsTypes currentOs, string fullsqlite3path,string singlequery) : this(logger, currentOs, fullsqlite3path,
        new List<string>() { singlequery })
    {
    }
    
    public RunSQLite3Query(Microsoft.Extensions.Logging.ILogger<RunSQLite3Query> logger,
        DorviLiaOsTypes currentOs, string fullsqlite3path,List<string> querybatch) : base(logger, currentOs, new List<string>(), ".")
    {
        // Only a Linux location for the sqlite3 binary is registered here.
        AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "sqlite3");
        Queries = querybatch;
        FullSQLite3Path = fullsqlite3path;
        // Both fields are assigned above this call, and PreRun reads them to build the argument
        // list.
        RunSyncronized();
    }

    public override void PostRun()
    {
        var linesreceived = GetAnyOutput().Trim().Split('\n');
        
        SQLResponseObject responseobject = new SQLResponseObject();

        foreach (var line in linesreceived)
        {
            // With --header, sqlite3 prints the marker select's column name before its value, and
            // that name is the expression text including its quotes; this header line is skipped.
            if (line.Trim().Equals("'___SEP___'"))
            {
                continue;
            }
            
            // A result is added only when its marker line is seen, so output that stops early
            // leaves the last result out.
            if (line.Trim().Equals("___SEP___"))
            {
                ResponseObjects.Add(responseobject);
                responseobject = new SQLResponseObject(); 
                continue;
            }
            
            // Trimming each line also removes a trailing carriage return; fields are split on the
            // '|' separator.
            var columns = line.Trim().Split('|');

            if (responseobject.IsNew)
            {
                foreach (var column in columns)
                {
                    responseobject.ColumnNames.Add(column);
                }
                continue;
            }
            
            var column_values = new Dictionary<string, object>();
            var colnum = 0;
            foreach (var column in columns)
            {
                // Values are stored as strings. A row with more fields than the header throws
                // ArgumentOutOfRangeException here, and a header with a repeated name throws
                // ArgumentException.
                column_values.Add(responseobject.ColumnNames[colnum],column);
                colnum += 1;
            }
            
            responseobject.Rows.Add(column_values);
        }
    }
    
        
    public override void PreRun()
    {
        List<string> arguments = new List<string>();
        arguments.Add(FullSQLite3Path);
        arguments.Add("--header");
        System.Text.StringBuilder query = new System.Text.StringBuilder();

        query.Append("\"");
        
        foreach (var q in Queries)
        {
            if (q.Contains("\""))
            {
                // The whole batch is passed inside one pair of double quotes, so a query
                // containing a double quote is rejected before any argument is set.
                throw new Exception("SQLite3 Query can not contan \" character, replace with ' or []");
            }
            query.Append(q);
            if (!q.Trim().EndsWith(";"))
            {
                query.Append(";");
            }
            // For example, ["select a from t"] becomes select a from t;select '___SEP___'; inside
            // double quotes.
            query.Append("select '___SEP___';");
        }
        query.Append("\"");
        
        arguments.Add(query.ToString());
        
        SetArguments(arguments);
    }

    public static List<SQLResponseObject> RunFactory(Microsoft.Extensions.Logging.ILogger<RunSQLite3Query> logger,DorviLiaOsTypes currentos, string dbfile,string singlequery)
    {
        using var runsqlite3query = new RunSQLite3Query(logger,currentos, dbfile,singlequery);
        // The results are read from ResponseObjects after the constructor has run the query; the
        // using disposes the runner when this method returns.
        return runsqlite3query.ResponseObjects;
    } 
    
    public static List<SQLResponseObject> RunFactory(Microsoft.Extensions.Logging.ILogger<RunSQLite3Query> logger,DorviLiaOsTypes currentos, string dbfile,List<string> query)
    {
        using var runsqlite3query = new RunSQLite3Query(logger,currentos, dbfile,query); 
        return runsqlite3query.ResponseObjects;
    }
}
