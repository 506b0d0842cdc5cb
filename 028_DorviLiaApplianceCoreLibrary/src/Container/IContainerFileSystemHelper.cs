/*
 * Pairs existence checks with loaders for a container version file and an env file, and exposes
 * both paths. Env entries load into a list, which permits duplicate keys.
 */
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Container
{
    public interface IContainerFileSystemHelper
    {
        bool ContainerVersionFileExists();
        string LoadContainerVersionFile();

        bool ContainerEnvsFileExists();
        List<KeyValuePair<string, string>> LoadEnvsFileKeyValuePairs();

        string ContainerVersionFilePath { get; }
        string EnvsFilePath { get; }
    }
}
