using Microsoft.Extensions.Logging;

using DorviLia.Core.Library;

using DorviLia.Core.Library.ExternalProcess;



namespace DorviLia.DonmordgudNano;



/// <summary>

/// Password encryption using SHA512 algorithm and last result is saved in class variable 'OutputHashAscii'

/// </summary>

public class EncryptPasswordWithOpenssl : AbstractExecExternalProcess

{

    /// <summary>

    /// Example '$6$&lt;salt&gt;$&lt;hash&gt;'

    /// </summary>

    public string OutputHashAscii;



    /// <summary>

    /// Hashes password using sha512 algorithm

    /// </summary>

    /// <remarks>

    /// <para>using system library openssl to use latest SHA algorithm</para>

    /// <para>not ready, because the output seems to change even if the password is the same.</para>

    /// <para>openssl passwd -6 setpassword</para>

    /// </remarks>

    /// <param name="password">Password to be hashed</param>



    public EncryptPasswordWithOpenssl(ILogger<EncryptPasswordWithOpenssl> logger, DorviLiaOsTypes currentOs, string password)

        : base(logger, currentOs, new List<string>())

    {

        // Only a Linux program path is registered.
        AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "openssl");

        // "-6" selects SHA-512 crypt. A null password is hashed as an empty string.
        List<string> argumentList = new List<string>

        {

            "passwd ", "-6", password ?? ""

        };

        SetArguments(argumentList);

        // The process runs inside the constructor, so OutputHashAscii is already set when
        // construction finishes.
        RunSyncronized();

    }



    /// <summary>

    /// Convenient method to hash pw

    /// </summary>

    /// <returns>EncryptedPasswordWithOpenssl instance</returns>

    public static EncryptPasswordWithOpenssl RunFactory(ILogger<EncryptPasswordWithOpenssl> logger, string pw)

    {

        using EncryptPasswordWithOpenssl process = new EncryptPasswordWithOpenssl(logger, DorviLiaOsTypes.Linux, pw);

        // OutputHashAscii was filled during construction, before the using disposes the instance,
        // so callers read it from the returned object.
        return process;

    }



    public override void PostRun()

    {

        // Trim drops the newline openssl prints after the hash.
        OutputHashAscii = GetAnyOutput().Trim();

    }



    /// <summary>

    /// Do nothing

    /// </summary>

    public override void PreRun()

    {

    }

}
