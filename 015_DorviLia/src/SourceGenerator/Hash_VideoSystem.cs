/*
 * Copies the fields of several configuration and certificate model objects into readonly structs,
 * so each snapshot keeps the values as they were when it was built. Each constructor takes one
 * model object and copies its fields across. A null model leaves every field at its default. Most
 * string fields have null replaced by an empty string. Certificate results convert their
 * intermediate certificates into nested snapshot structs.
 */
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Models.JobSystem;

namespace DorviLia.SourceGenerator;

public readonly struct Hash_VideosystemMacros
{
    public readonly bool InRoomBooking;
    public readonly bool AutoDial;
    public readonly bool ConnectControl;
    public readonly bool JoinById;
    public readonly bool SipB2BUserAgent;
    public readonly bool DualScreens;
    public readonly bool ConnectDualScreenFeature;
    public readonly bool ConnectAlwaysDualScreenFeature;
    public readonly bool GoMacro;
    public readonly bool JoinByIdPwdTeams;
    public readonly bool JoinByIdPwdGoogle;
    public readonly bool JoinByIdPwdZoom;
    public Hash_VideosystemMacros(VideosystemMacros obj)
    {
        // On a null source the constructor returns early, so every flag stays false. This makes
        // the snapshot identical to one taken from an object with all flags off.
        if (obj is null)
            return;
        InRoomBooking = obj.InRoomBooking;
        AutoDial = obj.AutoDial;
        ConnectControl = obj.ConnectControl;
        JoinById = obj.JoinById;
        SipB2BUserAgent = obj.SipB2BUserAgent;
        DualScreens = obj.DualScreens;
        ConnectDualScreenFeature = obj.ConnectDualScreenFeature;
        ConnectAlwaysDualScreenFeature = obj.ConnectAlwaysDualScreenFeature;
        GoMacro = obj.GoMacro;
        JoinByIdPwdTeams = obj.JoinByIdPwdTeams;
        JoinByIdPwdGoogle = obj.JoinByIdPwdGoogle;
        JoinByIdPwdZoom = obj.JoinByIdPwdZoom;
    }
}
public readonly struct Hash_PolyOptions
{
    public readonly bool HasTouchPanel;
    public readonly bool UseSSH;
    public Hash_PolyOptions(PolyOptions obj)
    {
        if (obj is null)
            return;
        HasTouchPanel = obj.HasTouchPanel;
        UseSSH = obj.UseSSH;
    }
}
public readonly struct Hash_OneTimeVmrInfo
{
    public readonly int RangeStart;
    public readonly int RangeEnd;
    public readonly string? Prefix;
    public readonly string? Domain;
    public readonly bool GenerateHostPin;
    public readonly bool GenerateGuestPin;
    public readonly bool ShowParticipantLabels;
    public Hash_OneTimeVmrInfo(OneTimeVmrInfo obj)
    {
        if (obj is null)
            return;
        RangeStart = obj.RangeStart;
        RangeEnd = obj.RangeEnd;
        // A null Prefix or Domain becomes empty, so null and "" in the source give the same
        // snapshot. A null source object, however, leaves these fields null.
        Prefix = obj.Prefix ?? string.Empty;
        Domain = obj.Domain ?? string.Empty;
        GenerateHostPin = obj.GenerateHostPin;
        GenerateGuestPin = obj.GenerateGuestPin;
        ShowParticipantLabels = obj.ShowParticipantLabels;
    }
}
public readonly struct Hash_PreProvisionedVmr
{
    public readonly string? URI;
    public readonly string? NumericUri;
    public readonly string? HostPin;
    public readonly string? GuestPin;
    public Hash_PreProvisionedVmr(PreProvisionedVmr obj)
    {
        if (obj is null)
            return;
        // As in the other snapshots, null strings are replaced with empty strings, while a null
        // source object leaves all four fields null.
        URI = obj.URI ?? string.Empty;
        NumericUri = obj.NumericUri ?? string.Empty;   
        HostPin = obj.HostPin ?? string.Empty;
        GuestPin = obj.GuestPin ?? string.Empty;     
    }
}
public readonly struct Hash_VerifyCertificateResult
{
    public readonly string? Subject;
    public readonly List<string> AlternativeSubjectNames;
    public readonly string? Issuer;
    public readonly DateTime ValidFrom;
    public readonly DateTime ValidTo;
    public readonly List<Hash_CertificateInfo> IntermediateCertificates;
    public Hash_VerifyCertificateResult(VerifyCertificateResult obj)
    {
        if (obj is null)
            return;
        Subject = obj.Subject ?? string.Empty;
        // The list reference is assigned, not copied into a new list, so later changes to the
        // source list show through this snapshot.
        AlternativeSubjectNames = obj.AlternativeSubjectNames;
        Issuer = obj.Issuer ?? string.Empty;
        ValidFrom = obj.ValidFrom;
        ValidTo = obj.ValidTo;
        // A null certificate list stays null. Otherwise each entry becomes a Hash_CertificateInfo,
        // keeping its order.
        IntermediateCertificates = obj.IntermediateCertificates?.Select(x => new Hash_CertificateInfo(x)).ToList();
    }
}
public readonly struct Hash_CertificateInfo
{
    public readonly string? Subject;
    public readonly string? Issuer;
    public Hash_CertificateInfo(CertificateInfo obj)
    {
        // A null certificate leaves Subject and Issuer null, whereas null strings on a real
        // certificate become empty.
        if (obj is null)
            return;
        Subject = obj.Subject ?? string.Empty;
        Issuer = obj.Issuer ?? string.Empty;
    }
}
