/*
 * Plain data model that Newtonsoft.Json fills from, or writes to, an integration manifest
 * document. Each JsonProperty attribute pins the camelCase key, so renaming a C# property doesn't
 * change the wire format. It holds no logic; nested keys, webhook and customer data live in their
 * own types.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DorviLia.Core.Integrations;

public class IntegrationManifest
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("manifestVersion")]
    public int ManifestVersion { get; set; }

    [JsonProperty("scopes")]
    public List<string> Scopes { get; set; }

    [JsonProperty("xapiAccessKeys")]
    public XapiAccessKeys XapiAccessKeys { get; set; }

    [JsonProperty("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonProperty("updatedAt")]
    public DateTime UpdatedAt { get; set; }

    [JsonProperty("provisioningState")]
    public string ProvisioningState { get; set; }

    [JsonProperty("actionsUrl")]
    public string ActionsUrl { get; set; }

    [JsonProperty("webhook")]
    public WebexWebhook Webhook { get; set; }

    [JsonProperty("customer")]
    public WebexCustomer Customer { get; set; }
}
