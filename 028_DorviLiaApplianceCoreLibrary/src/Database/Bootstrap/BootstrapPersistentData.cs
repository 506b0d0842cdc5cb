/*
 * Turns database bootstrap settings into typed objects. Values from a file handler or a raw string
 * become a BootstrapPersistentData with host, port, TLS, role and two
 * BootstrapPersistentDataDatabase entries, one main and one for Keycloak. Each database entry
 * keeps its constructor values as defaults and exposes current values whose setters keep derived
 * fields in step: the username yields a role, and the plain password yields its encrypted form.
 * Both classes have copy constructors that build new entries, so overriding a name on a clone
 * leaves the source intact.
 */
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Appliance.Core.Library.Network;
using System;
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.Database.Bootstrap
{
    public class BootstrapPersistentData
    {
        private string _databaseHostname;

        /// <summary>
        /// MASTER is the first member and so the default: a ConfiguredRole that was never set, or
        /// failed to parse, reads as MASTER.
        /// </summary>
        public enum Role
        {
            MASTER,
            STANDBY
        }

        public BootstrapPersistentData() { }

        /// <summary>
        /// Clones and overrides maindb name
        /// </summary>
        public BootstrapPersistentData(BootstrapPersistentData currentbootstrap, string override_mainDbname)
        {
            // Assigning the hostname recomputes IsDatabaseExternal. The explicit copy below then
            // replaces that result with the source's value.
            DatabaseHostname = currentbootstrap.DatabaseHostname;
            DatabasePort = currentbootstrap.DatabasePort;
            DatabaseTLS = currentbootstrap.DatabaseTLS;
            DatabaseRootCertificatePath = currentbootstrap.DatabaseRootCertificatePath;
            this.ConfiguredRole = currentbootstrap.ConfiguredRole;
            DataLoadedFrom = currentbootstrap.DataLoadedFrom;
            IsDatabaseExternal = currentbootstrap.IsDatabaseExternal;
            // Both database entries are new copies, so renaming the main database affects only
            // this clone.
            DatabaseMain = new BootstrapPersistentDataDatabase(currentbootstrap.DatabaseMain);
            DatabaseKeycloak = new BootstrapPersistentDataDatabase(currentbootstrap.DatabaseKeycloak);
            DatabaseMain.DatabaseName = override_mainDbname;
        }

        /// <summary>
        /// Builds an instance from bootstrap text without reading a file. The text is parsed by
        /// DatabaseBootstrapRawFilehandler and then passed to the file-handler constructor.
        /// </summary>
        public static BootstrapPersistentData CreateDirectlyFromBootstrapContentString(string bootstrapContent)
            => new BootstrapPersistentData(DatabaseBootstrapRawFilehandler.ConstructorFilledWithContentDirectlyFromString(bootstrapContent));
        /// <summary>
        /// Copies each raw bootstrap key into its property; all database passwords are handed over
        /// as the handler's stored encrypted strings.
        /// </summary>
        public BootstrapPersistentData(DatabaseBootstrapRawFilehandler filehandler)
        {
            DataLoadedFrom = filehandler.FullpathConfigfile();
            DatabaseHostname = filehandler.DBHOSTNAME;
            DatabasePort = filehandler.DBPORT;
            this.DatabaseTLS = filehandler.TLS;
            this.DatabaseRootCertificatePath = filehandler.DBROOTCERTIFICATEPATH;
            if (!String.IsNullOrWhiteSpace(filehandler.ROLE))
            {
                try
                {
                    // Parsing ignores case, so "standby" gives STANDBY. A failure is only written
                    // to the console and leaves ConfiguredRole at MASTER.
                    ConfiguredRole = (Role)Enum.Parse(typeof(Role), filehandler.ROLE, true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to parse the ROLE ({filehandler.ROLE}) from the bootstrap file '{filehandler.FullpathConfigfile()}' into the Role enum. {ex.Message}");
                }
            }

            // For both entries defaultPassword is null and the stored password goes in as the
            // encrypted argument, so the entry decrypts it. If that stored value is itself null,
            // the constructor takes its plain-password branch with a null password.
            this.DatabaseMain = new BootstrapPersistentDataDatabase(
                      defaultName: filehandler.DBNAME
                    , defaultUsername: filehandler.DBUSERNAME
                    , defaultClientCertificatePath: filehandler.DBCLIENTCERTIFICATEPATH
                    , defaultClientCertificateKeyPath: filehandler.DBCLIENTCERTIFICATEKEYPATH
                    , defaultPassword: null
                    , defaultPasswordEncrypted: filehandler.DBPASSWORD
                    );
            //set keycloak
            this.DatabaseKeycloak = new BootstrapPersistentDataDatabase(
                defaultName: filehandler.KEYCLOAKDBNAME
                , defaultUsername: filehandler.KEYCLOAKDBUSERNAME
                , defaultClientCertificatePath: filehandler.KEYCLOAKDBCLIENTCERTIFICATEPATH
                , defaultClientCertificateKeyPath: filehandler.KEYCLOAKDBCLIENTCERTIFICATEKEYPATH
                , defaultPassword: null
                , defaultPasswordEncrypted: filehandler.KEYCLOAKDBPASSWORD
                );
        }
    

        public string DatabaseHostname
        {
            get { return _databaseHostname; }
            // Every assignment, including the ones in the constructors, reruns
            // NetworkHelper.TryCheckIfAddressIsExternal, so IsDatabaseExternal follows the
            // hostname.
            set {
                _databaseHostname = value;
                IsDatabaseExternal = NetworkHelper.TryCheckIfAddressIsExternal(_databaseHostname);
            }
        }

        public int DatabasePort { get; set; }
        public bool DatabaseTLS { get; set; }

        public Role ConfiguredRole { get; set; }
        public BootstrapPersistentDataDatabase DatabaseMain { get; private set; }
        public BootstrapPersistentDataDatabase DatabaseKeycloak { get; private set; }
        public string DataLoadedFrom { get; private set; }
        /// <summary>
        /// The setter is private, so outside this class the value changes only through
        /// DatabaseHostname.
        /// </summary>
        public bool IsDatabaseExternal { get; private set; }

        public string DatabaseRootCertificatePath { get; set; }

    }

    /// <summary>
    /// Connection identity for one database. The private _default fields keep what the constructor
    /// received, and SetDefaultValues copies them into the public current values.
    /// </summary>
    [DebuggerDisplay("{DatabaseUsername}:{DatabasePasswordDecrypted}@{DatabaseName}")]
    public class BootstrapPersistentDataDatabase
    {
        private string _defaultName;
        private string _defaultUsername;
        private string _defaultPassword;
        private string _defaultPasswordEncrypted;
        private string _defaultClientCertificatePath;
        private string _defaultClientCertificateKeyPath;

        /// <summary>
        /// Copies both the defaults and the current values from the source entry.
        /// </summary>
        public BootstrapPersistentDataDatabase(BootstrapPersistentDataDatabase toBeCloned)
        {
            this._defaultName = toBeCloned._defaultName;
            this._defaultUsername = toBeCloned._defaultUsername;
            this._defaultPassword = toBeCloned._defaultPassword;
            this._defaultPasswordEncrypted = toBeCloned._defaultPasswordEncrypted;
            this._defaultClientCertificatePath = toBeCloned._defaultClientCertificatePath;
            this._defaultClientCertificateKeyPath = toBeCloned._defaultClientCertificateKeyPath;

            this.DatabaseName = toBeCloned.DatabaseName;
            this.DatabaseUsername = toBeCloned.DatabaseUsername;
            // The decrypted password is assigned first; its setter encrypts afresh, and the next
            // line then overwrites that result with the source's exact encrypted string.
            this.DatabasePasswordDecrypted = toBeCloned.DatabasePasswordDecrypted;
            this.DatabasePasswordEncrypted = toBeCloned.DatabasePasswordEncrypted;
            this.DatabaseClientCertificatePath = toBeCloned.DatabaseClientCertificatePath;
            this.DatabaseClientCertificateKeyPath = toBeCloned.DatabaseClientCertificateKeyPath;
        }

        /// <param name="defaultPasswordEncrypted">optional parameter. if not provided it assumes defaultPassword param is not encrypted </param>
        public BootstrapPersistentDataDatabase(string defaultName, string defaultUsername, string defaultClientCertificatePath, string defaultClientCertificateKeyPath, string defaultPassword, string defaultPasswordEncrypted = null)
        {
            this._defaultName = defaultName;
            this._defaultUsername = defaultUsername;
            this._defaultClientCertificatePath = defaultClientCertificatePath;
            this._defaultClientCertificateKeyPath = defaultClientCertificateKeyPath;

            // With no encrypted argument, the given password is treated as plain: it goes through
            // Decrypt_default, and that result is encrypted for the default. Otherwise the
            // encrypted argument is kept as given and decrypted once.
            if (defaultPasswordEncrypted == null)
            {
                this._defaultPassword = StaticConfigurations.Decrypt_default(defaultPassword);
                this._defaultPasswordEncrypted = StaticConfigurations.Encrypt_default(_defaultPassword);
            }
            else
            {
                this._defaultPasswordEncrypted = defaultPasswordEncrypted;
                this._defaultPassword = StaticConfigurations.Decrypt_default(_defaultPasswordEncrypted);
            }

            SetDefaultValues();
        }

        private void SetDefaultValues()
        {
            DatabaseName = _defaultName;
            DatabaseUsername = _defaultUsername;
            // Writes the backing field rather than the setter, so the encrypted default set on the
            // next line is kept and not replaced by a new encryption.
            _DatabasePasswordDecrypted = _defaultPassword;
            DatabasePasswordEncrypted = _defaultPasswordEncrypted;
            DatabaseClientCertificatePath = _defaultClientCertificatePath;
            DatabaseClientCertificateKeyPath = _defaultClientCertificateKeyPath;
        }
        public string DatabaseName { get; set; }

        private string _DatabaseUsername;
        public string DatabaseUsername
        {
            set
            {
                _DatabaseUsername = value;

                // DatabaseUserRole is the text before the first '@'. For example, "app@host1"
                // gives "app"; "app" gives "app"; null gives null.
                if (_DatabaseUsername != null && _DatabaseUsername.Contains('@'))
                {
                    DatabaseUserRole = _DatabaseUsername.Substring(0, _DatabaseUsername.IndexOf('@'));
                }
                else
                {
                    DatabaseUserRole = _DatabaseUsername;
                }
            }
            get
            {
                return _DatabaseUsername;
            }
        }

        public string DatabaseUserRole { get; private set; }

        /// <summary>
        /// use SetPassword if its unsure if need to encrypt or not
        /// </summary>
        public string DatabasePasswordEncrypted { get; private set; }

        private string _DatabasePasswordDecrypted;
        public string DatabasePasswordDecrypted
        {
            set
            {
                _DatabasePasswordDecrypted = value;

                // Keeps DatabasePasswordEncrypted in step: null clears it, and any other value is
                // encrypted with Encrypt_default.
                if (_DatabasePasswordDecrypted == null)
                {
                    DatabasePasswordEncrypted = null;
                }
                else
                {
                    DatabasePasswordEncrypted = StaticConfigurations.Encrypt_default(_DatabasePasswordDecrypted);
                }
            }
            get
            {
                return _DatabasePasswordDecrypted;
            }
        }

        /// <summary>
        /// This path and the file it leads to does not have to be present, only if a certificate is needed to establish TLS database connection
        /// </summary>
        public string DatabaseClientCertificatePath { get; set; }

        /// <summary>
        /// This path and the file it leads to does not have to be present, only if a certificate is needed to establish TLS database connection
        /// </summary>
        public string DatabaseClientCertificateKeyPath { get; set; }

        /// <summary>
        /// Password can either be encrypted or not encrypted - determine via the 'needEncryption' bool
        /// </summary>
        public void SetPassword(string newPassword)
        {
            // NeedEncryption decides whether newPassword is plain text. Plain text goes through
            // the setter, which encrypts it. Any other value is stored as the encrypted password
            // and decrypted straight into the backing field, so the given ciphertext is not
            // replaced.
            if (EncryptionHelper.NeedEncryption(newPassword))
            {
                this.DatabasePasswordDecrypted = newPassword;
            }
            else
            {
                DatabasePasswordEncrypted = newPassword;
                _DatabasePasswordDecrypted = StaticConfigurations.Decrypt_default(DatabasePasswordEncrypted);
            }
        }

    }

}
