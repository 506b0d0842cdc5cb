/*
 * One row of the config query. Dapper maps its columns onto these public fields by name.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;

namespace DorviLia.Appliance.Core.Library.Config;

[DebuggerDisplay("{ConfigId} - {Label} - {Value}")]
public class ConfigurationSetting 
{
  public int ConfigId;
  public string Label = null!;
  public string? Value; // not nullable in db. but the default value can be ""

  /// <summary>
  /// False for null, for empty, and for a value of exactly two double-quote characters, which
  /// GetConfig's query also treats as unset.
  /// </summary>
  public bool HasValue => !string.IsNullOrEmpty(this.Value) && this.Value != "\"\"";
  public ApplicationTypes ApplicationId;
  public int ConfigurationSetId;
}
