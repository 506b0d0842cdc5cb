/*
 * Common policy fields inherited by derived view models; only the label carries a validation limit
 * of 2048 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.ViewModels;

public class PolicyBase
{
    public string uniqueId { get; set; }

    [StringLength(2048)]
    public string label { get; set; }

    public int policyTypeId { get; set; }

    public bool isDefault { get; set; }

    public bool enabled { get; set; }
}
