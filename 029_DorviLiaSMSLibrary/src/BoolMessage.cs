/*
 * Pairs a success flag with a message so one return value can carry both an outcome and its
 * explanation.
 */
using Microsoft.Extensions.Logging;
using Polly;
using DorviLia.Core.Library.Log;
using DorviLia.SMS.Library.CalendarIntegration;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
    public class BoolMessage
    {
        public bool Result { get; set; }
        public string Message { get; set; }
    }
}
