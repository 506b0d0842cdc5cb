/*
 * Connection settings for the broker: a host list that starts empty, user, password, virtual host,
 * port, TLS flags and an optional note of where the settings came from.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models;

public class RabbitMqCredentials
{
    public List<string> RabbitMqHosts { get; set; } = [];
    public string RabbitMqUser { get; set; }
    public string RabbitMqPassword { get; set; }
    public string RabbitMqVhost { get; set; }
    public int RabbitMqPort { get; set; }
    public bool RabbitMqTls { get; set; }
    public bool RabbitMqTlsVerify { get; set; }
    public string? CredentialsSource { get; set; }
}
