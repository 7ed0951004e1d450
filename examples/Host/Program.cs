// The example host: dotnet run --project examples/Host [-- --app ID --registry HOST:PORT --http PORT --web]
// It runs frames until "quit" on standard input and prints what the GUI draws whenever that
// changes. Other commands: "click X Y", "visible true|false", "update".
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using UnityEngine;

public static class Program
{
	public static void Main(string[] args)
	{
		string app = "example-app", registry = "127.0.0.1:8088";
		int http = 8080;
		bool web = false;
		for (int i = 0; i < args.Length; i++) {
			switch (args[i]) {
				case "--app": app = args[++i]; break;
				case "--registry": registry = args[++i]; break;
				case "--http": http = int.Parse(args[++i]); break;
				case "--web": web = true; break;
			}
		}
		string[] host = registry.Split(':');
		HostScene.PointAt(host[0], int.Parse(host[1]), http);
		BMConnection connection = HostScene.Build(app);
		connection.ForceWebDetection = web;

		BlockingCollection<string> commands = new BlockingCollection<string>();
		new Thread(() => {
			string line;
			while ((line = Console.ReadLine()) != null)
				commands.Add(line.Trim());
			commands.Add("quit");
		}) { IsBackground = true }.Start();

		string screen = "";
		while (true) {
			string command;
			while (commands.TryTake(out command)) {
				string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (command == "quit") {
					EngineLoop.Quit();
					Environment.Exit(0);
				} else if (words.Length == 3 && words[0] == "click") {
					EngineLoop.Click(float.Parse(words[1]), float.Parse(words[2]));
				} else if (words.Length == 2 && words[0] == "visible") {
					connection.SetHostVisible(bool.Parse(words[1]));
				} else if (command == "update") {
					connection.UpdateRegistryDetails();
				}
			}
			EngineLoop.RunFrame();
			string drawn = Screen();
			if (drawn != screen) {
				screen = drawn;
				Console.WriteLine("--- screen ---\n" + screen);
			}
			Thread.Sleep(20);
		}
	}

	/// <summary>
	/// What the frame drew, without colours and positions, which change every frame of a fade.
	/// </summary>
	private static string Screen()
	{
		StringBuilder text = new StringBuilder();
		foreach (GUIRecord record in EngineLoop.LastFrame)
			text.Append(record.Kind + " " + (record.Text ?? "") + " " + (record.Texture ?? "") + "\n");
		return text.ToString();
	}
}
