using System.Net;

namespace DorviLia.FC.GatewayLauncher;

/// <summary>
/// This class is used to create a PAC file local server which allows FireFox to use the PAC file through http protocol. 
/// This allows us to enable FireFox to easily set the PAC file location through http://localhost:8082/proxy.pac
/// </summary>
public class PacFileLocalServer
{
	private readonly string _filePath;
	private readonly HttpListener _listener;
	private readonly string _url; // Local server URL
	public bool IsPacFileLocalServerRunning { get; private set; }

	/// <summary>
	/// URL of the local server that hosts the PAC file
	/// </summary>
	public string GetPacUrl()
	{
		return _url;
	}

	/// <summary>
	/// Creates a new instance of the PacFileLocalServer class.
	/// </summary>
	/// <param name="filePath">The local filepath to the PAC file."</param>
	/// <param name="port">The port to check Default = 8082"</param>
	public PacFileLocalServer(string filePath, int port = 8082)
	{
		_filePath = filePath;
		IsPacFileLocalServerRunning = false;
		_url = $"http://localhost:{port}/";
		_listener = new HttpListener();
		// HttpListener requires the trailing "/". Every path under the prefix gets the same PAC
		// file.
		_listener.Prefixes.Add(_url);
	}

	public void Start()
	{
		if (_listener == null)
		{
			return;
		}

		// Start throws if the port is taken or the prefix cannot be registered; the running flag
		// is set only after it succeeds.
		_listener.Start();
		IsPacFileLocalServerRunning = true;
		Task.Run(async () =>
		{
			while (true)
			{
				// After Stop, GetContextAsync throws, which is what ends this loop.
				var context = await _listener.GetContextAsync();
				var response = context.Response;

				// Existence is checked on every request, so a PAC file created or edited later is
				// served without a restart.
				if (!File.Exists(_filePath))
				{
					response.StatusCode = 500;
					response.StatusDescription = "PAC file does not exist";
					response.Close();
					continue;
				}

				await using (var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
				{
					var buffer = new byte[1024];
					int len;
					while ((len = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
					{
						await response.OutputStream.WriteAsync(buffer, 0, len);
					}
				}

				response.Close();
			}
		});
	}

	public void Stop()
	{
		_listener?.Stop();
		IsPacFileLocalServerRunning = false;
	}
}
