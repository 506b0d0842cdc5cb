/*
 * Logs an exception thrown by an action and answers with HTTP 500 carrying the exception message.
 * The attribute goes through TypeFilterAttribute, so the filter itself is built by dependency
 * injection together with its logger.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConferenceControl.Filters
{
    public class ErrorOnExceptionFilterAttribute : TypeFilterAttribute
    {
        public ErrorOnExceptionFilterAttribute() : base(typeof(ErrorOnException))
        {
        }
    }
    public class ErrorOnException : ExceptionFilterAttribute
    {
        private readonly ILogger _logger;

        public ErrorOnException(ILogger<ErrorOnException> logger)
        {
            _logger = logger;
        }

        public override void OnException(ExceptionContext context)
        {
            _logger.JalviviaError(context.Exception, context.Exception.Message);
            // Assigning Result makes MVC send this response in place of propagating the exception.
            context.Result = new InternalServerErrorObjectResult(context.Exception.Message);
        }
    }

    public class InternalServerErrorObjectResult : ObjectResult
    {
        public InternalServerErrorObjectResult(object error)
            : base(error)
        {
            StatusCode = 500;
        }
    }
}
