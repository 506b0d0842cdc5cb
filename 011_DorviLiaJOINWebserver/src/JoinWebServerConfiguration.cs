/*
 * Pairs settings with the user list derived from them in an immutable snapshot. The store swaps
 * whole snapshots at once, so readers never see settings from one version with users from another.
 */
using DorviLia.JOIN.Webserver.Auth;
using DorviLia.SMS.Library;
using System.Runtime.CompilerServices;

namespace DorviLia.JOIN.Webserver;

public sealed class JoinWebServerConfiguration
{
    public JoinWebServerConfiguration(ApplicationSettings settings)
    {
        Users = ConfigHelper.GetUsers(settings).AsReadOnly();
        Settings = settings;
    }

    public ApplicationSettings Settings { get; }
    public IReadOnlyList<EWSEmulatorUser> Users { get; }
}

public sealed class JoinWebServerConfigurationStore
{
    private JoinWebServerConfiguration _current;

    public JoinWebServerConfigurationStore(ApplicationSettings settings) => _current = new(settings);

    /// <summary>
    /// Lock-free: readers get the latest published reference, and Publish replaces it in one step.
    /// </summary>
    public JoinWebServerConfiguration Current => Volatile.Read(ref _current);

    internal void Publish(JoinWebServerConfiguration configuration) =>
        Interlocked.Exchange(ref _current, configuration);
}
