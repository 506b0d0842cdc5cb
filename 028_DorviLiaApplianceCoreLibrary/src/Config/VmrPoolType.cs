/*
 * Pool kinds are 1 and 2. No member is 0, so default(VmrPoolType) has no name.
 */
namespace DorviLia.Appliance.Core.Library.Config
{
    public enum VmrPoolType
    {
        ONE_TIME_VMR = 1,

        PRE_PROVISIONED_VMR = 2
    }
}
