/*
 * One row of the statistical data cache, holding a typed JSON payload and the bookkeeping of its
 * send attempts.
 */
using System;

namespace DorviLia.Appliance.Core.Library.Models.StatisticalData;
public class StatisticalData
{
  public DateTime Created { get; set; }
  /// <summary>
  /// Null until a send has been attempted, because the writer inserts NULL here.
  /// </summary>
  public DateTime? LastAttempt { get; set; }
  public int SendAttempts { get; set; }
  public string ErrorMessage { get; set; }
  public string DataType { get; set; }
  public string Payload { get; set; }
  public int Id { get; set; }
}
