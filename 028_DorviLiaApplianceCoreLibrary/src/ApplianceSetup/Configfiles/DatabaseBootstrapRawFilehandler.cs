using System.Collections.Generic;
using System.IO;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles.FileStructures;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.OperatingSystems;
using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
/// <summary>
/// Bootstrap settings for the database connections. Keys are written lowercase and read back
/// case-insensitively. On load, passwords are encrypted and the file is rewritten when needed.
/// </summary>
public class DatabaseBootstrapRawFilehandler : BaseKeyvalueConfigfilehandler
{
    private readonly static DorviLiaOsTypes _osType = Helper.GetOsType();

    public static readonly string Defaultvalue_DBHOSTNAME = "127.0.0.1";
    public static readonly int Defaultvalue_DBPORT = 5432;
    public static readonly bool Defaultvalue_TLS = true;
    public static readonly string Defaultvalue_ROLE = BootstrapPersistentData.Role.MASTER.ToString();
    public static readonly string Defaultvalue_DBNAME = "dorviliadb";
    public static readonly string Defaultvalue_DBUSERNAME = "dorviliaapps";
    public static readonly string Defaultvalue_APIDBNAME = "dorviliadb_api";
    public static readonly string Defaultvalue_APIDBUSERNAME = "externalapiuser";
    public static readonly string Defaultvalue_KEYCLOAKDBNAME = "keycloak";
    public static readonly string Defaultvalue_KEYCLOAKDBUSERNAME = "keycloak";
    public static readonly string Defaultvalue_DBPASSWORD_ENCRYPTED = "!=!enc1!=!ENCRYPTED_DB_PASSWORD_PLACEHOLDER";
    public static readonly string Defaultvalue_APIDBPASSWORD_ENCRYPTED = "!=!enc1!=!ENCRYPTED_APIDB_PASSWORD_PLACEHOLDER";
    public static readonly string Defaultvalue_KEYCLOAKDBPASSWORD_ENCRYPTED = "!=!enc1!=!ENCRYPTED_KEYCLOAKDB_PASSWORD_PLACEHOLDER";


