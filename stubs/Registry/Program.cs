// Starts the registry stand-in: dotnet run --project stubs/Registry [-- --tcp 8088 --http 8080]
using System;
using System.Threading;

public static class Program
{
	public static void Main(string[] args)
	{
		int tcp = 8088, http = 8080;
		for (int i = 0; i + 1 < args.Length; i += 2) {
			if (args[i] == "--tcp") tcp = int.Parse(args[i + 1]);
			if (args[i] == "--http") http = int.Parse(args[i + 1]);
		}
		RegistryServer server = new RegistryServer(tcp, http);
		Console.WriteLine("registry on 127.0.0.1: TCP " + server.TcpPort + ", HTTP " + server.HttpPort);
		Thread.Sleep(Timeout.Infinite);
	}
}
