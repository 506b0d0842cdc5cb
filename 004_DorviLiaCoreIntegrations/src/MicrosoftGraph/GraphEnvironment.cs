using System.ComponentModel;

namespace DorviLia.Core.Integrations.MicrosoftGraph;

/// <summary>
/// Represents the supported Microsoft cloud environments for Microsoft Graph API access.
/// </summary>
/// <remarks>Use these values to specify which Microsoft Graph endpoint should be used by an application based
/// on the organization's cloud deployment. Microsoft has multiple sovereign and non-sovereign clouds, each with
/// distinct Graph endpoints and compliance requirements.</remarks>
public enum GraphEnvironment {

    // https://graph.microsoft.com/v1.0
    [Description("Public/GCC")]
    GRAPH,

    // https://graph.microsoft.us/v1.0
    [Description("GCC High")]
    US_GOV_L4_GRAPH,
    
    // https://dod-graph.microsoft.us/v1.0
    [Description("GCC DoD")]
    US_GOV_L5_DOD_GRAPH
}
