/*
 * Holds the mode names that select a setup program, the list of accepted modes, and which of those
 * modes accept a help argument.
 */
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    public static class StartupModeStrings
    {
        public const string ConnectCreateTenant = "tenantcreate";
        public const string ContainerConfigMap = "connectcontainerconfigmap";
        public const string EncryptBootstrap = "encryptbootstrap";
        public const string EncryptPassword = "encrypt";
        public const string KeycloakSetup = "keycloaksetup";
        public const string GatewayLauncherStopListener = "gwlstoplistener";
        public const string RunDatabaseMigration = "migratedatabase";
        public const string RunDatabaseInitialization = "initdatabase";
        public const string GetConnectMigrationScripts = "getconnectmigrationscripts";
        public const string SetLicense = "setlicense";
        public const string VerifyAppliance = "verifyappliance";
        public const string TestPostgresConnection = "testpostgresconnection";
        public const string TestRabbitMqConnection = "testrabbitmqconnection";
        public const string CreateEnvsFile = "createenvsfile";
        public const string TeamsCertificateUpload = "teamscertificateupload";
        public const string LobbyAutoAdmitCertificateUpload = "lobbyautoadmitcertificateupload";

        /// <summary>
        /// Returns false for null, empty or unlisted modes, and otherwise true only for the five
        /// modes named in the list below, such as initdatabase or setlicense. Matching is
        /// case-sensitive, so InitDatabase yields false.
        /// </summary>
        public static bool SupportsHelpArgument(string mode)
        {
            if (string.IsNullOrEmpty(mode) || !ModeList.Contains(mode))
                return false;

            return new List<string>() { RunDatabaseInitialization, RunDatabaseMigration, KeycloakSetup, SetLicense, TeamsCertificateUpload }.Contains(mode);
        }

        /// <summary>
        /// Built once when the class is initialized and ordered with OrderBy, so the list order
        /// does not depend on the order written here.
        /// </summary>
        public static List<string> ModeList = new List<string>()
        {
                ConnectCreateTenant,
                ContainerConfigMap,
				EncryptBootstrap,
                EncryptPassword,
                GatewayLauncherStopListener,
				GetConnectMigrationScripts,
                KeycloakSetup,
                RunDatabaseInitialization,
                RunDatabaseMigration,
                SetLicense,
                TestPostgresConnection,
                TestRabbitMqConnection,
                CreateEnvsFile,
                TeamsCertificateUpload,
                LobbyAutoAdmitCertificateUpload
		    }.OrderBy(x => x).ToList();
    }
}
