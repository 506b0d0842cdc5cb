/*
 * Three independent boolean switches that callers read and set directly.
 */
namespace DorviLia.ConfigV2.Utils;

public class ClickToJoinOptions {
	public bool CiscoWebex { get; set; }
	public bool Poly { get; set; }
	public bool CiscoOnPrem { get; set; }
}
