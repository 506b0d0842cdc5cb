/*
 * Exposes tenant-scoped gateway provisioning endpoints for single save, bulk save and delete. Each
 * endpoint reads the tenant id from HttpContext.Items["TenantId"], validates its input with
 * FluentValidation, and hands the work to dbHelper, recording an audit entry through auditLogger
 * when auditing is enabled. The bulk path validates every item and flags duplicate ids first. It
 * then saves all valid items in one database call and maps the stored rows back by gateway id, so
 * each input gets its own status in input order. In the single save and delete paths, an
 * AccessViolationException from the database helper is logged and rethrown with a generic message.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using DorviLia.Appliance.Core.Library.DateAndTime;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Library.Models;
using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.ProvisioningAPI.Helpers;
using DorviLia.FC.ProvisioningAPI.InputValidators;
using DorviLia.FC.ProvisioningAPI.Models.Provisioning.v3;

namespace DorviLia.FC.ProvisioningAPI.Controllers;

[Produces("application/json")]
[Route("api/provisioning")]
[ApiVersion("3.0")]
[ApiController]
[ServiceFilter(typeof(AuthorizeTenantIdAttribute))]
public class ProvisioningControllerV3(
    IProvisioningDbHelper dbHelper,
    IValidator<SaveGatewayBulkInputItemV3> bulksaveItemValidator,
    IValidator<SaveGatewayInputV3> saveValidator,
    IDeleteGatewayInputV3Validator deleteValidator,
    IPapiAuditHelper auditLogger,
    ILogger<ProvisioningControllerV3> logger)
    : ControllerBase
{
    /// <summary>
    /// Upper bound on batch size; a request with 1001 items is rejected before any database work.
    /// </summary>
    private const int _maxItemsAllowedInBulkSave = 1000;

    #region Public GW APIs

    [HttpPost("gateways/save")]
    public async Task<SaveGatewayOutputV3> SaveGateway([FromBody] SaveGatewayInputV3 inputData)
    {
        // ThrowOnFailures makes a failed "save" rule set raise ValidationException, which is not
        // caught below and so leaves the method before anything is stored.
        await saveValidator.ValidateAsync(inputData, options =>
        {
            options.IncludeRuleSets("save");
            options.ThrowOnFailures();
        });

        try
        {
            var gwCall = inputData.ToGatewayCall(HttpContext.Items["TenantId"]?.ToString());
            var gwSaveResult = await dbHelper.Save(gwCall);

            if (auditLogger.ShouldAudit)
            {
                var logString = typeof(ProvisioningControllerV3).FullName + ".SaveGateway";

                auditLogger.AuditSuccess(HttpContext, logString, null,
                    $"TenantId:{gwSaveResult.TenantId}, GatewayId:{inputData.GatewayId}");
            }

            return new SaveGatewayOutputV3
            {
                GatewayId = gwSaveResult.Id,
                CommonDialUri = gwSaveResult.CommonDialUri,
                EndpointDialUri = gwSaveResult.EndpointDialUri
            };
        }
        catch (AccessViolationException ex)
        {
            logger.JalviviaWarning(ex, ex.Message);
            // The caught exception's details go only to the log; the caller receives a generic
            // hint to check GatewayId and TenantId.
            throw new AccessViolationException("Access violation; Are you using correct GatewayId and TenantId?");
        }
    }

    [HttpPost("gateways/bulksave")]
    public async Task<List<SaveGatewayBulkOutputV3Item>> BulkSaveGateway(
        [FromBody] List<SaveGatewayBulkInputItemV3> inputData, CancellationToken ct)
    {
        if (inputData?.Count > _maxItemsAllowedInBulkSave)
            throw new ValidationException(
                $"Bulk operation cannot contain more than {_maxItemsAllowedInBulkSave} items, was called with {inputData?.Count} bulk items.");

        var startTimePreciseTicks = Stopwatch.GetTimestamp();

        var tenantId = HttpContext.Items["TenantId"]?.ToString();
        // The compact tenant id is looked up once for the whole batch and passed to the single
        // bulk Save call.
        var compactTenantId = await dbHelper.GetServiceProviderCompactTenantId(tenantId);

        var results = new List<SaveGatewayBulkOutputV3Item>();

        // Detect duplicates in input data
        var duplicateGatewayIds = inputData
            .Where(item => !string.IsNullOrWhiteSpace(item.GatewayId))
            .GroupBy(item => item.GatewayId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);


        // Validate and transform all items first
        var gatewayCallsToSave =
            new List<(SaveGatewayBulkInputItemV3 Input, GatewayCall GatewayCall, string? ValidationError)>();

        foreach (var inputItem in inputData)
        {
            // After cancellation, the remaining items are not added to the list, so they get no
            // result entry; items already collected are still saved.
            if (ct.IsCancellationRequested)
                break;

            string? validationError = null;

            // Validate input item
            try
            {
                await bulksaveItemValidator.ValidateAsync(inputItem, options =>
                {
                    options.IncludeRuleSets("bulksave");
                    options.ThrowOnFailures();
                });
            }
            catch (ValidationException ex)
            {
                logger.JalviviaWarning(ex.Message);
                validationError = ex.Message;
            }

            // Items with empty or whitespace ids are ignored by duplicate detection, and the
            // comparison is ordinal, so "gw1" and "GW1" are not duplicates. With ids A, A, B, both
            // A items get this error and only B reaches the save.
            if (duplicateGatewayIds.Contains(inputItem.GatewayId))
                validationError =
                    $"Gateway id {inputItem.GatewayId} occurs multiple times in the batch"; // Overrides other errors

            var gwCall = inputItem.ToGatewayCall(tenantId);
            gatewayCallsToSave.Add((inputItem, gwCall, validationError));

            validationError = null;
        }


        // Attempt to save all valid gateways in one operation
        var savedRows = new List<GatewayCall>();
        var saveFailed = false;
        try
        {
            // Only items without a validation error are sent, all in one call.
            savedRows = await dbHelper.Save(
                gatewayCallsToSave
                    .Where(x => string.IsNullOrEmpty(x.ValidationError))
                    .Select(x => x.GatewayCall)
                    .ToList(),
                compactTenantId);
        }
        catch (Exception ex)
        {
            // Failed saving some/all of all gateways, enumerate results with what validationerror we have (either null or error from above validation)
            saveFailed = true;
            logger.JalviviaWarning($"Failed with '{ex.Message}' when bulk saving gateways.");
            // If the save throws, every collected item gets a 500 status with the exception
            // message, including items that had already failed validation.
            results.AddRange(gatewayCallsToSave.Select(x => new SaveGatewayBulkOutputV3Item(x.Input)
            {
                StatusCode = HttpStatusCode.InternalServerError,
                StatusDescription = ex.Message
            }));
        }


        if (!saveFailed)
        {
            // Map results back to input items in exactly same order - prevents wrong mapping if database returns rows in different shaped order.
            var savedByGatewayId = savedRows.ToDictionary(x => x.Id);
            foreach (var (input, gatewayCall, validationError) in gatewayCallsToSave)
            {
                var outputItem = new SaveGatewayBulkOutputV3Item(input);
                results.Add(outputItem);

                if (!string.IsNullOrEmpty(validationError))
                {
                    outputItem.StatusCode = HttpStatusCode.BadRequest;
                    outputItem.StatusDescription = validationError;
                    continue;
                }


                // A valid item whose id is not among the returned rows is reported as an access
                // violation with 401.
                if (!savedByGatewayId.TryGetValue(gatewayCall.Id, out var gwSaveResult))
                {
                    outputItem.StatusCode = HttpStatusCode.Unauthorized;
                    outputItem.StatusDescription =
                        $"Access violation on {GetLogInfoItem(input)}; Are you using correct GatewayId and TenantId?";
                    continue;
                }

                outputItem.GatewayId = gwSaveResult.Id;
                outputItem.CommonDialUri = gwSaveResult.CommonDialUri;
                outputItem.EndpointDialUri = gwSaveResult.EndpointDialUri;
                outputItem.StatusCode = HttpStatusCode.OK;
            }
        }


        // Log
        if (auditLogger.ShouldAudit)
        {
            var logString = typeof(ProvisioningControllerV3).FullName + ".BulkSaveGateway";

            // The audit is recorded as a success even when some items failed; it records how many
            // result entries were produced.
            auditLogger.AuditSuccess(HttpContext, logString, null,
                $"TenantId:{tenantId}, numberOfBatchItems:{results.Count}");
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            var elapsedTimeTs = Stopwatch.GetElapsedTime(startTimePreciseTicks);
            // Only items with status OK count as handled. With 10 inputs and 7 OK, the message
            // shows FAILED:3, and items skipped by cancellation also count as failed.
            var numberOfHandledItems =
                results.Where(r => r.StatusCode == HttpStatusCode.OK).Count();
            if (ct.IsCancellationRequested)
                logger.JalviviaDebug(
                    $"BulkSaveGatewayV3 was CANCELLED after {DatetimeStringHelper.TimespantoCompact(elapsedTimeTs, true)}, completed {numberOfHandledItems} of {inputData.Count} items for TenantId:'{tenantId}'.");
            else
                logger.JalviviaDebug(
                    $"BulkSaveGatewayV3 handled in {DatetimeStringHelper.TimespantoCompact(elapsedTimeTs, true)}, {inputData.Count} items (FAILED:{inputData.Count - numberOfHandledItems}) for TenantId:'{tenantId}'.");
        }

        return results;
    }

    /// <summary>
    /// Builds the identifier text used in per-item access-violation messages.
    /// </summary>
    private string GetLogInfoItem(SaveGatewayBulkInputItemV3 item)
    {
        return $"BulkItemId:'{item.BulkItemId}', GatewayId:'{item.GatewayId}'";
    }

    [HttpDelete("gateways/delete")]
    public async Task DeleteGateway([FromBody] string gatewayId)
    {
        try
        {
            // The null check runs before the validator, so a null body is rejected with its own
            // message.
            if (gatewayId == null)
                throw new ValidationException("Validation failed: GatewayId cannot be null");

            await deleteValidator.ValidateAsync(gatewayId, options =>
            {
                options.ThrowOnFailures();
            });

            var tenantId = HttpContext.Items["TenantId"]?.ToString();
            // An AccessViolationException from the delete is caught below; validation errors
            // propagate unchanged.
            await dbHelper.TryDelete(tenantId, gatewayId);
        }
        catch (AccessViolationException ex)
        {
            logger.JalviviaWarning(ex.Message);
            throw new AccessViolationException("Access violation; Are you using correct GatewayId and TenantId?");
        }
    }

    #endregion
}
