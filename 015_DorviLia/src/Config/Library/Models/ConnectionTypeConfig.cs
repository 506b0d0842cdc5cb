/*
 * Payload wrapping one calendar connection type, whose nested object is marked with
 * ValidateObject.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Config.Library.Models.ViewModels;

namespace DorviLia.Config.Library.Models;

public class ConnectionTypeConfig : PayloadBase
{
    [ValidateObject]
    public CalendarConnectionTypeViewModel Connection { get; set; }
}
