/*
 * Defines a usage report upload: a list of key/value items, each with a value type name and a
 * modification time, answered by a status-only response.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace DorviLia.DalroTra.Models;

public class UsageReportRequest
{
    public List<UsageReportItem> UsageReports { get; set; } // hold usage report items from a machine
}

public record UsageReportItem(string Key, string Value, string Valuetype, DateTime Modified);

public class UsageReportResponse : APIResponseBase
{
}
