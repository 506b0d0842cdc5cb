/*
 * Checks config entries and throws on the first invalid one. For each entry that has a value, the
 * config id chooses a model type. The JSON in Value is deserialized into it with Newtonsoft, and
 * every resulting object goes through AnnotatedClassValidator. Checks keyed on the entry's Type
 * string then run as well: select inputs, tag lists, text length caps and numeric parsing. The
 * only state is the injected database handler, which is used just to look up stored select
 * options.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Config.Library.Models.V2;
using Newtonsoft.Json;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Config.Library.Models.Connections;

namespace DorviLia.Config.Library.Utils
{
  using Config = DorviLia.Config.Library.Models.DatabaseModels.Config;
  using ConfigEnum = DorviLia.Appliance.Core.Library.Config.ConfigIds;

  public class ConfigValidator
  {
    /// <summary>
    /// Read only by ValidateSelectinput, to load the stored config whose SelectOptions a submitted
    /// value is compared with.
    /// </summary>
    private readonly IDbHandlerConfigV1 _dbHandler;
    public ConfigValidator(IDbHandlerConfigV1 dbHandler)
    {
      _dbHandler = dbHandler;
    }

    /// <summary>
    /// Validates the whole FullConfig with one annotation pass, apart from the per-entry path
    /// below.
    /// </summary>
    public void ValidateConfig2(FullConfig config)
    {
      AnnotatedClassValidator.ValidateObject(config);
    }

    //Will throw validation exception if it finds an error
    //Business Logic for if we accept saving or not

    public void ValidateConfig(List<Config> configs)
    {

      // Entries without a value are skipped, so an empty list passes. A direct throw ends the
      // call, and later entries are not checked.
      foreach (var config in configs)
      {
        if (config.HasValue)
        {
          // In this chain at most one branch runs per entry, chosen by ConfigId.
          if (config.ConfigId == (int)ConfigEnum.Connections)
          {
            // GetConnections throws a plain Exception, not a ValidationException, if the JSON
            // holds an unlisted connection type. That happens before any annotation check.
            var connections = ConnectionsHelper.GetConnections(config.Value);
            foreach (var conn in connections)
            {
              AnnotatedClassValidator.ValidateObject(conn);
            }
          }
          else if (config.ConfigId == (int)ConfigEnum.Rooms)
          {
            var roomsViewModel = JsonConvert.DeserializeObject<List<RoomsViewModel>>(config.Value);
            // A Value of JSON null deserializes to a null list, and nothing is validated.
            if (roomsViewModel != null)
            {
              foreach (var room in roomsViewModel)
              {
                AnnotatedClassValidator.ValidateObject(room);
              }
            }
          }
          else if (config.ConfigId == (int)ConfigEnum.SynergylessAccess)
          {
            var synergyLessAccess = JsonConvert.DeserializeObject<AuthTypeInformation>(config.Value);
            AnnotatedClassValidator.ValidateObject(synergyLessAccess);
          }
          else if (config.ConfigId == 104)
          {
            var nginxCertificateViewModel = JsonConvert.DeserializeObject<NginxCertificateViewModel>(config.Value);
            AnnotatedClassValidator.ValidateObject(nginxCertificateViewModel);
          }
          else if (config.ConfigId == (int)ConfigEnum.MatchingRules)
          {
            var matchingRules = JsonConvert.DeserializeObject<List<MatchingRule>>(config.Value);
            if (matchingRules != null)
            {
              foreach (var mr in matchingRules)
              {
                AnnotatedClassValidator.ValidateObject(mr);
              }
            }
          }
          else if (config.ConfigId == (int)ConfigEnum.VideoSystems)
          {
            var videoSystems = JsonConvert.DeserializeObject<List<DorviLia.Appliance.Core.Library.Config.Models.VideoSystem.VideoSystemViewModel>>(config.Value);
            if (videoSystems != null)
            {
              foreach (var vs in videoSystems)
              {
                AnnotatedClassValidator.ValidateObject(vs);
              }
            }
          }
          else if (config.ConfigId == (int)ConfigEnum.SynergylessAccess)
          {
            ValidateTaginput(config);
          }

          // These Type checks are separate ifs, so they also run after a ConfigId branch has
          // matched. Type is lowercased here, so "Tags" and "tags" both match.
          if (config.Type.ToLower() == "selectinput" && config.HasValue)
          {
            ValidateSelectinput(config);
          }
          if (config.Type.ToLower() == "tags" && config.HasValue)
          {
            ValidateTaginput(config);
          }

          // From here the ConfigId checks sit outside the else-if chain. They run regardless of
          // which earlier branch matched.
          if (config.ConfigId == (int)ConfigEnum.VmrPool && config.HasValue)
          {
            var vmrPool = JsonConvert.DeserializeObject<List<VmrPoolViewModel>>(config.Value);
            if (vmrPool != null)
            {
              foreach (var vp in vmrPool)
              {
                AnnotatedClassValidator.ValidateObject(vp);
              }
            }
          }
          if (config.ConfigId == (int)ConfigEnum.SotDebookingPolicies && config.HasValue)
          {
            var SotDebookingPolicy = JsonConvert.DeserializeObject<List<SotDebookingPolicyViewModel>>(config.Value);
            if (SotDebookingPolicy != null)
            {
              foreach (var sotDeBookingPolicyViewModel in SotDebookingPolicy)
              {
                AnnotatedClassValidator.ValidateObject(sotDeBookingPolicyViewModel);
              }
            }
          }
          if (config.ConfigId == (int)ConfigEnum.License && config.HasValue)
          {
            var licenseViewModel = JsonConvert.DeserializeObject<SynergyLicenseViewModel>(config.Value);
            AnnotatedClassValidator.ValidateObject(licenseViewModel);
          }
          if (config.ConfigId == (int)ConfigEnum.feedGroups && config.HasValue)
          {
            var feedGroups = JsonConvert.DeserializeObject<List<IdAndName>>(config.Value);
            if (feedGroups != null)
            {
              foreach (var fg in feedGroups)
              {
                AnnotatedClassValidator.ValidateObject(fg);
              }
            }
          }

          // Type is matched case-sensitively against these lowercase names. The limit counts the
          // raw Value, quotes included. For example, a 300-character "textinput" value throws,
          // while the same text as "multilinetextinput" passes under 16384.
          ValidateTextInputLength(config, new string[] { "textinput", "number", "password", "filtereddomains" }, 256);
          ValidateTextInputLength(config, new string[] { "multilinetextinput", "htmleditor" }, 16384);

          if (config.Type == "number")
          {
            // Stored values can be JSON-quoted, so the surrounding quote characters are stripped
            // first: "\"12.5\"" parses as 12.5. Invariant culture makes '.' the decimal separator
            // whatever the server culture is.
            if (float.TryParse(config.Value.Trim('"'), NumberFormatInfo.InvariantInfo, out var value) == false)
            {
              throw new ValidationException($"Validation failed on {config.Label}");
            }
          }
        }
      }
    }

    /// <summary>
    /// Ids listed in SelectInputWeWantToValidate get a numeric range check. Every other select
    /// input is compared with the options of its stored config.
    /// </summary>
    private void ValidateSelectinput(Config config)
    {
      if (!config.HasValue) { return; }

      // This parse rejects non-JSON text, because Newtonsoft throws on it. A JSON null result
      // skips both checks.
      var obj = JsonConvert.DeserializeObject(config.Value);
      if (obj != null)
      {
        if (SelectInputWeWantToValidate(config))
        {
          int.TryParse(config.Value, out int val);
          // The accepted range is 0 to 10 inclusive: "7" passes and "12" throws.
          if (val > 10 || val < 0)
          {
            throw new ValidationException($"Validation failed on {config.Label}.");
          }
        }
        else
        {
          // Blocks on the asynchronous lookup through .Result.
          var dbConfig = _dbHandler.GetConfig(config.ConfigId).Result;
          var value = obj.ToString() ?? string.Empty;
          if (string.IsNullOrEmpty(value) && dbConfig != null && !dbConfig.SelectOptions.Contains(value))
          {
            throw new ValidationException($"Validation failed on {config.Label}. ");
          }
        }
      }
    }

    /// <summary>
    /// Config ids whose select-input values are checked as numbers in range rather than against
    /// stored options.
    /// </summary>
    private static bool SelectInputWeWantToValidate(Config config)
    {
      if (config.ConfigId == (int)ConfigEnum.RemoteMalwareReportingThreshold) { return true; }
      if (config.ConfigId == (int)ConfigEnum.LocalMalwareReportingThreshold) { return true; }
      if (config.ConfigId == (int)ConfigEnum.DataErasureRetentionPeriodMonths) { return true; }
      if (config.ConfigId == (int)ConfigEnum.FullLdapSyncFrequencyInHours) { return true; }
      return false;
    }

    /// <summary>
    /// Each element is deserialized as a Tag and annotation-validated. A JSON null list passes with
    /// no checks.
    /// </summary>
    private void ValidateTaginput(Config config)
    {
      var tags = JsonConvert.DeserializeObject<List<Tag>>(config.Value);
      if (tags != null)
      {
        foreach (var t in tags)
        {
          AnnotatedClassValidator.ValidateObject(t);
        }
      }
    }

    /// <summary>
    /// One helper serves several type groups, each with its own cap. Length counts UTF-16
    /// characters of Value.
    /// </summary>
    private void ValidateTextInputLength(Config config, string[] configTypes, int maxLength)
    {
      if (configTypes.Contains(config.Type) && config.HasValue && config.Value.Length > maxLength)
      {
        throw new ValidationException($"Validation failed {config.Label}.");
      }
    }
  }
}
