/*
 * Routing key pattern; in a RabbitMQ topic binding each * matches exactly one word.
 */
namespace DorviLia.FC.ProvisioningAPI.Helpers
{
    public static class Constants
    {
        public const string RabbitMqRoutingKey = "provisioningapi.audit.*.*.*.*.*";
    }
}
