// Starts the phone stand-in: dotnet run --project stubs/Controller [-- --app ID --name NAME --id ID
// --registry HOST:PORT --tcp PORT --udp PORT], then type commands (help lists them).
using System;

public static class Program
{
	public static void Main(string[] args)
	{
		string app = "example-app", name = "Phone", id = "phone" + new Random().Next(1000, 9999), registry = "127.0.0.1:8088";
		int tcp = 0, udp = 0;
		for (int i = 0; i + 1 < args.Length; i += 2) {
			switch (args[i]) {
				case "--app": app = args[i + 1]; break;
				case "--name": name = args[i + 1]; break;
				case "--id": id = args[i + 1]; break;
				case "--registry": registry = args[i + 1]; break;
				case "--tcp": tcp = int.Parse(args[i + 1]); break;
				case "--udp": udp = int.Parse(args[i + 1]); break;
			}
		}
		ControllerPhone phone = new ControllerPhone(name, id, tcp, udp);
		Console.WriteLine(name + " (" + id + ") on 127.0.0.1: TCP " + phone.TcpPort + ", UDP " + phone.UdpPort);
		string[] host = registry.Split(':');
		phone.Join(host[0], int.Parse(host[1]), app);
		string line;
		while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
			try {
				phone.Command(line);
			} catch (Exception e) {
				Console.WriteLine("error: " + e.Message);
			}
		}
		phone.Quit();
	}
}
