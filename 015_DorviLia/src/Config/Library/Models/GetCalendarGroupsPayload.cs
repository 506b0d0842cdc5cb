/*
 * Calendar group lookup request: a connection marked with ValidateObject and a search term limited
 * to 256 characters.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Config.Library.Models.ViewModels;

namespace DorviLia.Config.Library.Models;

public class GetCalendarGroupsPayload : PayloadBase
{
    [ValidateObject] public CalendarConnectionTypeViewModel Connection { get; set; }

    [StringLength(256)] public string SearchTerm { get; set; }
}
