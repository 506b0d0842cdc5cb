/*
 * Defines the string keys that name endpoint and calendar health-check results, all as lowercase
 * snake_case text that differs from the field names.
 */
namespace DorviLia.Appliance.Core.Library.Keys
{
    public static class EndpointHealthCheckKeys
    {
		public static string ConnectivitySuccess = "endpoint_connectivity_success";
        public static string AuthorisationSuccess = "endpoint_authorisation_success";
        public static string TlsVerifyOn = "endpoint_tlsverifyon";
        public static string HttpFeedbackSuccess = "endpoint_httpfeedback_success";
        public static string CameraSuccess = "endpoint_camera_success";
        public static string ProvisioningSuccess = "endpoint_provisioning_success";

        /// <summary>
        /// This second group drops the endpoint_ prefix and covers calendar connection and
        /// subscription, OBTP, the event subscriber and EWS authorisation.
        /// </summary>
        public static string CalendarConnectionSuccess = "calendar_connection_success";
        public static string CalendarSubscriptionSuccess = "calendar_subscription_success";
        public static string ObtpSuccess = "obtp_success";
        public static string EventSubscriberSuccess = "event_subscriber_success";
        public static string EwsAuthSuccess = "ews_auth_success";

    }
}