    private const string _filename = "dorvilia_bootstrap.conf";
    private static readonly string _defaultDirectory = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA());
    public static readonly string DefaultFullPath = Path.Combine(_defaultDirectory, _filename);
    private static readonly string _assemblyPath = AppContext.BaseDirectory;

    /// <summary>
    /// Checked in this order, and the first existing file wins. A copy beside the assembly or in
    /// the temp folder therefore shadows the one in the default folder.
    /// </summary>
    private static readonly List<string> _locationAlternatives = new List<string> { _assemblyPath, Path.GetTempPath(), _defaultDirectory };

    /// <summary>
    /// Saving is always allowed. There is no template, so the file is plain key=value lines.
    /// </summary>
    private DatabaseBootstrapRawFilehandler(IRawFileAndDirectoryHandler overriddenRawFileHandler = null) : base(
        allowSaving: true,
        nameOfEmbeddedStructurefile: null,
        casingOfKeysInTheFileWhenWriting: CasingOfKeysInFileEnum.Lowercase,
        preloadedStructurefile: null,
        parsingCulture: null,
        overriddenRawFileHandler: overriddenRawFileHandler
        )
    {
    }

    private void InitAndLoad(string fullpathActualConfigfile, bool autoSaveWithEncryptedPasswordsIfUnencrypted = true)
    {
        // A missing file is created from the current property values.
        Init(fullpathActualConfigfile, this, autoLoadOrCreateIfMissing: true);
        if (autoSaveWithEncryptedPasswordsIfUnencrypted)
        {
            TryCheckAndFixPasswords();
        }
    }


    #region Constructors

    /// <summary>
    /// Search for the filesbootstrap-file in known locations, and load it if exists.
    /// Values not in the file will be default-values
    /// </summary>
    /// <returns></returns>
    public static DatabaseBootstrapRawFilehandler ConstructorSearchAndAutoLoad()
    {
        var o = new DatabaseBootstrapRawFilehandler();
        // Defaults are set before loading, so keys missing from the file keep them and a missing
        // file is written with them.
        o.SetDefaultValues();
        var path = o.GetPath(o.RawFilehandler);
        o.InitAndLoad(path);
        return o;
    }

    /// <summary>
    /// Use a overridden bootstrap-path (in /srv/dorvilia/configuration-folder in VELDELOR-code) that the caller have searched out themselves (in for instance appsettings.json)
    /// Notice at it tries to load the file. If it is not found at the location it will become a empty bootstrap (a file can not be loaded if missing).
    /// </summary>
    /// <param name="fullpathBootstrapfile"></param>
    /// <returns></returns>
    public static DatabaseBootstrapRawFilehandler ConstructorSearchAndAutoLoadWithOveriddenFilelocation(string fullpathBootstrapfile)
    {
        var o = new DatabaseBootstrapRawFilehandler();
        o.SetDefaultValues();
        // A missing file at this path is created with the default values.
        o.InitAndLoad(fullpathBootstrapfile);
        return o;
    }

    /// <summary>
    /// Called then a container just wants a basic codebase extremely failresilient - even then online resources like the database, a cloud-api or similar is not available.
    /// </summary>
    /// <param name="bootstrapContent"></param>
    /// <returns></returns>
    public static DatabaseBootstrapRawFilehandler ConstructorFilledWithContentDirectlyFromString(string bootstrapContent)
    {
        // No defaults are set here, so keys absent from the content stay null, 0 or false.
        // Passwords are left as given.
        var retval = new DatabaseBootstrapRawFilehandler(new DirectFromContentFakedRawFileHandler(bootstrapContent));
        retval.InitAndLoad(fullpathActualConfigfile: "can-not-be-null", autoSaveWithEncryptedPasswordsIfUnencrypted: false); //No filename - but fake-fs is without save - so path don't matter
        return retval;
    }

    public static DatabaseBootstrapRawFilehandler ConstructorForTesting(bool autoSaveWithEncryptedPasswordsIfUnencrypted = true, IRawFileAndDirectoryHandler overriddenRawFileHandler = null)
    {
        var retval = new DatabaseBootstrapRawFilehandler(overriddenRawFileHandler);
        retval.SetDefaultValues();
        retval.InitAndLoad(retval.GetPath(retval.RawFilehandler), autoSaveWithEncryptedPasswordsIfUnencrypted);
        return retval;
    }

    public static DatabaseBootstrapRawFilehandler ConstructorJustDefaultvalues()
    {
        // Init is never called, so the load, save and text methods throw on this instance.
        DatabaseBootstrapRawFilehandler retval = new DatabaseBootstrapRawFilehandler();
        retval.SetDefaultValues();
        return retval;
    }

    #endregion Constructors

    private void SetDefaultValues()
    {
        DBHOSTNAME = Defaultvalue_DBHOSTNAME;
        DBPORT = Defaultvalue_DBPORT;
        TLS = Defaultvalue_TLS;
        ROLE = Defaultvalue_ROLE;
        DBNAME = Defaultvalue_DBNAME;
        DBUSERNAME = Defaultvalue_DBUSERNAME;
        DBPASSWORD = Defaultvalue_DBPASSWORD_ENCRYPTED;
        //--- Not setting main-database client-certificate-paths, as they have no default-values
        //--- Not setting the database root-certificate-path
        KEYCLOAKDBNAME = Defaultvalue_KEYCLOAKDBNAME;
        KEYCLOAKDBUSERNAME = Defaultvalue_KEYCLOAKDBUSERNAME;
        KEYCLOAKDBPASSWORD = Defaultvalue_KEYCLOAKDBPASSWORD_ENCRYPTED;
        //--- Not setting Keycloak client-certificate-paths, as they have no default-values
    }

    public static string EncryptPassword(string encryptedPassword)
    {
        // Blank input returns null, which is then written as "dbpassword=".
        if (string.IsNullOrWhiteSpace(encryptedPassword))
        {
            return null;
        }
        return EncryptionHelper.Encrypt(encryptedPassword);
    }

    public static string DecryptPassword(string password)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            return null;
        }
        return EncryptionHelper.Decrypt(password);
    }

    /// <summary>
    /// Returns true if all passwords are encrypted (or no password is defined) 
    /// </summary>
    /// <returns>true if all passwords are encrypted</returns>
    public bool IsAllPasswordsEncrypted()
    {
        // Only the main and Keycloak passwords are checked.
        if (DBPASSWORD_needEncryption() || KEYCLOAKDBPASSWORD_needEncryption())
        {
            return false;
        }
        return true;
    }

    private bool DBPASSWORD_needEncryption()
    {
        return EncryptionHelper.NeedEncryption(DBPASSWORD);
    }

    private bool KEYCLOAKDBPASSWORD_needEncryption()
    {
        return EncryptionHelper.NeedEncryption(KEYCLOAKDBPASSWORD);
    }

    /// <summary>
    /// Notice this method never throws. Errors are just printed
    /// </summary>
    private void TryCheckAndFixPasswords()
    {
        // Secure encrypted passwords
        try
        {
            // A failure is reduced to its message on the console and loading still succeeds. The
            // in-memory passwords may then be encrypted while the file is not.
            FileSaveIfChangedWithAutoEncryption();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }

    private void FileSaveIfChangedWithAutoEncryption()
    {
        //Are encryption needed?
        bool dbpasswordneedencryption;
        bool keycloakdbpasswordneedencryption;
        try
        {
            // Both checks run before any password is changed, so a failure here leaves both
            // passwords untouched.
            dbpasswordneedencryption = DBPASSWORD_needEncryption();
            keycloakdbpasswordneedencryption = KEYCLOAKDBPASSWORD_needEncryption();
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed with {ex.Message} when check if any of the passwords need encryption.", ex);
        }

        //Do encryption
        try
        {
            if (dbpasswordneedencryption)
            {
                DBPASSWORD = EncryptPassword(DBPASSWORD);
            }
            if (keycloakdbpasswordneedencryption)
            {
                KEYCLOAKDBPASSWORD = EncryptPassword(KEYCLOAKDBPASSWORD);
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed with {ex.Message} when encrypting unencrypted passwords.", ex);
        }

        //Do save
        try
        {
            // Runs even when nothing was encrypted. A file whose text differs from the generated
            // form, through comments, order, spacing or extra keys, is rewritten without them.
            // Saves with the lock.
            FileSaveIfChanged(true);
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed with {ex.Message} when saving the file after fixing unencrypted passwords.", ex);
        }
    }

    /// <summary>
    /// Return the path of the bootstrap-file. Falls back to the default path if the file is not found
    /// </summary>
    /// <param name="rawfilehandler">Normally null (null means default RawFilehandler), but can be used to override the default RawFilehandler in testings</param>
    /// <returns></returns>
    private string GetPath(IRawFileAndDirectoryHandler rawfilehandler)
    {
        // Predefined override
        var overrideFile = CheckForBootstrapfileInPredefinedLocations(rawfilehandler);

        // On Windows we might be placed deep in repository_dorvilia_code/bin/Debug/net8.0
        if (overrideFile is null && _osType == DorviLiaOsTypes.Windows)
        {
            // Only Windows continues the search into parent folders. That search throws when no
            // parent holds the file, so on Windows there is no fallback to the default path.
            overrideFile = SearchUpHierarchyFromAssemblyfolder(rawfilehandler);
        }

        //set to default or returned path
        if (overrideFile is null)
        {
            overrideFile = Path.Combine(_defaultDirectory, _filename);
        }

        //Print if the path is not the default path
        if (overrideFile != DefaultFullPath)
        {
            // Exact string comparison against DefaultFullPath.
            Console.WriteLine("Loading bootstrap from the non-default path '" + overrideFile + "'");
        }

        return overrideFile;
    }

    private string CheckForBootstrapfileInPredefinedLocations(IRawFileAndDirectoryHandler rawfilehandler)
    {
        // Predefined override
        foreach (var ovr in _locationAlternatives)
        {
            var filename = Path.Combine(ovr, _filename);
            if (FileExists(rawfilehandler, filename))
            {
                return filename;
            }
        }

        return null;
    }

    private static bool FileExists(IRawFileAndDirectoryHandler rawfilehandler, string path)
    {
        //use file-handler if exists
        if (rawfilehandler is not null)
        {
            // A null handler falls back to the real filesystem.
            return rawfilehandler.FileExists(path);
        }
        //otherwise use real path
        else
        {
            return File.Exists(path);
        }
    }

    private string SearchUpHierarchyFromAssemblyfolder(IRawFileAndDirectoryHandler rawfilehandler)
    {
        var pointer = _assemblyPath;

        //Search upwards from the assemblyfolder for the bootstrap-file
        while (true)
        {
            var filename = Path.Combine(pointer, _filename);
            if (FileExists(rawfilehandler, filename))
            {
                return filename;
            }

            // Parent folders come from the real filesystem, even when a handler is passed.
            var parentDir = Directory.GetParent(pointer);

            // If we have reached the root without finding the file...
            if (parentDir == null)
            {
                throw new Exception($"Could not find file {_filename} in {_assemblyPath} or any parent directory");
            }

            pointer = parentDir.FullName;
        }
    }

    public void OverwriteWithStructuredData(BootstrapPersistentData structured)
    {
        // structured, DatabaseMain and DatabaseKeycloak must be non-null. Passwords are copied as
        // already-encrypted values, and nothing is saved here.
        DBHOSTNAME = structured.DatabaseHostname;
        DBPORT = structured.DatabasePort;
        TLS = structured.DatabaseTLS;
        ROLE = structured.ConfiguredRole.ToString();
        DBNAME = structured.DatabaseMain.DatabaseName;
        DBUSERNAME = structured.DatabaseMain.DatabaseUsername;
        DBPASSWORD = structured.DatabaseMain.DatabasePasswordEncrypted;
        DBCLIENTCERTIFICATEPATH = structured.DatabaseMain.DatabaseClientCertificatePath;
        DBCLIENTCERTIFICATEKEYPATH = structured.DatabaseMain.DatabaseClientCertificateKeyPath;

        DBROOTCERTIFICATEPATH = structured.DatabaseRootCertificatePath;

        KEYCLOAKDBNAME = structured.DatabaseKeycloak.DatabaseName;
        KEYCLOAKDBUSERNAME = structured.DatabaseKeycloak.DatabaseUsername;
        KEYCLOAKDBPASSWORD = structured.DatabaseKeycloak.DatabasePasswordEncrypted;
        KEYCLOAKDBCLIENTCERTIFICATEPATH = structured.DatabaseKeycloak.DatabaseClientCertificatePath;
        KEYCLOAKDBCLIENTCERTIFICATEKEYPATH = structured.DatabaseKeycloak.DatabaseClientCertificateKeyPath;
    }

    public string DBHOSTNAME { get; set; }
    public int DBPORT { get; set; }
    public string DBNAME { get; set; }
    public string DBROOTCERTIFICATEPATH { get; set; }
    public string DBUSERNAME { get; set; }
    public string DBPASSWORD { get; set; }
    public string DBCLIENTCERTIFICATEPATH { get; set; }
    public string DBCLIENTCERTIFICATEKEYPATH { get; set; }

    public string KEYCLOAKDBNAME { get; set; }
    public string KEYCLOAKDBUSERNAME { get; set; }
    public string KEYCLOAKDBPASSWORD { get; set; }
    public string KEYCLOAKDBCLIENTCERTIFICATEPATH { get; set; }
    public string KEYCLOAKDBCLIENTCERTIFICATEKEYPATH { get; set; }

    public bool TLS { get; set; }
    public string ROLE { get; set; }
}
