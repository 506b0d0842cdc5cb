using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.Core.Models;
using Telerik.Blazor.Components;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;

namespace DorviLia.ConfigV2.Components.Utils;
[Authorize(Policy = "ConfigAccess")]
public partial class OptionsAndSelected<T> : OptionsAndSelectedBase<T> where T : IDatabaseModel{}
