using System.Net;

namespace DorviLia.FC.Library.ConnectConfiguration.Messages;

/// <summary>
/// The status part of every tenant configuration reply, checked by the RPC client before it reads
/// the payload.
/// </summary>
public interface ITenantConfigurationResponse
{
  string StatusMessage { get; }
  HttpStatusCode StatusCode { get; }
  void ThrowIfFailure();
}
