// Stand-in for TransferTool.exe, the COM server that commands the panels (not rebuilt): a plain TransferClass that lets TransferService run.
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace TransferToolLib
{
	public class TransferClass : IConnectionPointContainer
	{
		private const int StepDelay = 60;
		private const string InputCancelled = "~+^CANCELED^+~";
		// message box answers and types as TransferService's MessageBoxFlag* constants
		private const int MessageBoxYes = 1;
		private const int MessageBoxNo = 2;
		private const int MessageBoxYesNo = 3;
		private const int MessageBoxOk = 4;

		/// <summary>The panels a command runs on, over all instances.</summary>
		private static readonly ConcurrentDictionary<string, TransferClass> busyPanels = new ConcurrentDictionary<string, TransferClass>();

		private readonly ConnectionPoint eventsPoint;
		private readonly HashSet<string> authenticatedHosts = new HashSet<string>();
		private ENTRCE_RESULT lastError = ENTRCE_RESULT.NO_ERROR;
		private CancellationTokenSource running;

		public event TransferClass_FinishedEventHandler FinishedEvent;

		public TransferClass() : this(0)
		{
		}

		public TransferClass(int port)
		{
			eventsPoint = new ConnectionPoint(this);
		}

		private delegate ENTRCE_RESULT Command(Panel panel, CancellationToken token);

		private class ResultException : Exception
		{
			public ResultException(ENTRCE_RESULT result, string message = null) : base(message)
			{
				Result = result;
			}

			public ENTRCE_RESULT Result { get; }
		}

		public ENTRCE_RESULT GetLastError()
		{
			return lastError;
		}

		public bool CancelCommand(out bool acceptedErrorFlag)
		{
			CancellationTokenSource command = running;
			command?.Cancel();
			acceptedErrorFlag = command != null;
			return command != null;
		}

		/// <summary>Starts a command on the panel at the link; the result comes through TransferFinished and FinishedEvent.</summary>
		public bool ExecuteCommand(string deviceType, string command, string link, string linkParam, string param, int flags, int lcid)
		{
			Dictionary<string, string> options = ParseParam(param, out string file);
			string host = link == "ETHERNET" || link == "S7ETHERNET" || link == "HTTP" ? linkParam : link;
			Command body;
			bool needsPanel = true;
			switch (command?.ToUpperInvariant())
			{
				case "TRANSFER":
					body = (panel, token) => Download(panel, deviceType, file, options, token);
					break;
				case "BACKUP":
					body = (panel, token) => Backup(panel, deviceType, file, options.Keys.FirstOrDefault() ?? "FULL", token);
					break;
				case "RESTORE":
					bool fileInfo = Regex.IsMatch(param ?? string.Empty, "GET_FILE_INFO|GET_LOADER_TYPE");
					file = Regex.Replace(file, @"\s*/?(GET_FILE_INFO|GET_LOADER_TYPE)\s*$", string.Empty).Trim('"');
					needsPanel = !fileInfo;
					body = (panel, token) => fileInfo ? BackupInfo(file) : Restore(panel, deviceType, file, flags, token);
					break;
				case "OSUPDATE":
					if (options.ContainsKey("GET_DEVICE_STATUS"))
					{
						body = (panel, token) => DeviceStatus(panel, deviceType, options["GET_DEVICE_STATUS"], options.GetValueOrDefault("RESPONSE_FILE"));
					}
					else if (options.ContainsKey("GET_FIRMWARE_INFO"))
					{
						needsPanel = false;
						body = (panel, token) => FirmwareInfo(options["GET_FIRMWARE_INFO"]);
					}
					else
					{
						string image = options.TryGetValue("DOWNLOAD", out string download) ? ImagePath(download) : ImagePath(file);
						body = (panel, token) => OSUpdate(panel, deviceType, image, flags == 0, token);
					}
					break;
				case "ADDON":
					body = (panel, token) => AddOn(panel, deviceType, param?.Trim('"'), token);
					break;
				default:
					lastError = ENTRCE_RESULT.WRONG_PARAMS;
					return false;
			}

			CancellationTokenSource cancellation = new CancellationTokenSource();
			if (Interlocked.CompareExchange(ref running, cancellation, null) != null)
			{
				lastError = ENTRCE_RESULT.TRANSFER_ALREADY_RUNNING;
				new Thread(() => RaiseFinished(ENTRCE_RESULT.TRANSFER_ALREADY_RUNNING)) { IsBackground = true }.Start();
				return true;
			}
			new Thread(() =>
			{
				Raise(sink => sink.EnableCancel(1));
				ENTRCE_RESULT result = needsPanel
					? OnPanel(host, options.GetValueOrDefault("PWD"), panel => body(panel, cancellation.Token))
					: Run(() => body(null, cancellation.Token));
				Raise(sink => sink.EnableCancel(0));
				lastError = result;
				running = null;
				RaiseFinished(result);
			}) { IsBackground = true }.Start();
			return true;
		}

		/// <summary>Writes the files of a project for a USB stick into the output folder; reports the result before it returns.</summary>
		public bool TransferSync(string settingsFile, string deviceName, string outputFile, int lcid, out bool loadSettings)
		{
			loadSettings = false;
			ENTRCE_RESULT result = Run(() =>
			{
				Dictionary<string, string> settings = File.ReadAllLines(settingsFile)
					.Where(line => line.Contains(": "))
					.ToDictionary(line => line.Substring(0, line.IndexOf(": ")), line => line.Substring(line.IndexOf(": ") + 2));
				if (settings.GetValueOrDefault("USBTransfer") != "TRUE" || string.IsNullOrEmpty(outputFile))
				{
					return ENTRCE_RESULT.WRONG_PARAMS;
				}
				List<string> files = ReadInfoFile(settings.GetValueOrDefault("LongName"), out string projectName);
				Directory.CreateDirectory(outputFile);
				StringBuilder task = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
				task.AppendFormat("<DownLoadTask Project=\"{0}\" Device=\"{1}\">\r\n", settings.GetValueOrDefault("Project"), deviceName);
				for (int i = 0; i < files.Count; i++)
				{
					File.Copy(files[i], Path.Combine(outputFile, Path.GetFileName(files[i])), true);
					task.AppendFormat("  <File Name=\"{0}\" />\r\n", Path.GetFileName(files[i]));
					Raise(sink => sink.TransferStatus((short)(100 * (i + 1) / files.Count)));
				}
				File.WriteAllText(Path.Combine(outputFile, "DownLoadTask.xml"), task.Append("</DownLoadTask>\r\n").ToString());
				File.WriteAllLines(Path.Combine(outputFile, "ProjectCharacteristics.rdf"), new[] { "Project=" + projectName, "Device=" + deviceName, "Files=" + files.Count });
				Raise(sink => sink.TransferMessage("Project " + projectName + " written to " + outputFile));
				return ENTRCE_RESULT.NO_ERROR;
			});
			lastError = result;
			RaiseFinished(result);
			return result == ENTRCE_RESULT.NO_ERROR;
		}

		public bool GetBootScreen(string internalDeviceType, string deviceType, string deliveryVersion, string hostName, string savePath)
		{
			return OnPanel(internalDeviceType, deliveryVersion, hostName, panel =>
			{
				string bootScreen = panel.BootScreen;
				if (bootScreen == null)
				{
					return ENTRCE_RESULT.FAILED;
				}
				string folder = savePath.Replace("\\/", "\\");
				Directory.CreateDirectory(folder);
				File.Copy(bootScreen, Path.Combine(folder, Path.GetFileName(bootScreen).Substring("bootscreen.".Length)), true);
				return ENTRCE_RESULT.NO_ERROR;
			});
		}

		public bool SetBootScreen(string internalDeviceType, string deviceType, string deliveryVersion, string hostName, string filePath)
		{
			return OnPanel(internalDeviceType, deliveryVersion, hostName, panel =>
			{
				string file = filePath.Replace("\\/", "\\");
				// a PCX file starts with the manufacturer byte 10
				if (!File.Exists(file) || new FileInfo(file).Length < 128 || File.ReadAllBytes(file)[0] != 10)
				{
					return ENTRCE_RESULT.BOOTSCREEN_INVALID;
				}
				panel.SetBootScreen(file);
				return ENTRCE_RESULT.NO_ERROR;
			});
		}

		public bool ResetBootScreen(string internalDeviceType, string deviceType, string deliveryVersion, string hostName)
		{
			return OnPanel(internalDeviceType, deliveryVersion, hostName, panel =>
			{
				panel.ResetBootScreen();
				return ENTRCE_RESULT.NO_ERROR;
			});
		}

		public bool GetRealTimeClock(string internalDeviceType, string deliveryVersion, string hostName, int progress, ref int dateTime)
		{
			int clock = 0;
			bool success = OnPanel(internalDeviceType, deliveryVersion, hostName, panel =>
			{
				clock = (int)panel.Clock;
				return ENTRCE_RESULT.NO_ERROR;
			});
			dateTime = success ? clock : dateTime;
			return success;
		}

		public bool SetRealTimeClock(string internalDeviceType, string deliveryVersion, string hostName, uint dateTime)
		{
			return OnPanel(internalDeviceType, deliveryVersion, hostName, panel =>
			{
				panel.Clock = dateTime;
				return ENTRCE_RESULT.NO_ERROR;
			});
		}

		public bool GetNetworkDiscoveryState(string internalDeviceType, string deviceType, string deliveryVersion, string hostName, out long state)
		{
			long value = 0;
			bool success = OnPanel(internalDeviceType, deliveryVersion, hostName, panel =>
			{
				value = panel.NetworkDiscovery ? 1 : 0;
				return ENTRCE_RESULT.NO_ERROR;
			});
			state = value;
			return success;
		}

		public bool SetNetworkDiscoveryState(string internalDeviceType, string deviceType, string deliveryVersion, string hostName, bool state)
		{
			return OnPanel(internalDeviceType, deliveryVersion, hostName, panel =>
			{
				panel.NetworkDiscovery = state;
				return ENTRCE_RESULT.NO_ERROR;
			});
		}

		public bool GetRemotePasswordState(string internalDeviceType, string deviceType, string deliveryVersion, string hostName, out long state)
		{
			long value = 0;
			bool success = OnPanel(internalDeviceType, deliveryVersion, hostName, panel =>
			{
				value = panel.HasPassword ? 1 : 0;
				return ENTRCE_RESULT.NO_ERROR;
			});
			state = value;
			return success;
		}

		/// <summary>Sets the panel's password (empty: none); the next call logs in again.</summary>
		public bool SetRemotePassword(string internalDeviceType, string deviceType, string deliveryVersion, string hostName, string password)
		{
			return OnPanel(internalDeviceType, deliveryVersion, hostName, panel =>
			{
				panel.SetPassword(password);
				lock (authenticatedHosts)
				{
					authenticatedHosts.Remove(panel.Host);
				}
				return ENTRCE_RESULT.NO_ERROR;
			});
		}

		public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
		{
			ppEnum = null;
		}

		public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
		{
			// An unknown interface gives null with success here, whereas a COM container reports
			// CONNECT_E_NOCONNECTION for it.
			ppCP = riid == typeof(ITransferEvents).GUID ? eventsPoint : null;
		}

		private ENTRCE_RESULT Download(Panel panel, string deviceType, string infoFile, Dictionary<string, string> options, CancellationToken token)
		{
			CheckDeviceType(panel, deviceType);
			List<string> files = ReadInfoFile(infoFile, out string projectName);
			if (options.TryGetValue("IMAGE", out string image) && !string.IsNullOrEmpty(image))
			{
				OSUpdate(panel, deviceType, image, false, token);
			}
			Raise(sink => sink.TransferMessage("Transferring project " + projectName + " to " + panel.Name + " (" + panel.Host + ")" + (options.TryGetValue("PATH", out string path) ? " into " + path : string.Empty)));
			Directory.Delete(panel.ProjectFolder, true);
			Directory.CreateDirectory(panel.ProjectFolder);
			for (int i = 0; i < files.Count; i++)
			{
				Step(token, (short)(100 * i / files.Count), "Transferring " + Path.GetFileName(files[i]));
				File.Copy(files[i], Path.Combine(panel.ProjectFolder, Path.GetFileName(files[i])), true);
			}
			Step(token, 100, null);
			panel.ProjectName = projectName;
			return ENTRCE_RESULT.NO_ERROR;
		}

		private ENTRCE_RESULT Backup(Panel panel, string deviceType, string file, string backupType, CancellationToken token)
		{
			CheckDeviceType(panel, deviceType);
			if (string.IsNullOrEmpty(file))
			{
				return ENTRCE_RESULT.WRONG_PARAMS;
			}
			Raise(sink => sink.TransferMessage("Backup (" + backupType + ") of " + panel.Name + " to " + file));
			for (short progress = 0; progress < 100; progress += 25)
			{
				Step(token, progress, null);
			}
			File.Delete(file);
			panel.WriteBackup(file, backupType);
			Step(token, 100, null);
			return ENTRCE_RESULT.NO_ERROR;
		}

		private ENTRCE_RESULT BackupInfo(string file)
		{
			Dictionary<string, string> info = Panel.ReadBackupInfo(file) ?? throw new ResultException(ENTRCE_RESULT.PROJECT_FILE_FAULTY, "No backup file: " + file);
			Raise(sink => sink.SetInfoText(string.Join("\r\n", info.Select(entry => entry.Key + ": " + entry.Value))));
			return ENTRCE_RESULT.NO_ERROR;
		}

		private ENTRCE_RESULT Restore(Panel panel, string deviceType, string file, int flags, CancellationToken token)
		{
			CheckDeviceType(panel, deviceType);
			Dictionary<string, string> info = Panel.ReadBackupInfo(file) ?? throw new ResultException(ENTRCE_RESULT.PROJECT_FILE_FAULTY, "No backup file: " + file);
			CheckDeviceType(panel, info.GetValueOrDefault("DeviceType"));
			Confirm("@ResID?CategoryRestore");
			Raise(sink => sink.TransferMessage("Restoring " + file + " (" + info.GetValueOrDefault("BackupType") + ") to " + panel.Name));
			for (short progress = 0; progress < 100; progress += 25)
			{
				Step(token, progress, null);
			}
			panel.Restore(file, info);
			Step(token, 100, null);
			return ENTRCE_RESULT.NO_ERROR;
		}

		private ENTRCE_RESULT OSUpdate(Panel panel, string deviceType, string image, bool confirm, CancellationToken token)
		{
			CheckDeviceType(panel, deviceType);
			Dictionary<string, string> header = ReadImageHeader(image) ?? throw new ResultException(ENTRCE_RESULT.PROJECT_FILE_FAULTY, "No image file: " + image);
			CheckDeviceType(panel, header.GetValueOrDefault("DeviceType"));
			string version = header.GetValueOrDefault("Version") ?? throw new ResultException(ENTRCE_RESULT.WRONG_OS_VERSION_INFO, "No version in image " + Path.GetFileName(image));
			if (confirm)
			{
				Confirm("@ResID?CategoryOSUpdate");
			}
			Raise(sink => sink.TransferMessage("Updating the operating system of " + panel.Name + " with " + Path.GetFileName(image)));
			for (short progress = 0; progress < 100; progress += 10)
			{
				Step(token, progress, null);
			}
			panel.ImageVersion = version;
			Step(token, 100, null);
			return ENTRCE_RESULT.NO_ERROR;
		}

		/// <summary>Writes the panel's type and image version into the response file, with the error when the panel is not of
		/// the device type asked for or the given image is not for it.</summary>
		private ENTRCE_RESULT DeviceStatus(Panel panel, string deviceType, string image, string responseFile)
		{
			if (string.IsNullOrEmpty(responseFile))
			{
				return ENTRCE_RESULT.WRONG_PARAMS;
			}
			string error = null;
			if (!string.IsNullOrEmpty(deviceType) && !deviceType.Equals(panel.DeviceType, StringComparison.OrdinalIgnoreCase))
			{
				error = panel.Name + " is a " + panel.DeviceType + ", not a " + deviceType;
			}
			else if (!string.IsNullOrEmpty(image))
			{
				string imageType = ReadImageHeader(image)?.GetValueOrDefault("DeviceType", panel.DeviceType);
				error = imageType == null ? "No image file: " + image
					: !imageType.Equals(panel.DeviceType, StringComparison.OrdinalIgnoreCase) ? "The image is for " + imageType : null;
			}
			using (XmlWriter writer = XmlWriter.Create(responseFile, new XmlWriterSettings { Indent = true }))
			{
				writer.WriteStartElement("DeviceStatus");
				writer.WriteStartElement("Name");
				writer.WriteAttributeString("Info", panel.DeviceType);
				writer.WriteEndElement();
				writer.WriteStartElement("BuildVersion");
				writer.WriteAttributeString("Info", panel.ImageVersion);
				writer.WriteEndElement();
				if (error != null)
				{
					writer.WriteStartElement("ErrorMessage");
					writer.WriteAttributeString("Info", error);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			return ENTRCE_RESULT.NO_ERROR;
		}

		private ENTRCE_RESULT FirmwareInfo(string image)
		{
			Dictionary<string, string> header = ReadImageHeader(ImagePath(image)) ?? throw new ResultException(ENTRCE_RESULT.PROJECT_FILE_FAULTY, "No image file: " + image);
			Raise(sink => sink.SetInfoText(Path.GetFileName(ImagePath(image)) + ": " + string.Join(", ", header.Select(entry => entry.Key + " " + entry.Value))));
			return ENTRCE_RESULT.NO_ERROR;
		}

		/// <summary>Installs an option on the panel: the package file when there is one, else the option's name.</summary>
		private ENTRCE_RESULT AddOn(Panel panel, string deviceType, string option, CancellationToken token)
		{
			CheckDeviceType(panel, deviceType);
			if (string.IsNullOrWhiteSpace(option))
			{
				return ENTRCE_RESULT.WRONG_PARAMS;
			}
			string options = Path.Combine(panel.Folder, "options");
			Directory.CreateDirectory(options);
			Step(token, 50, "Installing option " + Path.GetFileName(option) + " on " + panel.Name);
			string installed = Path.Combine(options, Path.GetFileName(option));
			if (File.Exists(option))
			{
				File.Copy(option, installed, true);
			}
			else
			{
				File.WriteAllText(installed, option);
			}
			Step(token, 100, null);
			return ENTRCE_RESULT.NO_ERROR;
		}

		/// <summary>The files that a transfer info file lists: XML (Datastore/FilesTransfer/File Key) or text ([FILES] section).</summary>
		private static List<string> ReadInfoFile(string infoFile, out string projectName)
		{
			if (string.IsNullOrEmpty(infoFile) || !File.Exists(infoFile))
			{
				throw new ResultException(ENTRCE_RESULT.PROJECT_FILE_FAULTY, "No transfer info file: " + infoFile);
			}
			string directory = Path.GetDirectoryName(Path.GetFullPath(infoFile));
			string text = File.ReadAllText(infoFile);
			List<string> files = new List<string>();
			projectName = Path.GetFileNameWithoutExtension(infoFile);
			if (text.TrimStart().StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
			{
				XmlDocument document = new XmlDocument();
				document.LoadXml(text);
				foreach (XmlNode file in document.DocumentElement.SelectNodes("Datastore//FilesTransfer//File"))
				{
					files.Add(Path.Combine(directory, file.Attributes["Key"]?.Value ?? string.Empty));
				}
				projectName = document.DocumentElement.SelectSingleNode("//Datastore//@Projectname")?.Value ?? projectName;
			}
			else
			{
				bool fileSection = false;
				foreach (string line in text.Split('\n').Select(line => line.Trim()))
				{
					if (fileSection && line.Length > 0 && !line.StartsWith('['))
					{
						files.Add(Path.Combine(directory, line));
					}
					fileSection = fileSection || line.StartsWith("[FILES]");
				}
			}
			string missing = files.FirstOrDefault(file => !File.Exists(file));
			if (missing != null || files.Count == 0)
			{
				throw new ResultException(ENTRCE_RESULT.PROJECT_FILE_FAULTY, missing == null ? "No files to transfer in " + infoFile : "File not found: " + missing);
			}
			files.Add(infoFile);
			return files;
		}

		/// <summary>The "Key=Value" header of an OS image; null when there is no image.</summary>
		private static Dictionary<string, string> ReadImageHeader(string image)
		{
			if (string.IsNullOrEmpty(image) || !File.Exists(image) || new FileInfo(image).Length == 0)
			{
				return null;
			}
			using (StreamReader reader = new StreamReader(image))
			{
				return Panel.ReadKeys(reader);
			}
		}

		/// <summary>The image file of an OS update parameter: the quoted part, the whole text if it names a file, else its first word.</summary>
		private static string ImagePath(string text)
		{
			text = text?.Trim() ?? string.Empty;
			Match quoted = Regex.Match(text, "\"([^\"]*)\"");
			return quoted.Success ? quoted.Groups[1].Value : File.Exists(text) ? text : text.Split(' ')[0];
		}

		/// <summary>Splits a command parameter into its leading argument and its "/OPTION value" parts.</summary>
		private static Dictionary<string, string> ParseParam(string param, out string argument)
		{
			Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			string[] parts = Regex.Split(" " + (param ?? string.Empty), @"\s/(?=[A-Z0-9_]+(?:\s|$))");
			argument = parts[0].Trim().Trim('"');
			foreach (string part in parts.Skip(1))
			{
				int space = part.IndexOf(' ');
				options[space < 0 ? part : part.Substring(0, space)] = space < 0 ? string.Empty : part.Substring(space + 1).Trim().Trim('"');
			}
			return options;
		}

		private static void CheckDeviceType(Panel panel, string deviceType)
		{
			if (!string.IsNullOrEmpty(deviceType) && !deviceType.Equals(panel.DeviceType, StringComparison.OrdinalIgnoreCase))
			{
				throw new ResultException(ENTRCE_RESULT.WRONG_TARGET_DEVICE, panel.Name + " is a " + panel.DeviceType + ", not a " + deviceType);
			}
		}

		private void Confirm(string caption)
		{
			ITransferEvents sink = eventsPoint.Sinks.FirstOrDefault();
			int answer = sink?.TransferMessageBox("@QuestionID?TargetAttention", caption, 0, MessageBoxYesNo, MessageBoxNo) ?? MessageBoxYes;
			if (answer != MessageBoxYes && answer != MessageBoxOk)
			{
				throw new OperationCanceledException();
			}
		}

		private void Step(CancellationToken token, short progress, string message)
		{
			if (message != null)
			{
				Raise(sink => sink.TransferMessage(message));
			}
			Raise(sink => sink.TransferStatus(progress));
			token.WaitHandle.WaitOne(StepDelay);
			token.ThrowIfCancellationRequested();
		}

		/// <summary>Runs a call that answers at once on the panel; its result is reported before it returns.</summary>
		private bool OnPanel(string internalDeviceType, string deliveryVersion, string host, Func<Panel, ENTRCE_RESULT> body)
		{
			lastError = string.IsNullOrEmpty(internalDeviceType) || string.IsNullOrEmpty(deliveryVersion)
				? ENTRCE_RESULT.NO_VALID_SETTINGS
				: OnPanel(host, null, body);
			RaiseFinished(lastError);
			return lastError == ENTRCE_RESULT.NO_ERROR;
		}

		/// <summary>Connects to the panel at the host, logs in where it has a password, and runs the body while the panel is busy with it.</summary>
		private ENTRCE_RESULT OnPanel(string host, string password, Func<Panel, ENTRCE_RESULT> body)
		{
			return Run(() =>
			{
				Panel panel = Panel.Find(host) ?? throw new ResultException(ENTRCE_RESULT.CONNECT_FAILED, "No panel answers at " + host);
				if (!busyPanels.TryAdd(panel.Folder, this))
				{
					return ENTRCE_RESULT.TRANSFER_ALREADY_RUNNING;
				}
				try
				{
					ENTRCE_RESULT login = LogIn(panel, password);
					return login == ENTRCE_RESULT.NO_ERROR ? body(panel) : login;
				}
				finally
				{
					busyPanels.TryRemove(panel.Folder, out _);
				}
			});
		}

		private ENTRCE_RESULT LogIn(Panel panel, string password)
		{
			lock (authenticatedHosts)
			{
				if (!panel.HasPassword || authenticatedHosts.Contains(panel.Host))
				{
					return ENTRCE_RESULT.NO_ERROR;
				}
			}
			ITransferEvents sink = eventsPoint.Sinks.FirstOrDefault();
			for (int attempt = 0; !panel.CheckPassword(password); attempt++)
			{
				if (attempt == 3)
				{
					return ENTRCE_RESULT.USER_REJECTED_AUTHENTICATION;
				}
				password = sink?.TransferInput(attempt == 0 ? "@ResID?AuthenticationTimeout" : "@ResID?AuthenticationPasswordIncorrect", "@ResID?AuthenticationCaption");
				if (string.IsNullOrEmpty(password) || password == InputCancelled)
				{
					return ENTRCE_RESULT.USER_CANCELLED;
				}
			}
			lock (authenticatedHosts)
			{
				authenticatedHosts.Add(panel.Host);
			}
			return ENTRCE_RESULT.NO_ERROR;
		}

		private ENTRCE_RESULT Run(Func<ENTRCE_RESULT> body)
		{
			try
			{
				return body();
			}
			catch (OperationCanceledException)
			{
				return ENTRCE_RESULT.CANCELLED;
			}
			catch (ResultException ex)
			{
				if (ex.Message != null)
				{
					Raise(sink => sink.TransferMessage(ex.Message));
				}
				return ex.Result;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException || ex is ArgumentException)
			{
				Raise(sink => sink.TransferMessage(ex.Message));
				return ENTRCE_RESULT.FAILED;
			}
		}

		private void RaiseFinished(ENTRCE_RESULT result)
		{
			Raise(sink => sink.TransferFinished(result));
			FinishedEvent?.Invoke(result);
		}

		/// <summary>Calls every advised sink; a sink's failure does not stop the server.</summary>
		private void Raise(Action<ITransferEvents> callback)
		{
			foreach (ITransferEvents sink in eventsPoint.Sinks)
			{
				try
				{
					callback(sink);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("TransferTool: event sink failed: " + ex.Message);
				}
			}
		}
	}
}
