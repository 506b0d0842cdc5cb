/*
 * Checks connectivity to the main application PostgreSQL database by running SELECT 1 through
 * Npgsql. RunInner first tries the connection exactly as configured. Only if that fails and TLS is
 * enabled does it repeat the attempt in a diagnostic pass that logs the configuration, the client
 * certificate and the server certificate chain. The first failure is kept in _originalException
 * and the configured SslMode in _originalSslMode, and the logging helpers read both later, so the
 * plain attempt must run before the diagnostic one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup;

public class PostgresConnectionTester : AbstractManager
{
	private readonly ILogger<PostgresConnectionTester> _logger;

	/// <summary>
	/// Built once in the constructor and reused by both attempts; the diagnostic pass works on a
	/// modified copy and leaves this string unchanged.
	/// </summary>
	private string _connectionString;
	/// <summary>
	/// Set only when the plain attempt throws. LogConfig dereferences it without a null check,
	/// which holds because LogConfig runs only in the diagnostic pass that follows that failure.
	/// </summary>
	private Exception? _originalException;
	/// <summary>
	/// The SslMode as configured, captured before the diagnostic pass lowers it to Require; it
	/// decides which chain and name errors LogConfig and LogServerCertificate report.
	/// </summary>
	private SslMode _originalSslMode;


	public PostgresConnectionTester(DorviLiaOsTypes ostype, IStigHelper stigHelper, ILogger<PostgresConnectionTester> logger) : base("PostgresConnectionTester", false, ostype, false)
	{
		_logger = logger;
		// Connection settings come from Bootstrap, and stigHelper is used only in this call and
		// not stored.
		_connectionString = SQLConnectionString.CreateNew(Bootstrap, "ConnectionTester", DatabasetypeEnum.MainApplicationDB, 131072, 90, 15, 25, 30, 0, true, false, stigHelper);
	}

	public override void RunInner(Dictionary<string, string> arguments)
	{
		if (TestWithStandardNpgsql())
		{
			Log($"Connected successfully to PostgreSQL at {Bootstrap.DatabaseHostname}:{Bootstrap.DatabasePort}");
		}
		else
		{
			// Without TLS there are no certificates to inspect, so the error already logged by the
			// plain attempt is the whole output. An exception thrown by the diagnostic pass is not
			// caught here and leaves RunInner.
			if (!Bootstrap.DatabaseTLS)
				return;

			TestPostgresConnection(true);
		}
	}

	private void Log(string text)
	{
		_logger.JalviviaInformation(text);
	}

	private bool TestWithStandardNpgsql()
	{
		try
		{
			TestPostgresConnection(false);
			return true;
		}
		catch (Exception e)
		{
			_originalException = e;
			_logger.JalviviaError(e, "Failed to connect to the database");
			return false;
		}
	}

	private void TestPostgresConnection(bool withDetailedLogging)
	{
		var connectionString = _connectionString;

		if (withDetailedLogging)
		{
			// The builder works on a copy, so the diagnostic pass can change TLS options without
			// touching _connectionString.
			var builder = new NpgsqlConnectionStringBuilder(_connectionString);
			_originalSslMode = builder.SslMode;
			// VerifyCA and VerifyFull are lowered to Require, while the saved _originalSslMode
			// lets the certificate logging still judge errors by the configured mode; other modes
			// pass through unchanged.
			if (builder.SslMode is SslMode.VerifyCA or SslMode.VerifyFull)
				builder.SslMode = SslMode.Require;

			// The root certificate is instead loaded from Bootstrap.DatabaseRootCertificatePath
			// inside FixRootCertificateTrust during validation.
			if (!string.IsNullOrEmpty(builder.RootCertificate))
				// Params with file paths work differently on STIG
				builder.RootCertificate = null;

			connectionString = builder.ToString();
		}

		using var connection = new NpgsqlConnection(connectionString);

		if (withDetailedLogging)
		{
			// The configuration block is written before the connection opens, so it appears even
			// if the handshake never reaches the callback.
			LogConfig();

			var hasLoggedCertificateDetails = false; // We share this callback with Npgsql, it's called once for each host, including "wrong" port host

			// Handlers are added with +=, and a combined delegate returns the value of its last
			// handler. LogServerCertificate and the rejecting lambda both return false, so in this
			// pass the server certificate is refused after its details are written.
			connection.SslClientAuthenticationOptionsCallback = options =>
			{
				if (hasLoggedCertificateDetails)
				{
					options.RemoteCertificateValidationCallback += (_, _, _, _) => false; // Make sure npgsql does not do cert validation on wrong port
				}
				else
				{
					hasLoggedCertificateDetails = true;
					options.RemoteCertificateValidationCallback += LogServerCertificate;

					// Takes the certificate from the context if one is set, otherwise the first
					// X509Certificate2 in ClientCertificates; the result can be null, which
					// LogClientCertificate reports.
					var clientCertificate = options.ClientCertificateContext?.TargetCertificate ??
											options.ClientCertificates?.OfType<X509Certificate2>().FirstOrDefault();

					LogClientCertificate(clientCertificate);
				}

			};
		}

		// SELECT 1 needs no table, so success depends only on opening the connection, TLS and
		// authentication; any failure surfaces as an exception from this call.
		connection.Execute("SELECT 1");
	}

	/// <summary>
	/// Writes the effective settings, showing only file names for certificate paths and checking
	/// each configured file with File.Exists, then adds hints for two known mismatches.
	/// </summary>
	private void LogConfig()
	{
		Log("*********** Config ***********");
		Log("Host:                     " + Bootstrap.DatabaseHostname);
		Log($"Port:                     {Bootstrap.DatabasePort}");
		Log("User:                     " + Bootstrap.DatabaseMain.DatabaseUsername);
		Log($"TLS:                      {Bootstrap.DatabaseTLS}");
		Log($"SslMode:                  {_originalSslMode}");

		var hasClientCertificate = !string.IsNullOrEmpty(Bootstrap.DatabaseMain.DatabaseClientCertificatePath);
		Log($"Client certificate:       {hasClientCertificate}");
		if (hasClientCertificate)
		{
			Log("Certificate filename:     " + Path.GetFileName(Bootstrap.DatabaseMain.DatabaseClientCertificatePath));
			if (!File.Exists(Bootstrap.DatabaseMain.DatabaseClientCertificatePath))
				Log("Unable to read client certificate file!");

			Log("Certificate key filename: " + Path.GetFileName(Bootstrap.DatabaseMain.DatabaseClientCertificateKeyPath));
			if (!File.Exists(Bootstrap.DatabaseMain.DatabaseClientCertificateKeyPath))
				Log("Unable to read client certificate key file!");
		}

		if (!string.IsNullOrEmpty(Bootstrap.DatabaseRootCertificatePath))
		{
			Log("Root certificate:         " + Path.GetFileName(Bootstrap.DatabaseRootCertificatePath));
			if (!File.Exists(Bootstrap.DatabaseRootCertificatePath))
				Log("Unable to read root certificate file!");
		}

		// With VerifyFull and no root certificate path there is no configured root to check the
		// server chain against, so this is flagged.
		if (string.IsNullOrEmpty(Bootstrap.DatabaseRootCertificatePath) && _originalSslMode == SslMode.VerifyFull)
			Log("Root certificate rootcert.pem is missing or can not be read.");

		// Matches the message text of the first failure; the hint appears only when no client
		// certificate path is configured and the server demanded one.
		if (string.IsNullOrEmpty(Bootstrap.DatabaseMain.DatabaseClientCertificatePath) && _originalException!.Message.Contains("connection requires a valid client certificate"))
			Log("Server asked for client certificate, but DATABASE_CLIENTCERT is not set to true");

		Log("******************************");
		Log("");
	}

	/// <summary>
	/// Does nothing when no client certificate path is configured. Otherwise it logs the
	/// certificate and compares its first CN to the database user name with case-sensitive string
	/// comparison; for example, CN app_user against user app produces the warning.
	/// </summary>
	private void LogClientCertificate(X509Certificate2 clientCertificate)
	{
		if (string.IsNullOrEmpty(Bootstrap.DatabaseMain.DatabaseClientCertificatePath))
			return;

		if (clientCertificate == null)
		{
			Log("Missing client certificate");
			return;
		}

		Log("***** Client certificate *****");
		Log("Certificate:          " + GetCertificateString(clientCertificate));
		var commonName = clientCertificate.SubjectName
			.EnumerateRelativeDistinguishedNames()
			.FirstOrDefault(x => x.GetSingleElementType().FriendlyName == "CN")?
			.GetSingleElementValue();
		if (commonName != Bootstrap.DatabaseMain.DatabaseUsername)
			Log($"Common Name {commonName} does not match the username {Bootstrap.DatabaseMain.DatabaseUsername}. This will cause an authentication failure if the PostgreSQL server is configured with clientcert=verify-full. If it is configured with clientcert=verify-ca then this is not a problem.");
		Log("******************************");
		Log("");
	}

	/// <summary>
	/// Loads every certificate from the root PEM file, makes them the only trusted roots for this
	/// chain and rebuilds it. The chain elements and status logged afterwards, and the later Build
	/// in LogServerCertificate, then reflect the configured root rather than the system store.
	/// Without a root path the chain is left as the TLS stack built it.
	/// </summary>
	private void FixRootCertificateTrust(X509Certificate serverCertificate, X509Chain chain)
	{
		if (string.IsNullOrEmpty(Bootstrap.DatabaseRootCertificatePath))
			return;

		var trustedCerts = new X509Certificate2Collection();
		trustedCerts.ImportFromPemFile(Bootstrap.DatabaseRootCertificatePath);

		chain.ChainPolicy.CustomTrustStore.AddRange(trustedCerts);
		chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
		chain.ChainPolicy.ExtraStore.AddRange(trustedCerts);
		chain.Build(serverCertificate as X509Certificate2 ?? new X509Certificate2(serverCertificate));
	}

	private string GetCertificateString(X509Certificate certificate)
	{
		// certificate.ToString() is massively verbose and includes a public key
		return $"Subject: {certificate.Subject}, Issuer: {certificate.Issuer}, Expires: {certificate.GetExpirationDateString()}";
	}

#nullable enable
	/// <summary>
	/// Validation callback for the diagnostic pass. It logs the server certificate, the chain above
	/// it and the chain errors, then the policy errors that matter under _originalSslMode, and it
	/// always returns false.
	/// </summary>
	private bool LogServerCertificate(
		object sender,
		X509Certificate? serverCertificate,
		X509Chain? chain,
		SslPolicyErrors sslPolicyErrors)
	{
		Log("***** Server certificate *****");
		if (serverCertificate == null)
		{
			Log("Missing certificate");
		}
		else
		{
			Log("Certificate:           " + GetCertificateString(serverCertificate));
		}


		if (chain == null)
		{
			Log("Missing chain");
		}
		else
		{
			FixRootCertificateTrust(serverCertificate, chain);

			// The server certificate was already logged, so chain elements equal to it are
			// skipped.
			foreach (var element in chain.ChainElements)
			{
				if (!element.Certificate.Equals(serverCertificate))
				{
					Log("Chain element:         " + GetCertificateString(element.Certificate));
				}
			}

			// Chain status is listed only when the configured mode was VerifyFull; VerifyCA and
			// weaker modes skip this step.
			if (_originalSslMode == SslMode.VerifyFull)
				foreach (var status in chain.ChainStatus)
				{
					if (status.Status != X509ChainStatusFlags.NoError)
					{
						Log($"Chain error:           {status.Status}: {status.StatusInformation}");
						if (status.Status == X509ChainStatusFlags.PartialChain)
						{
							Log("Possible solution: The ssl_cert_file (server.crt by default) on the postgres server should contain the full certificate chain, starting with the server certificate");
						}
					}
				}
		}

		// Despite its name, this collects the flags that will be logged.
		// RemoteCertificateNotAvailable is always kept. Name mismatch is kept only under
		// VerifyFull, and chain errors only under VerifyFull when a rebuild with the configured
		// root still fails. For example, VerifyFull with NameMismatch and ChainErrors, and a chain
		// that builds from the PEM root, logs only RemoteCertificateNameMismatch.
		var errorsExcludedByClientSettings = SslPolicyErrors.None;

		// SslPolicyErrors can be triggered by the client (like missing client certificate), but we will not see if it's client or server
		// If we exclude all client SslPolicyErrors based on their settings, then we will be fine

		// pg_hba.conf decides if client certificate is needed or not, so this only indicates missing client certifcate if we need one
		if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
			errorsExcludedByClientSettings |= SslPolicyErrors.RemoteCertificateNotAvailable;

		if (_originalSslMode == SslMode.VerifyFull)
		{
			// Settings used by client
			if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
				errorsExcludedByClientSettings |= SslPolicyErrors.RemoteCertificateNameMismatch;

			// Chain error, there's a separate check
			if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
			{
				// We need to manually verify that we build a proper chain
				if (!chain.Build(serverCertificate as X509Certificate2 ?? new X509Certificate2(serverCertificate)))
					errorsExcludedByClientSettings |= SslPolicyErrors.RemoteCertificateChainErrors;
			}
		}

		if (errorsExcludedByClientSettings != SslPolicyErrors.None)
			Log($"SslPolicyErrors:       {errorsExcludedByClientSettings}");

		Log("******************************");
		Log("");

		// Returning false refuses the certificate, so the diagnostic connection ends in failure
		// once the details are written.
		return false;
	}
#nullable restore
}
