/*
 * Generic failure reply, used when a request type is unsupported or handling throws.
 */
using System.Collections.Generic;

namespace DorviLia.FC.Library.ConnectConfiguration.RabbitMq;

public class TenantConfigurationResponse
{
  public List<string> CallingSipDomains { get; set; }
  public bool Success { get; set; }
  public string Message { get; set; }
}
