// An SMTP sink: a TCP listener on loopback speaking enough SMTP for the programs' mail clients (EHLO/HELO, STARTTLS
// with the stand-in's certificate, AUTH LOGIN/PLAIN with any credentials, MAIL, RCPT, DATA, RSET, NOOP, QUIT). It
// delivers nothing: each message is written, with its envelope, as <mail-dir>/<time>-<n>.eml.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DorviLia.StandIns.Mail;

/// <summary>
/// ExecuteAsync accepts loopback connections and hands each one to Serve on its own task. Serve
/// reads command lines and keeps per-session envelope state (sender, recipients, authenticated
/// user), which MAIL, RSET, STARTTLS and a finished DATA reset. STARTTLS wraps the stream in an
/// SslStream and rebuilds the reader and writer on top of it. DATA collects lines up to a lone dot,
/// and Save prefixes X-Envelope headers. Save names the file from the UTC time and a counter
/// incremented with Interlocked, because sessions run concurrently.
/// </summary>
public record SmtpSinkOptions(int Port, string MailDir, X509Certificate2 Certificate);

public class SmtpSink : BackgroundService
{
    private readonly SmtpSinkOptions _options;
    private readonly ILogger<SmtpSink> _logger;
    private int _count;

    public SmtpSink(SmtpSinkOptions options, ILogger<SmtpSink> logger)
    {
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Directory.CreateDirectory(_options.MailDir);
        var listener = new TcpListener(IPAddress.Loopback, _options.Port);
        listener.Start();
        _logger.LogInformation("SMTP sink listening on 127.0.0.1:{Port}, writing messages to {Dir}", _options.Port, _options.MailDir);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stoppingToken);
                _ = Task.Run(() => Serve(client, stoppingToken), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task Serve(TcpClient client, CancellationToken cancellationToken)
    {
        using var _ = client;
        Stream stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.Latin1);
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        string? from = null, user = null;
        var recipients = new List<string>();
        await writer.WriteLineAsync("220 localhost DorviLia SMTP sink ready");
        try
        {
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                var verb = line.Split(' ', 2)[0].ToUpperInvariant();
                var argument = line.Length > verb.Length ? line[(verb.Length + 1)..].Trim() : "";
                switch (verb)
                {
                    case "EHLO":
                        await writer.WriteLineAsync("250-localhost");
                        await writer.WriteLineAsync("250-8BITMIME");
                        await writer.WriteLineAsync("250-AUTH LOGIN PLAIN");
                        await writer.WriteLineAsync(stream is SslStream ? "250 SMTPUTF8" : "250 STARTTLS");
                        break;
                    case "HELO":
                        await writer.WriteLineAsync("250 localhost");
                        break;
                    case "STARTTLS":
                        await writer.WriteLineAsync("220 Ready to start TLS");
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsServerAsync(_options.Certificate);
                        stream = ssl;
                        reader = new StreamReader(stream, Encoding.Latin1);
                        writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
                        from = null;
                        recipients.Clear();
                        break;
                    case "AUTH":
                        user = await Authenticate(argument, reader, writer, cancellationToken);
                        await writer.WriteLineAsync("235 Authentication succeeded");
                        break;
                    case "MAIL":
                        from = Address(argument);
                        recipients.Clear();
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "RCPT":
                        if (from == null)
                        {
                            await writer.WriteLineAsync("503 MAIL first");
                            break;
                        }

                        recipients.Add(Address(argument));
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "DATA":
                        if (recipients.Count == 0)
                        {
                            await writer.WriteLineAsync("503 RCPT first");
                            break;
                        }

                        await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                        var message = new StringBuilder();
                        while (await reader.ReadLineAsync(cancellationToken) is { } dataLine && dataLine != ".")
                        {
                            message.Append(dataLine.StartsWith("..") ? dataLine[1..] : dataLine).Append("\r\n");
                        }

                        var file = Save(from, recipients, user, message.ToString());
                        await writer.WriteLineAsync($"250 OK queued as {Path.GetFileName(file)}");
                        from = null;
                        recipients.Clear();
                        break;
                    case "RSET":
                        from = null;
                        recipients.Clear();
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "NOOP":
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "QUIT":
                        await writer.WriteLineAsync("221 Bye");
                        return;
                    default:
                        await writer.WriteLineAsync("502 Command not implemented");
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or System.Security.Authentication.AuthenticationException)
        {
            _logger.LogInformation("SMTP session ended: {Message}", ex.Message);
        }
    }

    /// <summary>Any credentials are taken; the user name is kept in the saved message's envelope.</summary>
    private static async Task<string> Authenticate(string argument, StreamReader reader, StreamWriter writer, CancellationToken cancellationToken)
    {
        var parts = argument.Split(' ', 2);
        if (parts[0].Equals("PLAIN", StringComparison.OrdinalIgnoreCase))
        {
            var response = parts.Length > 1 ? parts[1] : await Challenge("", reader, writer, cancellationToken);
            return Encoding.UTF8.GetString(Convert.FromBase64String(response)).Split('\0').Skip(1).FirstOrDefault() ?? "";
        }

        var userName = parts.Length > 1 ? parts[1] : await Challenge("VXNlcm5hbWU6", reader, writer, cancellationToken);
        await Challenge("UGFzc3dvcmQ6", reader, writer, cancellationToken);
        return Encoding.UTF8.GetString(Convert.FromBase64String(userName));
    }

    private static async Task<string> Challenge(string prompt, StreamReader reader, StreamWriter writer, CancellationToken cancellationToken)
    {
        await writer.WriteLineAsync("334 " + prompt);
        return await reader.ReadLineAsync(cancellationToken) ?? "";
    }

    private static string Address(string argument)
    {
        var start = argument.IndexOf('<');
        var end = argument.IndexOf('>');
        return start >= 0 && end > start ? argument[(start + 1)..end] : argument.Split(':', 2).Last().Trim();
    }

    private string Save(string from, List<string> recipients, string? user, string message)
    {
        var file = Path.Combine(_options.MailDir, $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Interlocked.Increment(ref _count)}.eml");
        var envelope = $"X-Envelope-From: {from}\r\n" + string.Concat(recipients.Select(r => $"X-Envelope-To: {r}\r\n")) + (user != null ? $"X-Authenticated-User: {user}\r\n" : "");
        File.WriteAllText(file, envelope + message, Encoding.Latin1);
        _logger.LogInformation("Kept message from {From} to {To} as {File}", from, string.Join(", ", recipients), file);
        return file;
    }
}
