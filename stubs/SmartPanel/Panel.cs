// Stand-in for the SMART panel's stored state (a device; see README): identity, settings and files in the data folder.
using System.IO.Compression;
using System.Text.Json;
using TransferClientLib;

namespace SmartPanel
{
	/// <summary>
	/// The panel's identity and the stand-in's own settings (panel.json).
	/// </summary>
	public class PanelConfig : DeviceInfo
	{
		public PanelConfig()
		{
			DeviceName = "Smart 700 IE V4";
			Vendor = "Siemens";
			Factory = "SMART panel stand-in";
			Serial = "SV-000000-SP000001";
			MLFB = "6AV0000-0SP00-0AX0";
			MACAddress = "02-00-00-00-00-01";
			ReleaseNumber = "4.0.1.0";
			BuildDate = "2024-01-01";
		}

		public string HWVersion { get; set; } = "4.0";

		/// <summary>Largest request body in bytes; larger uploads are answered with 413.</summary>
		public long MaxUploadSize { get; set; } = 512L * 1024 * 1024;

		/// <summary>Duration of each simulated install step in ms.</summary>
		public int StepDelay { get; set; } = 500;

		/// <summary>Seconds that login stays locked after three failures in a row.</summary>
		public int LockTime { get; set; } = 60;

		/// <summary>The WIFI networks that the station scan sees.</summary>
		public List<WifiNetwork> Networks { get; set; } = new List<WifiNetwork>
		{
			new WifiNetwork { ssid = "Workshop", signal = 80, encrypted = true, password = "workshop-wifi" },
			new WifiNetwork { ssid = "Guest", signal = 45 },
		};
	}

	public class WifiNetwork : STANetworkModel
	{
		public string password { get; set; }
	}

	/// <summary>
	/// The settings a panel keeps (settings.json).
	/// </summary>
	public class PanelSettings
	{
		public long ClockOffset { get; set; }
		public bool NetworkDiscovery { get; set; }
		/// <summary>SHA-512 hex of the password of the account "smart"; null: no account.</summary>
		public string AccountHash { get; set; }
		public string ConnectedSsid { get; set; }
		public WirelessModuleSetting Wireless { get; set; } = new WirelessModuleSetting { WirelessModule = "WIFI", WIFIMode = "STA", DHCPEnable = true };
		public VNCServerSetting Vnc { get; set; } = new VNCServerSetting { VNCServerPort = 5900, VNCReadOnly = true };
		public NTPSetting Ntp { get; set; } = new NTPSetting { NTPSyncInterval = 3600 };
	}

	public class Panel
	{
		public static readonly string[] DataTypes = { "recipes", "useradmin", "technicaldata" };
		public const string FullBackup = "fullbackup";
		private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { WriteIndented = true };

		public readonly string Folder;
		public PanelConfig Config;
		public PanelSettings Settings;
		/// <summary>The networks of the last scan.</summary>
		public List<WifiNetwork> Seen;
		public readonly HashSet<string> LoginIds = new HashSet<string>();
		public readonly HashSet<string> Sessions = new HashSet<string>();
		public int Failures;
		public DateTime LockedUntil;

		public Panel(string folder)
		{
			Folder = Path.GetFullPath(folder);
			Directory.CreateDirectory(Folder);
			Config = Load<PanelConfig>("panel.json") ?? new PanelConfig();
			Settings = Load<PanelSettings>("settings.json") ?? new PanelSettings();
			Seen = Config.Networks;
			SaveConfig();
			Save();
		}

		public string PackageFile => Path.Combine(Folder, "project.pkg");
		public string SourceFile => Path.Combine(Folder, "project.src");
		public string BootScreenFile => Path.Combine(Folder, "bootscreen.pcx");

		/// <summary>The panel clock in unix seconds (UTC).</summary>
		public long Clock => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Settings.ClockOffset;

		public T Load<T>(string name) where T : class
		{
			string path = Path.Combine(Folder, name);
			return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
		}

		public void SaveConfig() => File.WriteAllText(Path.Combine(Folder, "panel.json"), JsonSerializer.Serialize(Config, jsonOptions));

		public void Save() => File.WriteAllText(Path.Combine(Folder, "settings.json"), JsonSerializer.Serialize(Settings, jsonOptions));

		public string DataDir(string type) => Path.Combine(Folder, "data", type);

		public void Clear(string type)
		{
			if (Directory.Exists(DataDir(type)))
			{
				Directory.Delete(DataDir(type), true);
			}
		}

		/// <summary>
		/// Zip of the data files of a backup type (fullbackup: the installed project and all data).
		/// </summary>
		public byte[] Zip(string type)
		{
			var memory = new MemoryStream();
			using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
			{
				bool full = type == FullBackup;
				if (full && File.Exists(PackageFile))
				{
					zip.CreateEntryFromFile(PackageFile, "project.pkg");
				}
				foreach (string dataType in full ? DataTypes : new[] { type })
				{
					if (Directory.Exists(DataDir(dataType)))
					{
						foreach (string file in Directory.GetFiles(DataDir(dataType), "*", SearchOption.AllDirectories))
						{
							zip.CreateEntryFromFile(file, Path.GetRelativePath(Folder, file).Replace('\\', '/'));
						}
					}
				}
			}
			return memory.ToArray();
		}

		/// <summary>
		/// Replaces the data of a backup type by the matching entries of the zip.
		/// </summary>
		public void Unzip(string type, Stream stream)
		{
			using var zip = new ZipArchive(stream);
			bool full = type == FullBackup;
			foreach (string dataType in full ? DataTypes : new[] { type })
			{
				Clear(dataType);
			}
			if (full)
			{
				File.Delete(PackageFile);
			}
			foreach (ZipArchiveEntry entry in zip.Entries)
			{
				bool wanted = full ? entry.FullName == "project.pkg" || entry.FullName.StartsWith("data/") : entry.FullName.StartsWith($"data/{type}/");
				if (wanted && entry.Name.Length > 0)
				{
					string path = Path.Combine(Folder, entry.FullName);
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					entry.ExtractToFile(path, true);
				}
			}
		}

		/// <summary>
		/// Factory reset: removes project, source, data, boot screen and settings; the identity stays.
		/// </summary>
		public void Reset()
		{
			File.Delete(PackageFile);
			File.Delete(SourceFile);
			File.Delete(BootScreenFile);
			if (Directory.Exists(Path.Combine(Folder, "data")))
			{
				Directory.Delete(Path.Combine(Folder, "data"), true);
			}
			Settings = new PanelSettings();
			Sessions.Clear();
			Save();
		}
	}
}
