/*
 * Answers which appliance type and roles the current machine has, reading them through
 * AppliancetypeFilehandler and AppliancerolesFilehandler and keeping them in one static cache. The
 * first access creates the cache and reads both sources. Later accesses read again at most every
 * 10 seconds, and ForceImmediateRefresh lets the next access read at once. When
 * OverriddenApplianceType is set, it replaces the read type but leaves the roles as read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype;
using DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles;

namespace DorviLia.Appliance.Core.Library;

public class SystemHelper
{
    /// <summary>
    /// Filled lazily by Get_allRolesDefinedInTheEnum and then reused.
    /// </summary>
    static List<ApplianceroleEnum> _allRolesDefinedInTheEnum = null;
    static ApplianceTypeAndRolesClass CurrentAppliancetypeandroles = null;

    /// <summary>
    /// This will override the application type which is found in the "Misc" table
    /// </summary>
    public static ApplianceTypeEnum? OverriddenApplianceType { get; set; } = null;

    public static void ForceImmediateRefresh()
    {
        // Without a cache this creates one, which already reads fresh values; otherwise it only
        // clears the 10-second wait so that the next access reads again.
        if (CurrentAppliancetypeandroles == null)
        {
            CreateOrRefresh();
            return;
        }
        CurrentAppliancetypeandroles.MarkAsNeedrefresh();
    }

    public static bool HasTheRole(ApplianceroleEnum role)
    {
        return CollectionHaveTheRole(CurrentAppliance_ROLES.ToList(), role);
    }

    public static List<ApplianceroleEnum> Get_allRolesDefinedInTheEnum()
    {
        if (_allRolesDefinedInTheEnum == null)
        {
            _allRolesDefinedInTheEnum = Enum.GetValues(typeof(ApplianceroleEnum)).Cast<ApplianceroleEnum>().ToList();
        }
        return _allRolesDefinedInTheEnum;
    }

    public static bool CollectionHaveTheRole(List<ApplianceroleEnum> listOfroles, ApplianceroleEnum role)
    {
        // BASE gives true even for a null or empty list, and NO_ROLE gives false even when the
        // list contains it.
        if (role == ApplianceroleEnum.BASE) return true; // BASE matches all appliances
        if (role == ApplianceroleEnum.NO_ROLE) return false; // NO_ROLE never matches

        if (listOfroles?.Count > 0)
        {
            foreach (var r in listOfroles)
            {
                if (r == role) return true;
            }
        }
        return false;
    }
    public static ApplianceTypeEnum CurrentAppliance_TYPE
    {
        get
        {
            // An override skips CreateOrRefresh entirely, so no read happens for the type.
            if (OverriddenApplianceType != null)
            {
                return OverriddenApplianceType.Value;
            }

            CreateOrRefresh();
            return CurrentAppliancetypeandroles.Type;
        }
    }

    public static bool IsManagementserver
    {
        get
        {
            switch (CurrentAppliance_TYPE)
            {
                case ApplianceTypeEnum.MANAGEMENT_SUITE:
                case ApplianceTypeEnum.MANAGEMENT_CLOUD:
                case ApplianceTypeEnum.MANAGEMENT:
                    return true;
            }
            return false;
        }
    }

    public static List<ApplianceroleEnum> CurrentAppliance_ROLES
    {
        get
        {
            CreateOrRefresh();
            return CurrentAppliancetypeandroles.Roles;
        }
    }


    private static void CreateOrRefresh()
    {
        if (CurrentAppliancetypeandroles == null)
        {
            // The constructor reads both sources, so no time check is needed when the cache is
            // first created.
            CurrentAppliancetypeandroles = new ApplianceTypeAndRolesClass();
        }
        else
        {
            CurrentAppliancetypeandroles.Refresh_ifTimeForIt();
        }
    }

    public static string ApplianceTypeAndRoleDebugtext(ApplianceTypeEnum type, List<ApplianceroleEnum> roles)
    {
        if (roles == null)
        {
            roles = new List<ApplianceroleEnum>();
        }

        // For example, MANAGEMENT gives "TYPE: management." on the first line, and the roles line
        // is the lower-cased mapper text; a null list is treated as empty.
        return "TYPE: " + type.ToString().ToLower() + "." + Environment.NewLine
            + "ROLES: " + ApplianceroleMapper.Map_applianceroles2string(roles).ToLower() + "." + Environment.NewLine;
    }

    class ApplianceTypeAndRolesClass
    {
        public void MarkAsNeedrefresh()
        {
            // DateTime.MinValue is earlier than any UtcNow, so the next Refresh_ifTimeForIt reads
            // again.
            EarliestNextRefresh = DateTime.MinValue;
        }
        public ApplianceTypeAndRolesClass()
        {
            Appliancetypefilereader = new AppliancetypeFilehandler();
            Refresh();
        }
        public void Refresh_ifTimeForIt()
        {
            if (EarliestNextRefresh < DateTime.UtcNow)
            {
                // Only update configurations if it's time
                Refresh();
            }
        }
        private object FileLOCKER = new object();
        /// <summary>
        /// After a read at time t, accesses before t + 10 s return the cached values, because the
        /// next read is allowed only 10 seconds after this one.
        /// </summary>
        private void Refresh()
        {
            // The lock keeps two refreshes of this instance from reading at the same time.
            lock (FileLOCKER)
            {
                Type = Appliancetypefilereader.Read();
                Roles = AppliancerolesFilehandler.Read();
            }
            
            // Set next allowed refresh of configurations
            EarliestNextRefresh = DateTime.UtcNow.AddSeconds(10);
        }

        public ApplianceTypeEnum Type { get; set; }
        public List<ApplianceroleEnum> Roles { get; set; }

        DateTime EarliestNextRefresh;
        AppliancetypeFilehandler Appliancetypefilereader;
    }

}
