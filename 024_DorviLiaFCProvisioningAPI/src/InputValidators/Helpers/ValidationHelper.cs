/*
 * Checks that the tenant id sent in a request matches the TenantId stored in HttpContext.Items,
 * and throws UnauthorizedAccessException when it does not.
 */
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using System;
using System.Security.Cryptography;

namespace DorviLia.FC.ProvisioningAPI.InputValidators.Helpers
{
    public static class ValidationHelper
    {
        public static void EnsureTenantIdInInputDataIsSameAsInToken(HttpContext http, string tenantIdFromInputData)
        {

            if (tenantIdFromInputData is null)
                throw new UnauthorizedAccessException("TenantId in input was null");

            // If the item is absent this is null and can never equal the non-null input, so the
            // call throws. The comparison is ordinal and case-sensitive, so "a1" against "A1"
            // fails.
            var tenantIdFromToken = http.Items["TenantId"]?.ToString();
            if (tenantIdFromToken != tenantIdFromInputData)
                throw new UnauthorizedAccessException($"TenantId in payload ('{tenantIdFromInputData}') must be the same as the authorized TenantId.");

        }
    }
}
