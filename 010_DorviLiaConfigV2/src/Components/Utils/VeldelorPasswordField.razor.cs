using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library;
using System.Linq.Expressions;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Utils;
[Authorize(Policy = "ConfigAccess")]
public partial class VeldelorPasswordField : ComponentBase
{
    private string _internalPassword = null!;
    private const string _dummyValue = "********";
    [Parameter] public required string LabelText { get; set; }
    [Parameter] public string Password { get; set; } = string.Empty;
    [Parameter] public required Action<string> OnPasswordUpdate { get; set; }
    [Parameter] public required bool Editable { get; set; } = true;
    [Parameter] public Expression<Func<string>>? ValueExpression { get; set; }
    /// <summary>
    /// Existing passwords are never loaded into the field; the mask stands in for them.
    /// </summary>
    protected override void OnInitialized()
    {
        if(!string.IsNullOrEmpty(Password))
            _internalPassword = _dummyValue; // This is just a dummy value which is never saved on the database
    }
    /// <summary>
    /// Typing after the mask appends to it, so only the new part is kept, e.g. "********ab" keeps
    /// "ab".
    /// </summary>
    private void OnValueChange(string value)
    {
        // TO UPDATE PASSWORD - write the new password without the dummy value
        if(value.StartsWith(_dummyValue))
            value = value[_dummyValue.Length..];
        _internalPassword = value;
        // UPDATE BASE PASSWORD AND THEN THE OBJECT
        TriggerOnPasswordUpdate();
    }
    private void TriggerOnPasswordUpdate()
    {
        // An untouched mask is not reported, so the stored password stays.
        if(_internalPassword == _dummyValue)
            return;

        // A cleared field reports an empty string, unencrypted.
        OnPasswordUpdate(!string.IsNullOrEmpty(_internalPassword) ? EncryptionHelper.Encrypt(_internalPassword) : "");
    }
}
