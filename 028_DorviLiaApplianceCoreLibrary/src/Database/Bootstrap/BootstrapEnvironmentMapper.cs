/*
 * Turns a fixed set of container environment variables into the "key=value" text of a bootstrap
 * file. Each mapping item pairs an environment variable name with the key written to the file and
 * a required flag. HasDefinedAllRequired checks that the five required variables hold non-blank
 * values. GetBootstrapFileContentFromEnvironmentVariables first rejects a DB_BOOTSTRAP_PASSWORD
 * that the decryption helper hands back unchanged, then writes one line per non-blank variable.
 * Every method reads the process environment at call time, so results follow whatever is set at
 * that moment.
 */
namespace DorviLia.Appliance.Core.Library.Database.Bootstrap
{
  /// <summary>
  /// Links one environment variable name to its bootstrap key; IsRequired is read only by
  /// HasDefinedAllRequired, never by the content builder.
  /// </summary>
  public class BootstrapEnvironmentMappingItem
  {
    public BootstrapEnvironmentMappingItem(string env, string bootstrap, bool required)
    {
      EnvironmentKey = env;
      BootstrapKey = bootstrap;
      IsRequired = required;
    }

    public string EnvironmentKey { get; set; }
    public string BootstrapKey { get; set; }
    public bool IsRequired { get; set; }

  }

  public class BootstrapEnvironmentMapper
  {
    private const string DbBootstrapPassword = "DB_BOOTSTRAP_PASSWORD";
    /// <summary>
    /// The order of this list is the order in which lines appear in the generated bootstrap text.
    /// </summary>
    private readonly List<BootstrapEnvironmentMappingItem> _mappings;
    public BootstrapEnvironmentMapper()
    {
      _mappings =
        [
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_HOSTNAME", "dbhostname",true),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_PORT", "dbport",true),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_DBNAME", "dbname",true),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_USERNAME", "dbusername",true),
          new BootstrapEnvironmentMappingItem(DbBootstrapPassword, "dbpassword",true), //Is encrypted!
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_CLIENTCERTIFICATEPATH", "dbclientcertificatepath",false),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_DBCLIENTCERTIFICATEKEYPATH", "dbclientcertificatekeypath",false),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_ROOTCERTIFICATEPATH", "dbrootcertificatepath",false),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_KEYCLOAKDBNAME", "keycloakdbname",false),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_KEYCLOAKDBUSERNAME", "keycloakdbusername",false),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_KEYCLOAKDBPASSWORD", "keycloakdbpassword",false), //Is encrypted!
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_KEYCLOAKDBCLIENTCERTIFICATEPATH", "keycloakdbclientcertificatepath",false),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_KEYCLOAKDBCLIENTCERTIFICATEKEYPATH", "keycloakdbclientcertificatekeypath",false),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_ROLE", "role",false),
          new BootstrapEnvironmentMappingItem("DB_BOOTSTRAP_TLS", "tls",false),
        ];
    }

    /// <summary>
    /// Stops at the first required variable that is unset, empty or whitespace and returns false;
    /// values are not otherwise validated, so a non-numeric port still passes, and optional entries
    /// never affect the result.
    /// </summary>
    public bool HasDefinedAllRequired()
    {
      foreach (var item in this._mappings.Where(i => i.IsRequired).ToList())
      {
        string container_env_value = Environment.GetEnvironmentVariable(item.EnvironmentKey);
        if (string.IsNullOrWhiteSpace(container_env_value))
          return false;
      }
      return true;
    }

    public string GetBootstrapFileContentFromEnvironmentVariables()
    {
      // Runs before any text is built, so an unencrypted main password throws instead of being
      // written out; only DB_BOOTSTRAP_PASSWORD goes through this check.
      this.ThrowClearErrorMessageIfPasswordExistsButIsNotEncrypted();

      string result = string.Empty;

      foreach (var item in _mappings)
      {
        string container_env_value = Environment.GetEnvironmentVariable(item.EnvironmentKey);
        // Blank variables produce no line at all rather than an empty "key=" entry; if nothing is
        // set the result is an empty string.
        if (!string.IsNullOrWhiteSpace(container_env_value))
        {
          // Values are copied verbatim with no escaping; for example DB_BOOTSTRAP_HOSTNAME=db1 and
          // DB_BOOTSTRAP_PORT=5432 give "dbhostname=db1" and then "dbport=5432", each ending in
          // Environment.NewLine.
          result += item.BootstrapKey + "=" + container_env_value + Environment.NewLine;
        }
      }
      return result;
    }


    /// <summary>
    /// Counts the password as unencrypted when EncryptionHelper.tryDecrypt returns a string equal
    /// to its input; an unset or blank variable skips the check entirely.
    /// </summary>
    void ThrowClearErrorMessageIfPasswordExistsButIsNotEncrypted()
    {
      //Password is ENCRYPTED!
      const string databasePasswordName = DbBootstrapPassword;
      string containerEnvEncryptedPassword = Environment.GetEnvironmentVariable(databasePasswordName);
      if (!string.IsNullOrWhiteSpace(containerEnvEncryptedPassword))
      {
        string decryptedPasswordIfAnyWhatSoEver = EncryptionHelper.tryDecrypt(containerEnvEncryptedPassword);
        if (decryptedPasswordIfAnyWhatSoEver == containerEnvEncryptedPassword)
          throw new ArgumentException($"The environment variable '{DbBootstrapPassword}' contains a UN-encrypted password. This is not allowed!\nPassword should always be encrypted also when configured directly with environment variables.");
      }
    }
  }
}
