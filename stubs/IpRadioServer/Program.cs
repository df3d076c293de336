// Stand-in for the IP radio servers, run as a console program:
//   IpRadioServer [--config-port N] [--radio-port N] [--data DIR]   (port 0 = any free port; listens on 127.0.0.1 only)
// Console commands: info <uid>, reprov <uid>, list, quit.
using System;
using System.IO;
using System.Threading;

namespace IpRadioServer
{
	static class Program
	{
		static void Main(string[] args)
		{
			int configPort = 8443, radioPort = 5061;
			string data = Path.Combine(AppContext.BaseDirectory, "data");
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--config-port": configPort = int.Parse(args[i + 1]); break;
					case "--radio-port": radioPort = int.Parse(args[i + 1]); break;
					case "--data": data = args[i + 1]; break;
					default: Console.WriteLine("usage: IpRadioServer [--config-port N] [--radio-port N] [--data DIR]"); return;
				}
			}

			var server = new Server(data, configPort, radioPort);
			server.Start();
			Console.WriteLine($"config https://127.0.0.1:{server.ConfigPort}");
			Console.WriteLine($"radio 127.0.0.1:{server.RadioPort}");
			Console.WriteLine($"data {Path.GetFullPath(data)}");

			while (true)
			{
				string line = Console.ReadLine();
				if (line == null)
				{
					Thread.Sleep(Timeout.Infinite);	// no console: serve until killed
				}
				string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 2 && (words[0] == "info" || words[0] == "reprov") && int.TryParse(words[1], out int uid))
				{
					Console.WriteLine($"{words[0]} sent to {server.SendRemoteControl(uid, words[0])} radio(s)");
				}
				else if (words.Length == 1 && words[0] == "list")
				{
					Console.WriteLine(string.Join(Environment.NewLine, server.List()));
				}
				else if (words.Length == 1 && words[0] == "quit")
				{
					break;
				}
				else if (words.Length > 0)
				{
					Console.WriteLine("commands: info <uid>, reprov <uid>, list, quit");
				}
			}
			server.Stop();
		}
	}
}
