/*
 * Checks that a connection to RabbitMQ opens with the given credentials, following the same
 * two-step pattern as the PostgreSQL check. It makes a plain attempt first. Only after a failure,
 * and only with TLS enabled, does it make a second attempt whose certificate validation callback
 * logs the server certificate, its chain and its policy errors. Each attempt uses its own
 * RabbitClient, which is disposed when that attempt ends.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup;

public class RabbitMqConnectionTester : AbstractManager
{
	private RabbitMqCredentials _rabbitCredentials;
	private ILogger<RabbitMqConnectionTester> _logger;
	private readonly ILoggerFactory _loggerFactory;

	public RabbitMqConnectionTester(RabbitMqCredentials rabbitCredentials, DorviLiaOsTypes ostype, ILoggerFactory loggerFactory) : base("RabbitMqConnectionTester", false, ostype, false, true, false)
	{
		_rabbitCredentials = rabbitCredentials;
		_loggerFactory = loggerFactory;
		_logger = _loggerFactory.CreateLogger<RabbitMqConnectionTester>();
	}

	public override void RunInner(System.Collections.Generic.Dictionary<string, string> arguments)
	{
		// The synchronous entry point blocks on the async flow; GetResult rethrows an exception
		// from the second attempt as is, not wrapped in an AggregateException.
		RunInner().GetAwaiter().GetResult();
	}

	private async Task RunInner()
	{
		// Without credentials no test runs and nothing is logged.
		if (_rabbitCredentials == null)
			return;

		if (await TestWithStandardRabbitClient())
		{
			_logger.JalviviaInformation("Connected successfully to RabbitMq");
		}
		else
		{
			if (!_rabbitCredentials.RabbitMqTls)
				return;

			await TestRabbitMqConnection(true);
		}
	}

	private async Task<bool> TestWithStandardRabbitClient()
	{
		try
		{
			await TestRabbitMqConnection(false);
			return true;
		}
		catch (Exception e)
		{
			_logger.JalviviaError(e, "Failed to connect to RabbitMq");
			return false;
		}
	}

	private async Task TestRabbitMqConnection(bool withDetailedLogging)
	{
		// Each attempt creates a new client, so the callback set in the diagnostic pass never
		// affects the plain attempt.
		using var rabbitClient = new RabbitClient(_loggerFactory.CreateLogger<RabbitClient>());

		if (withDetailedLogging)
		{
			rabbitClient.RemoteCertificateValidationCallback = LogChain;
		}

		await rabbitClient.TryInitializeConnectionUntilTimout(_rabbitCredentials, default, 2);
	}

#nullable enable
	private bool LogChain(
		object sender,
		X509Certificate? certificate,
		X509Chain? chain,
		SslPolicyErrors sslPolicyErrors)
	{
		if (certificate == null)
		{
			_logger.JalviviaInformation("Missing certificate");
		}
		else
		{
			_logger.JalviviaInformation("Certificate Subject: " + certificate.Subject + ", Issuer: " + certificate.Issuer);
		}


		if (chain == null)
		{
			_logger.JalviviaInformation("Missing chain");
		}
		else
		{
			foreach (var element in chain.ChainElements)
			{
				_logger.JalviviaInformation("Chain element: Subject: " + element.Certificate.Subject + ", Issuer: " + element.Certificate.Issuer);
			}

			foreach (var status in chain.ChainStatus)
			{
				if (status.Status != X509ChainStatusFlags.NoError)
					_logger.JalviviaInformation($"Chain error {status.Status}: {status.StatusInformation}");
			}
		}

		// Policy errors are logged only when TLS verification is enabled in the credentials, while
		// the certificate and chain are logged either way. The callback returns false for every
		// certificate.
		if (sslPolicyErrors != SslPolicyErrors.None && _rabbitCredentials.RabbitMqTlsVerify)
			_logger.JalviviaInformation($"SslPolicyErrors: {sslPolicyErrors}");

		return false;
	}
}
