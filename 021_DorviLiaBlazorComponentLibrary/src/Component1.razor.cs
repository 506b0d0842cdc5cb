using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using System.IO.Compression;

namespace DorviLia.BlazorComponentLibrary
{
    public partial class Component1 : ComponentBase
    {
    }
}
