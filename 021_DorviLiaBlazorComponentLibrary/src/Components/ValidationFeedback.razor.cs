/*
 * Holds the validation results the component renders; the list defaults to empty, not null.
 */
using Microsoft.AspNetCore.Components;
using System.ComponentModel.DataAnnotations;
using Telerik.SvgIcons;

namespace DorviLia.BlazorComponentLibrary.Components
{
    public partial class ValidationFeedback : ComponentBase
    {
        [Parameter]
        public List<ValidationResult> ValidationResults { get; set; } = new List<ValidationResult>();
    }
}
