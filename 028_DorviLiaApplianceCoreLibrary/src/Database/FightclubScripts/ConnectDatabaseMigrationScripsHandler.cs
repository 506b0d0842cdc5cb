/*
 * Builds the ordered list of 26 Connect migration scripts for one BootstrapPersistentData and
 * joins the SQL of those scripts into one text. Both constructors do the same steps in the same
 * order: set the separator, build the script list, then build the combined script from that list.
 * The parameterless constructor creates its own BootstrapPersistentData. Both results are computed
 * once during construction and exposed through getter-only properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts;

public class ConnectDatabaseMigrationScripsHandler
{
    public ConnectDatabaseMigrationScripsHandler()
    {
        // The separator is "-- " followed by 50 asterisks, 53 characters in all, so it is a SQL
        // line comment and the combined text stays runnable.
        var seperatorBaseline = $"-- {new string('*', 50)}";//  length matching the base script file
        this._scriptSeperator = seperatorBaseline;
        var bsd = new BootstrapPersistentData();
        // Order matters: CreateFulLScript reads both ConnectMigrationScripts and _scriptSeperator,
        // so both must be assigned before it is called.
        ConnectMigrationScripts = CreateAllMigrations(bsd);
        CompleteMigrationScript = CreateFulLScript();
    }

    public ConnectDatabaseMigrationScripsHandler(BootstrapPersistentData bsd)
    {
        var seperatorBaseline = $"-- {new string('*', 50)}"; //  length matching the base script file
        this._scriptSeperator = seperatorBaseline;
        ConnectMigrationScripts = CreateAllMigrations(bsd);
        CompleteMigrationScript = CreateFulLScript();
    }

    /// <summary>
    /// Each script gets a header of separator, "-- * " plus its name, and separator again, then its
    /// SQL. For S2001ConnectCore the middle header line is "-- * S2001ConnectCore". Each of the
    /// three AppendLine(Environment.NewLine) calls adds two line breaks, so six line breaks
    /// separate one script from the next.
    /// </summary>
    private string CreateFulLScript()
    {
        var fullMigrationScript = new StringBuilder();
        var connectScriptsWithSqlScript = AllConnectMigrationsThatExposeTheirSql();
        foreach (var script in connectScriptsWithSqlScript)
        {
            fullMigrationScript.AppendLine(this._scriptSeperator);
            fullMigrationScript.Append("-- * ");
            fullMigrationScript.AppendLine(script.Name);
            fullMigrationScript.AppendLine(this._scriptSeperator);
            fullMigrationScript.AppendLine(script.SqlScript);
            fullMigrationScript.AppendLine(Environment.NewLine);
            fullMigrationScript.AppendLine(Environment.NewLine);
            fullMigrationScript.AppendLine(Environment.NewLine);
        }
        return fullMigrationScript.ToString();
    }

    public string CompleteMigrationScript { get; }

    public List<IDbScript> ConnectMigrationScripts { get; }
    private readonly string _scriptSeperator;

    private List<IDbScript> CreateAllMigrations(BootstrapPersistentData bsd)
    {
        // This count must equal the number of assignments below, which write indexes 0 to 25. A
        // smaller count makes an index go past the span, and a larger one leaves trailing null
        // entries.
        int requiredScripts = 26;
        var Migrations = new List<IDbScript>(requiredScripts);
        // SetCount makes Count 26 with null entries, so AsSpan covers all 26 slots and the
        // assignments write straight into the list's backing array. The span is only valid while
        // the list is not resized.
        CollectionsMarshal.SetCount(Migrations, requiredScripts); // Span-based speed up
        var requredMigrationsAsSpan = CollectionsMarshal.AsSpan(Migrations);
        int i = 0;
        requredMigrationsAsSpan[i] = new S2001ConnectCore(bsd); i++;
        requredMigrationsAsSpan[i] = new S2002TableTenants(bsd); i++;
        requredMigrationsAsSpan[i] = new S2003TableClientSecrets(bsd); i++;
        requredMigrationsAsSpan[i] = new S2004TableGatewayCalls(bsd); i++;
        requredMigrationsAsSpan[i] = new S2005TableGatewaycallActivity(bsd); i++;
        requredMigrationsAsSpan[i] = new S2006TableHeartbeats(bsd); i++;
        requredMigrationsAsSpan[i] = new S2007TableContainerStatus(bsd); i++;
        requredMigrationsAsSpan[i] = new S2008TableConnectThemes(bsd); i++;
        requredMigrationsAsSpan[i] = new S2009TableConnectFeedback(bsd); i++;
        requredMigrationsAsSpan[i] = new S2010TableConnecImages(bsd); i++;
        requredMigrationsAsSpan[i] = new S2011TableProfilePhotos(bsd); i++;
        requredMigrationsAsSpan[i] = new S2012TableTenantSipDomains(bsd); i++;
        requredMigrationsAsSpan[i] = new S2013TableTenantCallingSipWhitelist(bsd); i++;
        requredMigrationsAsSpan[i] = new S2014DataMigrationSipuriToEndpointdialuri(bsd); i++;
        requredMigrationsAsSpan[i] = new S2015DataMigrationGatewaySearchableColumnsDotNetCode(bsd); i++;
        requredMigrationsAsSpan[i] = new S2016DataMigrationNewDuplicatedFieldsFromGatewaycallToActivity(bsd); i++;
        requredMigrationsAsSpan[i] = new S2017DataMigrationTenantsipdomainsToTenantcallingsipwhitelists(bsd); i++;
        requredMigrationsAsSpan[i] = new S2018DeviceCerts(bsd); i++;
        requredMigrationsAsSpan[i] = new S2019DataMigrationDeviceCertCloudEnvironment(bsd); i++;
        requredMigrationsAsSpan[i] = new S2020LobbyCerts(bsd); i++;
        requredMigrationsAsSpan[i] = new S2021TableTrustedEndpointURIs(bsd); i++;
        requredMigrationsAsSpan[i] = new S2022TableTenantSettings(bsd); i++;
        requredMigrationsAsSpan[i] = new S2023TableTenantCompactIds(bsd); i++;
        requredMigrationsAsSpan[i] = new S2024DeviceTable(bsd); i++;
        requredMigrationsAsSpan[i] = new S2025DataMigrationSplashScreenHash(bsd); i++;
        // The list order here, S2001 to S2026, is the order in which the scripts are registered
        // and concatenated.
        requredMigrationsAsSpan[i] = new S2026DataMigrationOriginalImageSplashScreenHash(bsd);
        return Migrations;
    }
    private List<IDbSqlScript> AllConnectMigrationsThatExposeTheirSql()
    {
        // Only scripts that implement IDbSqlScript are kept, in list order, and each is cast so
        // its SqlScript can be read.
        var connectStrings = ConnectMigrationScripts.Where(s => s is IDbSqlScript).Select(s => (IDbSqlScript)s);
        return connectStrings.ToList();
    }
}
