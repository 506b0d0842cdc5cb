/*
 * Adds an int feedbackSlot, which is 0 when not set, and a serverUrl to EndpointConnectionTest.
 */
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models
{
    public class RegisterFeedbackSlot : EndpointConnectionTest
    {
        public int feedbackSlot { get; set; }
        public string serverUrl { get; set; }
    }
}
