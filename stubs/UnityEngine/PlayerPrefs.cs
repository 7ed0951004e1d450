// Stand-in for the Unity engine API (UnityEngine): PlayerPrefs, kept as a JSON file so values survive a process restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static readonly object fileLock = new object();

		// The file is read on each get and rewritten on each set.
		public static string FilePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d-standin", "playerprefs.json");

		public static bool HasKey(string key)
		{
			lock (fileLock) {
				return Load().ContainsKey(key);
			}
		}

		public static string GetString(string key)
		{
			lock (fileLock) {
				string value;
				return Load().TryGetValue(key, out value) ? value : "";
			}
		}

		public static void SetString(string key, string value)
		{
			lock (fileLock) {
				Dictionary<string, string> prefs = Load();
				prefs[key] = value;
				string path = FilePath;
				string directory = Path.GetDirectoryName(Path.GetFullPath(path));
				Directory.CreateDirectory(directory);
				string temp = path + "." + Environment.ProcessId + ".tmp";
				File.WriteAllText(temp, JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true }));
				File.Move(temp, path, true);
			}
		}

		// A missing or unreadable file counts as empty.
		static Dictionary<string, string> Load()
		{
			try {
				if (!File.Exists(FilePath))
					return new Dictionary<string, string>();
				return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>();
			} catch (Exception e) when (e is JsonException || e is IOException) {
				return new Dictionary<string, string>();
			}
		}
	}
}
