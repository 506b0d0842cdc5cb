/*
 * Creates an IBridge from a given BridgeConfig.
 */
using DorviLia.ConferenceControl.Models.Config;

namespace DorviLia.ConferenceControl.Models.Bridge;

public interface IBridgeFactory
{
    IBridge CreateBridge(BridgeConfig config);
}
