/*
 * Declares building one macro bundle from a set of video systems and a server URL.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorviLia.ConfigV2.Services;

public interface IMacroBundler
{
    Task<MacroBundleResult> CreateMacroBundle(IEnumerable<VideoSystemVM> videoSystems, string serverUrl);
}
