/*
 * Reads the two fixed root files, /container_version and /envs, behind IContainerFileSystemHelper,
 * so callers such as ContainerTools can use another implementation. The envs text is split on '='
 * into key/value pairs by KeyValuePairHelper. File.ReadAllText throws on a missing file, so check
 * the Exists methods before loading.
 */
using DorviLia.Appliance.Core.Library.Helpers.Collections;
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Container
{

    public class ContainerFileSystemHelper : IContainerFileSystemHelper
    {
        private const string _containerVersionFilePath = "/container_version";
        private const string _envsFilePath = "/envs";

        public string ContainerVersionFilePath => _containerVersionFilePath;
        public string EnvsFilePath => _envsFilePath;

        public bool ContainerVersionFileExists() => System.IO.File.Exists(_containerVersionFilePath);
        public string LoadContainerVersionFile() => System.IO.File.ReadAllText(_containerVersionFilePath);
        public bool ContainerEnvsFileExists() => System.IO.File.Exists(_envsFilePath);
        public List<KeyValuePair<string, string>> LoadEnvsFileKeyValuePairs() => KeyValuePairHelper.LoadKeyvaluedata_fromText(System.IO.File.ReadAllText(_envsFilePath), _envsFilePath, '=');

    }

}
