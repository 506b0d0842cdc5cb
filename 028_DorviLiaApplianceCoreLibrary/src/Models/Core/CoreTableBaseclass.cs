/*
 * Base type adding creation and update timestamps that only this assembly can set.
 */
namespace DorviLia.Appliance.Core.Library.Models.Core;

public class CoreTableBaseclass
{
    public DateTime? Created { get; internal set; }
    
    public DateTime? Updated { get; internal set; }
}
