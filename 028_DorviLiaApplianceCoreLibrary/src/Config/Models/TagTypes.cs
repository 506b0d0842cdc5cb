/*
 * Tag categories numbered 0 to 8 explicitly, so reordering members keeps their values. Custom is
 * the default.
 */
namespace DorviLia.Appliance.Core.Library.Config.Models
{
    public enum TagTypes
    {
        Custom = 0,
        Country = 1,
        Location = 2,
        Department = 3,
        Client = 4,
        RoomType = 5,
        Activity = 6,
        Equipment = 7,
        DeviceProperty = 8
    }
}
