/*
 * Builds a deterministic text fingerprint of a FullConfig: the config is copied into a tree of
 * readonly Hash_ structs, and that tree is serialized to JSON with Newtonsoft and hashed with
 * SHA-384. Each struct constructor copies the fields of its source object and turns null strings
 * into empty strings. A null source leaves the struct at its default values. Nested config objects
 * are wrapped in their own Hash_ structs, and collections are projected element by element. Only
 * the video system list and the join-by-id group list are sorted or filtered, so for the other
 * lists a change in source order changes the hash.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.DalroTra.Models;
using DorviLia.Config.Library.Models.ViewModels;

namespace DorviLia.SourceGenerator;

public static class HashExtensions
{
    /// <summary>
    /// The JSON is encoded as UTF-8 and hashed with SHA-384, which gives 48 bytes.
    /// Convert.ToHexString turns these into a 96-character uppercase hex string, so equal JSON
    /// always yields an equal string.
    /// </summary>
    public static string GetSelectiveHash(this FullConfig value)
    {
        var json = GetSelectiveHashJson(value);
        return Convert.ToHexString(SHA384.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Public fields of the Hash_ structs become JSON properties named exactly as the fields. This
    /// includes lowercase names such as manifestVersion, so renaming a field changes every hash.
    /// </summary>
    public static string GetSelectiveHashJson(this FullConfig value)
    {
        return JsonConvert.SerializeObject(new Hash_FullConfig(value));
    }
}

public readonly struct Hash_FullConfig
{
    public readonly List<Hash_GraphConnection>? GraphConnections;
    public readonly Hash_JoinByIdConfig JoinById;
    public readonly Hash_WebexManifestConnection WebexIntegration;
    public readonly Hash_GatewayCloudConnection GatewayCloudConnection;
    public readonly List<Hash_VideoSystemVM>? VideoSystems;
    public readonly Hash_OneButtonToPushConfig OneButtonToPushConfig;
    public readonly Hash_CalendarSyncConfig CalendarSync;
    public readonly Hash_ControlServiceConfig ControlService;
    public readonly Hash_CiscoVideoSystemsConfig CiscoVideoSystems;
    public readonly List<Hash_GoogleCalendarWithUserAccount>? GoogleConnections;
    public readonly List<Hash_EwsConnection>? EwsConnections;
    public readonly List<Hash_CiscoMeetingServerConnection>? CiscoMeetingServerConnections;
    public readonly List<Hash_VmrPoolViewModel>? VmrPools;
    public readonly List<Hash_EmailTemplate>? EmailTemplates;
    public readonly List<Hash_AdvancedconfigItem>? AdvancedKeys;
    public readonly Hash_NginxCertificateViewModel CertificateConfig;
    public readonly Hash_TeamsCertificateConfig TeamsCertificateConfig;
    public readonly Hash_NetworkProxyConfig NetworkProxy;
    public readonly Hash_ConferenceSettings ConferenceSettings;
    public readonly Hash_DialInConfig DialIn;
    public readonly string ExternalAddress;

    /// <summary>
    /// A null config returns before any assignment. Every field then keeps its default, so strings
    /// and lists serialize as null rather than as empty values.
    /// </summary>
    public Hash_FullConfig(FullConfig? obj)
    {
        if (obj == null) return;
        // A null source list stays null and serializes as null. An empty list serializes as [], so
        // the two produce different hashes.
        GraphConnections = obj.GraphConnections?.Select(x => new Hash_GraphConnection(x)).ToList();
        JoinById = new Hash_JoinByIdConfig(obj.JoinById);
        WebexIntegration = new Hash_WebexManifestConnection(obj.WebexIntegration);
        GatewayCloudConnection = new Hash_GatewayCloudConnection(obj.GatewayCloudConnection);
        // Disabled video systems are dropped before projection, so toggling one off changes the
        // hash just like removing it. Sorting by UniqueId makes the result independent of source
        // order. For example, ids B then A hash the same as A then B.
        VideoSystems = obj.VideoSystems?.Where(x => x.Enabled).Select(x => new Hash_VideoSystemVM(x)).OrderBy(x => x.UniqueId).ToList();
        OneButtonToPushConfig = new Hash_OneButtonToPushConfig(obj.OneButtonToPushConfig);
        CalendarSync = new Hash_CalendarSyncConfig(obj.CalendarSync);
        ControlService = new Hash_ControlServiceConfig(obj.ControlService);
        CiscoVideoSystems = new Hash_CiscoVideoSystemsConfig(obj.CiscoVideoSystems);
        GoogleConnections = obj.GoogleConnections?.Select(x => new Hash_GoogleCalendarWithUserAccount(x)).ToList();
        EwsConnections = obj.EwsConnections?.Select(x => new Hash_EwsConnection(x)).ToList();
        CiscoMeetingServerConnections = obj.CiscoMeetingServerConnections?.Select(x => new Hash_CiscoMeetingServerConnection(x)).ToList();
        VmrPools = obj.VmrPools?.Select(x => new Hash_VmrPoolViewModel(x)).ToList();
        EmailTemplates = obj.EmailTemplates?.Select(x => new Hash_EmailTemplate(x)).ToList();
        AdvancedKeys = obj.AdvancedKeys?.Select(x => new Hash_AdvancedconfigItem(x)).ToList();
        CertificateConfig = new Hash_NginxCertificateViewModel(obj.CertificateConfig);
        TeamsCertificateConfig = new Hash_TeamsCertificateConfig(obj.TeamsCertificateConfig);
        NetworkProxy = new Hash_NetworkProxyConfig(obj.NetworkProxy);
        ConferenceSettings = new Hash_ConferenceSettings(obj.ConferenceSettings);
        DialIn = new Hash_DialInConfig(obj.DialIn);
        // Unlike nested structs, ExternalAddress is normalized even when set directly. A null
        // value and an empty string therefore produce identical JSON here.
        ExternalAddress = obj.ExternalAddress ?? string.Empty;
    }
}

public readonly struct Hash_GraphConnection
{
    public readonly string ClientId;
    public readonly string TenantId;
    public readonly string ClientSecret;
    public readonly GraphEnvironment MicrosoftEnvironment;
    public readonly string Id;
    public readonly string Name;

    public Hash_GraphConnection(GraphConnection? obj)
    {
        // With a null connection the strings stay null. So a null list element serializes
        // differently from a connection whose properties are all empty.
        if (obj == null) return;
        ClientId = obj.ClientId ?? string.Empty;
        TenantId = obj.TenantId ?? string.Empty;
        ClientSecret = obj.ClientSecret ?? string.Empty;
        MicrosoftEnvironment = obj.MicrosoftEnvironment;
        Id = obj.Id ?? string.Empty;
        Name = obj.Name ?? string.Empty;
    }
}

public readonly struct Hash_JoinByIdConfig
{
    public readonly string GraphConnectionId;
    public readonly List<Hash_GraphGroupViewModel>? JoinByIdGroups;

    public Hash_JoinByIdConfig(JoinByIdConfig? obj)
    {
        if (obj == null) return;
        GraphConnectionId = obj.GraphConnectionId ?? string.Empty;
        // Groups are ordered by the Id of the projected view model. Reordering groups in the
        // source therefore leaves the hash unchanged, but duplicate Ids keep their source order,
        // because OrderBy is a stable sort.
        JoinByIdGroups = obj.JoinByIdGroups?.Select(x => new Hash_GraphGroupViewModel(x)).OrderBy(x => x.Id).ToList();
    }
}

public readonly struct Hash_WebexManifestConnection
{
    public readonly int manifestVersion;
    public readonly bool isFedramp;
    public readonly string ActivationCode;
    public readonly string webexClientId;
    public readonly string webexClientSecret;
    public readonly string refreshToken;
    public readonly string Id;
    public readonly string Name;
    public readonly ConnectionType ConnectionType;
    public readonly bool AllowMultiple;
    /// <summary>
    /// Connected stays a nullable bool, so null, false and true are three distinct hash inputs.
    /// </summary>
    public readonly bool? Connected;
    public readonly bool Enabled;
    public readonly List<APIIntegration>? ApiIntegration;

    public Hash_WebexManifestConnection(WebexManifestConnection? obj)
    {
        if (obj == null) return;
        manifestVersion = obj.manifestVersion;
        isFedramp = obj.isFedramp;
        ActivationCode = obj.ActivationCode ?? string.Empty;
        webexClientId = obj.webexClientId ?? string.Empty;
        webexClientSecret = obj.webexClientSecret ?? string.Empty;
        refreshToken = obj.refreshToken ?? string.Empty;
        Id = obj.Id ?? string.Empty;
        Name = obj.Name ?? string.Empty;
        ConnectionType = obj.ConnectionType;
        AllowMultiple = obj.AllowMultiple;
        Connected = obj.Connected;
        Enabled = obj.Enabled;
        // ApiIntegration is copied by reference without a Hash_ wrapper. Its JSON shape follows
        // whatever the APIIntegration type exposes to Newtonsoft.
        ApiIntegration = obj.ApiIntegration;
    }
}

public readonly struct Hash_GatewayCloudConnection
{
    public readonly string GatewayType;
    public readonly List<Hash_GatewayCloudUserDetail>? GatewayClouds;
    public readonly Hash_SynergyCloudSecurity GatewaySecurity;
    public readonly string Id;
    public readonly string Name;
    public readonly ConnectionType ConnectionType;
    public readonly bool AllowMultiple;
    public readonly bool? Connected;
    public readonly bool Enabled;
    public readonly List<APIIntegration>? ApiIntegration;

    public Hash_GatewayCloudConnection(GatewayCloudConnection? obj)
    {
        if (obj == null) return;
        GatewayType = obj.GatewayType ?? string.Empty;
        GatewayClouds = obj.GatewayClouds?.Select(x => new Hash_GatewayCloudUserDetail(x)).ToList();
        // The security settings are always wrapped, even when null, so the GatewaySecurity
        // property is always emitted as an object, with default field values when the source is
        // missing.
        GatewaySecurity = new Hash_SynergyCloudSecurity(obj.GatewaySecurity);
        Id = obj.Id ?? string.Empty;
        Name = obj.Name ?? string.Empty;
        ConnectionType = obj.ConnectionType;
        AllowMultiple = obj.AllowMultiple;
        Connected = obj.Connected;
        Enabled = obj.Enabled;
        ApiIntegration = obj.ApiIntegration;
    }
}
