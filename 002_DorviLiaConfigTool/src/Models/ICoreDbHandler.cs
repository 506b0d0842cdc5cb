/*
 * Declares core database access: listing services, reading video system IP records, and clearing
 * one video system's IP record by id.
 */
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using Dapper;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.Models;

namespace DorviLia.ConfigTool.Models
{
    public interface ICoreDbHandler {
        List<TelvaRoService> GetServices();
        List<VideoSystemIp> GetVideoSystemIps();
        void ClearVideoSystemIp( string videosystemid );
    }
}
