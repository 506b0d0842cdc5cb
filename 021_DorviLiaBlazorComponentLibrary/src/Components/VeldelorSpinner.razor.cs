using Microsoft.AspNetCore.Components;

namespace DorviLia.BlazorComponentLibrary.Components
{
    public partial class VeldelorSpinner : ComponentBase
    {
    }
}
