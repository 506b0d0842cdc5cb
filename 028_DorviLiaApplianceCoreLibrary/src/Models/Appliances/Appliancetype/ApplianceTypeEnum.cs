namespace DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype;

public enum ApplianceTypeEnum
{
    /// <summary>
    /// 0 is the default for an unassigned field, so no real type uses it.
    /// </summary>
    NOT_SET = 0,

    MANAGEMENT = 250,

    INACTIVE = 150,

    MANAGEMENT_SUITE = 200,

    MANAGEMENT_CLOUD = 210,

    MEDIA_NODE = 300,

    MANUAL_OVERRIDE = 9999, // reserved for overriding to action what is needed to meet the requirements of the user
}
