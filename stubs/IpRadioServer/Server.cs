// Stand-in for the IP radio servers: the configuration server (HTTPS, ConfigServer.cs) and the radio server
// (TLS over TCP, RadioServer.cs) in one process, sharing the users of the data folder and the tokens issued.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace IpRadioServer
{
	public partial class Server
	{
		public class User
		{
			public string Id, Password;
			public int Uid;
		}

		readonly string dataDir;
		readonly Dictionary<string, User> users = new Dictionary<string, User>();
		readonly ConcurrentDictionary<string, User> tokens = new ConcurrentDictionary<string, User>();
		readonly X509Certificate2 certificate;
		TcpListener configListener, radioListener;

		public int ConfigPort { get; private set; }
		public int RadioPort { get; private set; }
		public Action<string> Log = Console.WriteLine;

		public Server(string dataDir, int configPort = 0, int radioPort = 0)
		{
			this.dataDir = dataDir;
			ConfigPort = configPort;
			RadioPort = radioPort;
			foreach (var line in File.ReadAllLines(Path.Combine(dataDir, "users.csv")))
			{
				var cols = line.Split(',');
				if (cols.Length >= 3 && int.TryParse(cols[2], out int uid))
				{
					users[cols[0]] = new User { Id = cols[0], Password = cols[1], Uid = uid };
				}
			}
			certificate = X509Certificate2.CreateFromPem(Resource("server.crt"), Resource("server.key"));
		}

		static string Resource(string name)
		{
			using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("IpRadioServer." + name)))
			{
				return reader.ReadToEnd();
			}
		}

		public void Start()
		{
			configListener = Listen(ConfigPort, HandleHttp);
			ConfigPort = ((IPEndPoint)configListener.LocalEndpoint).Port;
			radioListener = Listen(RadioPort, HandleRadio);
			RadioPort = ((IPEndPoint)radioListener.LocalEndpoint).Port;
		}

		public void Stop()
		{
			configListener?.Stop();
			radioListener?.Stop();
			foreach (var conn in connections.Keys)
			{
				conn.Close();
			}
		}

		TcpListener Listen(int port, Action<SslStream> handler)
		{
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Task.Run(async () =>
			{
				while (true)
				{
					TcpClient client;
					try
					{
						client = await listener.AcceptTcpClientAsync();
					}
					catch (Exception)
					{
						return;	// stopped
					}
					_ = Task.Run(() =>
					{
						using (client)
						using (var ssl = new SslStream(client.GetStream(), false))
						{
							try
							{
								client.NoDelay = true;
								ssl.AuthenticateAsServer(certificate);
								handler(ssl);
							}
							catch (Exception ex)
							{
								Log("connection closed: " + ex.Message);
							}
						}
					});
				}
			});
			return listener;
		}

		User FindToken(string token)
		{
			return token != null && tokens.TryGetValue(token, out User user) ? user : null;
		}
	}
}
