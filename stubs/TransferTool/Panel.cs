// Stand-in for the panels that TransferTool.exe commands: the state of each panel in Panels.txt, kept in a folder.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace TransferToolLib
{
	internal class Panel
	{
		private const string ManifestName = "backup.ini";
		private const string DataFolder = "data/";

		private Panel(string host, string deviceType, string imageVersion, string name)
		{
			Host = host;
			DeviceType = deviceType;
			Name = name;
			Folder = Path.Combine(StateRoot, string.Concat(host.Split(Path.GetInvalidFileNameChars())));
			Directory.CreateDirectory(ProjectFolder);
			this.imageVersion = imageVersion;
		}

		private readonly string imageVersion;

		public static string SettingsFile => Environment.GetEnvironmentVariable("TRANSFERTOOL_PANELS")
			?? Path.Combine(Path.GetDirectoryName(typeof(Panel).Assembly.Location), "Panels.txt");

		public static string StateRoot => Environment.GetEnvironmentVariable("TRANSFERTOOL_STATE")
			?? Path.Combine(Path.GetTempPath(), "TransferToolPanels");

		public string Host { get; }

		public string DeviceType { get; }

		public string Name { get; }

		public string Folder { get; }

		public string ProjectFolder => Path.Combine(Folder, "project");

		/// <summary>The panel listed for the host, null when no panel answers there.</summary>
		public static Panel Find(string host)
		{
			if (string.IsNullOrWhiteSpace(host) || !File.Exists(SettingsFile))
			{
				return null;
			}
			foreach (string line in File.ReadAllLines(SettingsFile))
			{
				string[] fields = line.Split(';');
				if (!line.StartsWith('#') && fields.Length >= 4 && fields[0].Trim().Equals(host.Trim(), StringComparison.OrdinalIgnoreCase))
				{
					return new Panel(fields[0].Trim(), fields[1].Trim(), fields[2].Trim(), fields[3].Trim());
				}
			}
			return null;
		}

		public string ImageVersion
		{
			get { return Read("image", imageVersion); }
			set { Write("image", value); }
		}

		/// <summary>Seconds since 1970 (UTC) on the panel's clock, which runs on from the time it was set.</summary>
		public long Clock
		{
			// Only an offset from this computer's UTC clock is stored, so changing the computer's
			// clock moves the reported panel time too, which a separate device's clock would not
			// follow.
			get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds() + long.Parse(Read("clock", "0")); }
			set { Write("clock", (value - DateTimeOffset.UtcNow.ToUnixTimeSeconds()).ToString()); }
		}

		public bool NetworkDiscovery
		{
			get { return Read("discovery", "0") == "1"; }
			set { Write("discovery", value ? "1" : "0"); }
		}

		public bool HasPassword => File.Exists(Path.Combine(Folder, "password"));

		public void SetPassword(string password)
		{
			if (string.IsNullOrEmpty(password))
			{
				File.Delete(Path.Combine(Folder, "password"));
			}
			else
			{
				Write("password", Hash(password));
			}
		}

		public bool CheckPassword(string password)
		{
			return password != null && Read("password", null) == Hash(password);
		}

		public string BootScreen => Directory.GetFiles(Folder, "bootscreen.*").FirstOrDefault();

		public void SetBootScreen(string file)
		{
			ResetBootScreen();
			File.Copy(file, Path.Combine(Folder, "bootscreen." + Path.GetFileName(file)));
		}

		public void ResetBootScreen()
		{
			foreach (string file in Directory.GetFiles(Folder, "bootscreen.*"))
			{
				File.Delete(file);
			}
		}

		public string ProjectName
		{
			get { return Read("projectname", string.Empty); }
			set { Write("projectname", value); }
		}

		/// <summary>Writes the panel's data (project files) with a manifest into a backup archive.</summary>
		public void WriteBackup(string file, string backupType)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
			using (ZipArchive archive = ZipFile.Open(file, ZipArchiveMode.Create))
			{
				ZipArchiveEntry manifest = archive.CreateEntry(ManifestName);
				using (StreamWriter writer = new StreamWriter(manifest.Open()))
				{
					writer.WriteLine("DeviceType=" + DeviceType);
					writer.WriteLine("ImageVersion=" + ImageVersion);
					writer.WriteLine("BackupType=" + backupType);
					writer.WriteLine("Project=" + ProjectName);
					writer.WriteLine("Created=" + DateTime.UtcNow.ToString("u"));
				}
				foreach (string data in Directory.GetFiles(ProjectFolder))
				{
					archive.CreateEntryFromFile(data, DataFolder + Path.GetFileName(data));
				}
			}
		}

		/// <summary>Reads the manifest of a backup archive; null when the file is no backup archive.</summary>
		public static Dictionary<string, string> ReadBackupInfo(string file)
		{
			try
			{
				using (ZipArchive archive = ZipFile.OpenRead(file))
				{
					ZipArchiveEntry manifest = archive.GetEntry(ManifestName);
					if (manifest == null)
					{
						return null;
					}
					using (StreamReader reader = new StreamReader(manifest.Open()))
					{
						return ReadKeys(reader);
					}
				}
			}
			catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
			{
				return null;
			}
		}

		/// <summary>Replaces the panel's data by the data of a backup archive.</summary>
		public void Restore(string file, Dictionary<string, string> info)
		{
			Directory.Delete(ProjectFolder, true);
			Directory.CreateDirectory(ProjectFolder);
			using (ZipArchive archive = ZipFile.OpenRead(file))
			{
				foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.FullName.StartsWith(DataFolder) && e.Name.Length > 0))
				{
					entry.ExtractToFile(Path.Combine(ProjectFolder, entry.Name));
				}
			}
			ProjectName = info.GetValueOrDefault("Project", string.Empty);
		}

		/// <summary>The "Key=Value" lines at the top of a text (an OS image's header, a manifest).</summary>
		public static Dictionary<string, string> ReadKeys(TextReader reader)
		{
			Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (string line = reader.ReadLine(); line != null && line.IndexOf('=') > 0; line = reader.ReadLine())
			{
				keys[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
			}
			return keys;
		}

		private static string Hash(string password)
		{
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
		}

		private string Read(string name, string defaultValue)
		{
			string file = Path.Combine(Folder, name);
			return File.Exists(file) ? File.ReadAllText(file) : defaultValue;
		}

		private void Write(string name, string value)
		{
			File.WriteAllText(Path.Combine(Folder, name), value);
		}
	}
}
