/*
 * Drives a Poly endpoint over one SSH shell: commands go out as text lines, and replies are read
 * by draining whatever output has arrived. The first command connects lazily, opens the shell
 * stream and discards the greeting line; later commands reuse that stream. Queries drain stale
 * output, send the command, wait 500 ms, drain again and search the text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.ExtensionMethods;

namespace DorviLia.Core.Integrations;

public class PolySSHClient : IDisposable
{
    private readonly ILogger<PolySSHClient> _logger;
    private SshClient _client;
    private ShellStream _shellStream;
    private readonly string _host;
    private Regex _connectedRegex = new Regex("dialstr\\[(.*)\\] state\\[connected\\]");

    public PolySSHClient(string host, string username, string password, ILogger<PolySSHClient> logger)
    {
        _logger = logger;
        _host = host.TrimStart("http://").TrimStart("https://");
        _client = new SshClient(_host, username, password);
    }

    public void Dispose()
    {
        Thread.Sleep(200);
        _shellStream?.Dispose();
        _client?.Dispose();
    }

    public string GetStdOut()
    {
        if (_shellStream == null)
        {
            return null;
        }

        var sb = new StringBuilder();
        while (true)
        {
            // A zero timeout returns null once no complete line is buffered, so this collects only
            // output that has already arrived and never blocks.
            var line = _shellStream.ReadLine(TimeSpan.Zero);
            if (line == null)
            {
                break;
            }
            sb.AppendLine(line);
        }
        return sb.ToString();
    }

    private void SendCommand(string command)
    {
        if (!_client.IsConnected)
        {
            // Connects on the first command, or again whenever the session is no longer connected.
            _client.Connect();
            _client.ErrorOccurred += (sender, args) =>
            {
                _logger.JalviviaError(args.Exception.Message);
            };

            // Opens an interactive shell with an 80x24 terminal and a 1024-byte buffer; after a
            // reconnect, the new stream replaces the old one.
            _shellStream = _client.CreateShellStream(string.Empty, 80, 24, 800, 600, 1024);
            _logger.JalviviaDebug("Connected to " + _host);
            // Waits for the first line and discards it, so it isn't taken for a reply.
            _shellStream.ReadLine();
        }

        _shellStream.WriteLine(command);
        _shellStream.Flush();
    }

    public async Task<bool?> GetIsMuted()
    {
        // Clears earlier output so only the answer to this query is searched.
        _ = GetStdOut();

        GetMuteState();

        // Fixed wait for the reply; if the answer arrives later, neither phrase is found and the
        // result is null.
        await Task.Delay(TimeSpan.FromMilliseconds(500));

        var s = GetStdOut();

        if (s.Contains("mute near on"))
        {
            return true;
        }

        if (s.Contains("mute near off"))
        {
            return false;
        }

        return null;
    }

    public async Task<string?> GetConnectedUri()
    {
        _ = GetStdOut(); //dump prev output

        GetCallState();
        await Task.Delay(TimeSpan.FromMilliseconds(500));
        string stdOut = GetStdOut();
        // Example: output containing dialstr[abc] state[connected] yields abc.
        Match match = _connectedRegex.Match(stdOut);
        if (match.Success)
        {
            return match.Groups[1].Value;
        }

        return null;
    }

    public void Call(string uri)
    {
        // Carriage returns and line feeds are removed so the URI stays on a single command line.
        SendCommand("dial manual auto " + uri?.Replace("\r", string.Empty).Replace("\n", string.Empty));
    }

    public void HangUp()
    {
        SendCommand("hangup all");
    }

    public void Mute()
    {
        SendCommand("mute near on");
    }

    public void Unmute()
    {
        SendCommand("mute near off");
    }

    public void GetMuteState()
    {
        SendCommand("mute near get");
    }

    public void CallStateRegister()
    {
        SendCommand("callstate register");
    }

    public void CallStateUnregister()
    {
        SendCommand("callstate unregister");
    }

    public void GetCallState()
    {
        SendCommand("getcallstate");
    }

    public void MuteRegister()
    {
        SendCommand("mute register");
    }

    public void MuteUnregister()
    {
        SendCommand("mute unregister");
    }
}
