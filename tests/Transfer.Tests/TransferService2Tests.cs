// Tests of TransferService2 as the start loads it, through RuntimeLayer and TransferClient to the SMART panel stand-in.
#pragma warning disable CA1416 // Bitmap: System.Drawing.Common on Unix, as the start runs it
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.Resources;
using EngineeringSystem;
using Siemens.Welrator.Hmi.Utah;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.Device;
using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.Text;
using Siemens.Welrator.Hmi.Utah.Transfer;
using TransferClientLib;
using Xunit;
using static Transfer.Tests.PanelFixture;

namespace Transfer.Tests
{
	[Collection(PanelCollection.Name)]
	public sealed class TransferService2Tests : IDisposable
	{
		/// <summary>
		/// Device and link strings in the key=value form that the service's methods parse.
		/// </summary>
		private const string DeviceType = "DEVICE=" + DeviceName;
		private const string Link = "INTERFACE=ETHERNET;PARAMS=PCNAME#" + Ip + ";";
		// on this machine, but no panel answers there
		private const string UnknownHost = "127.0.0.2";

		/// <summary>
		/// Expected messages come from the services' own resources, so the checks follow the
		/// current culture's texts.
		/// </summary>
		private static readonly ResourceManager Texts = UtahApplication.CachedResourceManager(typeof(TransferService));
		private static readonly ResourceManager Texts2 = UtahApplication.CachedResourceManager(typeof(TransferService2));

		private readonly PanelFixture panel;
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets a fresh context and
		/// service, which Dispose detaches.
		/// </summary>
		private readonly UtahContext context = Program.CreateContext();
		private readonly TransferService2 loaded = new TransferService2();
		private readonly ITransferService service;
		private readonly ITransferService2 service2;
		private readonly ITransferStatus status;
		private readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
		private readonly ConcurrentQueue<short> progress = new ConcurrentQueue<short>();
		private readonly ConcurrentQueue<string> texts = new ConcurrentQueue<string>();
		private readonly ConcurrentQueue<string> prompts = new ConcurrentQueue<string>();
		/// <summary>
		/// Finished events arrive asynchronously; the blocking collection lets Finished() wait for
		/// the next one.
		/// </summary>
		private readonly BlockingCollection<bool> finished = new BlockingCollection<bool>();
		/// <summary>
		/// The answer to input prompts; it stays empty, so a password question gets no password,
		/// until a test sets it.
		/// </summary>
		private string password = string.Empty;
		/// <summary>
		/// The answer to every message box; the restore test sets 2 to cancel the question.
		/// </summary>
		private int messageBoxAnswer = 1;

		public TransferService2Tests(PanelFixture panel)
		{
			this.panel = panel;
			// loaded as the start loads it: Attach, PostAttach, then reached through the context
			Assert.True(loaded.Attach(context));
			loaded.PostAttach();
			// One object serves both contracts: it is fetched as ITransferService2 and used
			// through ITransferService as well.
			service = (ITransferService)context.GetService(typeof(ITransferService2));
			service2 = (ITransferService2)service;
			// The status events are reached through ITransferStatus2 and subscribed through
			// ITransferStatus.
			status = (ITransferStatus)context.GetService(typeof(ITransferStatus2));
			status.TransferServiceMessage += OnMessage;
			status.TransferServiceStatus += OnStatus;
			status.TransferServiceSetText += OnText;
			status.TransferServiceFinished += OnFinished;
			status.TransferServiceMessageBox += OnMessageBox;
			status.TransferServiceInput += OnInput;
		}

		public void Dispose()
		{
			// Every handler is removed before Detach, so events from later work are not queued
			// into this test's collections.
			status.TransferServiceMessage -= OnMessage;
			status.TransferServiceStatus -= OnStatus;
			status.TransferServiceSetText -= OnText;
			status.TransferServiceFinished -= OnFinished;
			status.TransferServiceMessageBox -= OnMessageBox;
			status.TransferServiceInput -= OnInput;
			loaded.Detach();
		}

		[Fact]
		public void ProjectDownloadInstallsPackageAndSource()
		{
			// The package sits in its own folder as pdata.fwx, with the source beside it under the
			// same name with extension .src and a QML file for CleanUp to remove.
			string folder = Directory.CreateTempSubdirectory("project-").FullName;
			string package = Path.Combine(folder, "pdata.fwx");
			File.Copy(Image("project", DeviceName, "4.0.1.0", "project 2"u8.ToArray()), package);
			File.WriteAllText(Path.ChangeExtension(package, "src"), "source 2");
			File.WriteAllText(Path.Combine(folder, "screen.qml"), "Item {}");

			// The "PATH*" option names the project folder.
			Assert.Equal(TransferResults.TransferOk, service.Transfer(Device(DeviceName, Ip), package, "PATH*" + folder));

			Assert.True(Finished());
			Assert.Contains(Texts2.GetString("INSTALLING_PROJECT"), messages);
			// Progress must reach 100.
			Assert.Contains((short)100, progress);
			Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(panel.DataFile("project.pkg")));
			Assert.Equal("source 2", File.ReadAllText(panel.DataFile("project.src")));

			// CleanUp removes the QML files of the downloaded project
			service.CleanUp();
			Assert.False(File.Exists(Path.Combine(folder, "screen.qml")));
			Assert.True(File.Exists(package));

			// a device of another type is refused before the upload
			Assert.Equal(TransferResults.TransferOk, service.Transfer(Device("Smart 1000 IE V4", Ip), package, string.Empty));
			Assert.False(Finished());
		}

		[Fact]
		public void DownloadToAnUnreachableDeviceReportsConnectFailure()
		{
			string package = Image("project", DeviceName, "4.0.1.0", "project"u8.ToArray());

			service.Transfer(Device(DeviceName, UnknownHost), package, string.Empty);

			Assert.False(Finished());
			Assert.Contains(Texts.GetString("ConnectFailure"), messages);
			// The same ConnectFailure text is kept as the last error.
			Assert.Equal(Texts.GetString("ConnectFailure"), service2.GetLastErrorMessage().ToString());
		}

		[Fact]
		public async Task DownloadToAnotherDeviceTypeEndsWhenTheReleaseIsNoVersion()
		{
			string release = (await TransferClient.Instance.GetDeviceInformationAsync(Ip)).Item2.ReleaseNumber;
			try
			{
				// the panel reports its release as "V04.00.02.00"; the loaded service hears the end of that update too
				Assert.True(await TransferClient.Instance.UploadFirmwareAsync(Ip, Image("firmware", DeviceName, "V04.00.02.00", new byte[16]), false));
				// Here the finished event of the direct firmware upload is the one consumed.
				Assert.True(Finished());

				// The device type given is not the panel's, and the panel's release is no plain
				// version number.
				Assert.Equal(TransferResults.TransferOk, service.Transfer(Device("Smart 1000 IE V4", Ip), Image("project", DeviceName, "4.0.1.0", new byte[16]), string.Empty));

				Assert.False(Finished());
			}
			finally
			{
				await TransferClient.Instance.UploadFirmwareAsync(Ip, Image("firmware", DeviceName, release, new byte[16]), false);
			}
		}

		[Fact]
		public void BackupWritesTheArchiveAndRefusesWrongSettings()
		{
			string file = Path.Combine(Directory.CreateTempSubdirectory("backup-").FullName, "recipes.psb");

			// "RECIPES" must arrive at the panel as the "recipes" backup type, which the header
			// shows.
			Assert.Equal(TransferResults.TransferOk, service.Backup(DeviceType, Link, "RECIPES", file));

			Assert.True(Finished());
			Assert.Contains(Texts2.GetString("BACKING_UP_DATA"), messages);
			var (header, payload) = ReadImage(file);
			Assert.Equal("recipes", header["Artifact_TemplateName"]);
			using (var zip = new ZipArchive(new MemoryStream(payload)))
			{
				Assert.Equal("Flour;500", new StreamReader(zip.GetEntry("data/recipes/bread.csv").Open()).ReadToEnd());
			}

			// an unknown backup type and an unknown interface are no valid settings
			string other = Path.ChangeExtension(file, "other");
			// Both refusals happen before any file is written, so the target stays absent.
			Assert.Equal(TransferResults.TransferFailed, service.Backup(DeviceType, Link, "nonsense", other));
			Assert.Equal(TransferResults.TransferFailed, service.Backup(DeviceType, "INTERFACE=CAN;PARAMS=PCNAME#" + Ip, "RECIPES", other));
			// Exactly two NoValidSettings messages, one for each refused call, since this test's
			// queue started empty.
			Assert.Equal(2, messages.Count(message => message == Texts.GetString("NoValidSettings")));
			Assert.False(File.Exists(other));
		}

		[Fact]
		public void RestoreSplitsOffTheProjectSourceAndUploadsBoth()
		{
			// The recipe rye.csv and the source "source 3" exist only in this archive, so the
			// panel files show what the restore wrote.
			string archive = Archive(DeviceName, "Rye;750", "source 3");

			// GET_FILE_INFO only reads the archive's header
			Assert.Equal(TransferResults.TransferOk, service.Restore(DeviceType, Link, archive + " GET_FILE_INFO"));
			Assert.True(Finished());
			Assert.Contains(texts, text => text.Contains(Texts2.GetString("DeviceImageText_ImageInfo")) && text.Contains(DeviceName));

			Assert.Equal(TransferResults.TransferOk, service.Restore(DeviceType, Link, archive));

			Assert.True(Finished());
			// Exactly one message box with the TargetAttention text asked before the restore.
			Assert.Single(prompts, prompt => prompt.StartsWith("box: " + Texts.GetString("TargetAttention")));
			Assert.Equal("Rye;750", File.ReadAllText(panel.DataFile("data/recipes/rye.csv")));
			Assert.Equal("source 3", File.ReadAllText(panel.DataFile("project.src")));

			// a full backup of another device type is refused; cancelling the question leaves the panel alone
			Assert.Equal(TransferResults.TransferOk, service.Restore(DeviceType, Link, Archive("Smart 1000 IE V4", "Rye;1", "source 4")));
			Assert.False(Finished());
			messageBoxAnswer = 2;
			// With answer 2 the question is cancelled; the job still finishes as a success, and
			// the checks below show the panel unchanged.
			Assert.Equal(TransferResults.TransferOk, service.Restore(DeviceType, Link, Archive(DeviceName, "Rye;2", "source 5")));
			Assert.True(Finished());
			Assert.Equal("Rye;750", File.ReadAllText(panel.DataFile("data/recipes/rye.csv")));
			Assert.Equal("source 3", File.ReadAllText(panel.DataFile("project.src")));
		}

		[Fact]
		public async Task OSUpdateInstallsAnImageForThisDeviceOnly()
		{
			string release = (await TransferClient.Instance.GetDeviceInformationAsync(Ip)).Item2.ReleaseNumber;
			try
			{
				// An empty option string makes the service ask first, through the TargetAttention
				// message box.
				Assert.Equal(TransferResults.TransferOk, service.OSUpdate(DeviceType, Link, Image("firmware", DeviceName, "4.0.2.0", new byte[4096]), string.Empty));

				Assert.True(Finished());
				Assert.Single(prompts, prompt => prompt.StartsWith("box: " + Texts.GetString("TargetAttention")));
				Assert.Contains(texts, text => text.Contains(Texts2.GetString("AbleToInstall")));
				Assert.Contains(Texts2.GetString("UPDATING_OS"), messages);
				// The release read from the panel shows that the image was installed.
				Assert.Equal("4.0.2.0", (await TransferClient.Instance.GetDeviceInformationAsync(Ip)).Item2.ReleaseNumber);

				// /DOWNLOAD was confirmed already; the image of another device is refused with its info text
				Assert.Equal(TransferResults.TransferOk, service.OSUpdate(DeviceType, Link, Image("firmware", "Smart 1000 IE V4", "4.0.3.0", new byte[16]), "/DOWNLOAD"));
				Assert.False(Finished());
				// The prompts of both OSUpdate calls must total exactly two.
				Assert.Equal(2, prompts.Count);
				Assert.Contains(texts, text => text.Contains(Texts2.GetString("UnableToInstall")));
				Assert.Equal("4.0.2.0", (await TransferClient.Instance.GetDeviceInformationAsync(Ip)).Item2.ReleaseNumber);
			}
			finally
			{
				// Puts the panel back on the release it had before the test.
				await TransferClient.Instance.UploadFirmwareAsync(Ip, Image("firmware", DeviceName, release, new byte[16]), false);
			}
		}

		[Fact]
		public void OSUpdateByUSBStickWritesTheStickLayout()
		{
			string drive = Directory.CreateTempSubdirectory("stick-").FullName;
			string image = Image("firmware", DeviceName, "4.0.2.0", new byte[64]);

			// The image path arrives in quotes as the fourth argument, and the drive folder is
			// given in PARAMS.
			Assert.Equal(TransferResults.TransferOk, service.OSUpdate(DeviceType, "INTERFACE=USB_STICK;PARAMS=" + drive, string.Empty, "\"" + image + "\""));

			Assert.True(Finished());
			// The image is copied unchanged to WELRATOR.HMI/Firmware on the drive, under its own
			// file name.
			Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Path.Combine(drive, "WELRATOR.HMI", "Firmware", Path.GetFileName(image))));

			// an empty drive is refused
			Assert.Equal(TransferResults.TransferFailed, service.OSUpdate(DeviceType, "INTERFACE=USB_STICK;PARAMS=", string.Empty, image));
			Assert.Contains(Texts.GetString("DriveEmptyError"), messages);
		}

		[Fact]
		public async Task QueryStatusAndFirmwareInfoComeFromThePanel()
		{
			string image = Image("firmware", DeviceName, "4.0.2.0", new byte[16]);

			QueryStatusResult result = await service.QueryStatusAsync(DeviceType, Link, image);

			// The version is the panel's own release, which the firmware tests' finally blocks
			// restore.
			Assert.Equal((TransferResults.TransferOk, DeviceName, "4.0.1.0"), (result.Results, result.DeviceType, result.Version));
			Assert.Contains(texts, text => text.Contains("MLFB: 6AV0000-0SP00-0AX0") && text.Contains(Texts2.GetString("AbleToInstall")));

			// The info texts must name the image's version and the Ethernet interface with the
			// panel's address.
			Assert.Equal(TransferResults.TransferOk, await service.GetFirmwareInfoAsync(DeviceType, Link, image));
			Assert.Contains(texts, text => text.Contains(Texts2.GetString("DeviceImageText_ImageVersion") + ": 4.0.2.0") && text.Contains("Ethernet (127.0.0.1)"));

			// the panel is no Smart 1000
			Assert.Equal(TransferResults.TransferFailed, (await service.QueryStatusAsync("DEVICE=Smart 1000 IE V4", Link)).Results);
			// The type mismatch is kept as the last error message.
			Assert.Equal(Texts.GetString("WrongTargetDeviceType"), service2.GetLastErrorMessage().ToString());
		}

		[Fact]
		public async Task BootScreenIsUploadedAsPcxAndReset()
		{
			// An 8 by 4 bitmap with one red pixel, turned into the expected bytes by the same
			// PcxConverter.
			using var bitmap = new Bitmap(8, 4);
			bitmap.SetPixel(1, 1, Color.Red);
			string expected = Path.GetTempFileName();
			PcxConverter.Write(bitmap, expected);

			Assert.Equal(TransferResults.TransferOk, await service.SetBootScreen(bitmap, DeviceType, DeviceName, "boot.pcx", Ip));
			// GetBootScreen is reached through the class, not the interface; it returns the folder
			// that holds the downloaded file under the given name.
			var (result, folder) = await ((TransferService2)service).GetBootScreen(DeviceType, DeviceName, Ip, "start.pcx");

			Assert.Equal(TransferResults.TransferOk, result);
			Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(Path.Combine(folder, "start.pcx")));

			Assert.Equal(TransferResults.TransferOk, await service.ResetBootScreen(DeviceType, DeviceName, Ip));
			(_, folder) = await ((TransferService2)service).GetBootScreen(DeviceType, DeviceName, Ip, "start.pcx");
			// After the reset the panel returns its standard image, which differs from the
			// uploaded one.
			Assert.NotEqual(File.ReadAllBytes(expected), File.ReadAllBytes(Path.Combine(folder, "start.pcx")));
		}

		[Fact]
		public async Task ClockIsSetInUtcAndReadInLocalTime()
		{
			// 2030-05-06 07:08:09 built as UTC seconds but used as local wall time; the service is
			// given local-time seconds.
			long local = new DateTimeOffset(2030, 5, 6, 7, 8, 9, TimeSpan.Zero).ToUnixTimeSeconds();

			Assert.Equal(TransferResults.TransferOk, await service.SetRTDateTime(DeviceType, Ip, local));

			// the panel keeps UTC
			DateTime utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(DateTime.UnixEpoch.AddSeconds(local), DateTimeKind.Local));
			Assert.InRange((await TransferClient.Instance.GetSettingAsync(Ip)).DateTime - new DateTimeOffset(utc).ToUnixTimeSeconds(), 0, 5);
			var (result, read) = await service.GetRTDateTime(DeviceType, Ip);
			Assert.Equal(TransferResults.TransferOk, result);
			// Reading through the service turns the UTC value back into the local seconds that
			// were set.
			Assert.InRange(read - local, 0, 5);

			// Puts the panel clock back to the current time.
			await service.SetRTDateTime(DeviceType, Ip, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
			Assert.Equal((TransferResults.TransferFailed, 0L), await service.GetRTDateTime(DeviceType, UnknownHost));
			// The next finished event must report failure.
			Assert.False(Finished());
		}

		[Fact]
		public async Task DiscoveryAndRemotePasswordChangeThePanel()
		{
			var online = (TransferService2)service;
			Assert.Equal(TransferResults.TransferOk, await service.SetNetworkDiscoveryState(DeviceType, Ip, true));
			Assert.Equal((TransferResults.TransferOk, true), await online.GetNetworkDiscoveryState(DeviceType, Ip));
			Assert.Equal(TransferResults.TransferOk, await service.SetNetworkDiscoveryState(DeviceType, Ip, false));
			Assert.Equal((TransferResults.TransferOk, false), await online.GetNetworkDiscoveryState(DeviceType, Ip));

			// once the password is set, the next call asks for it (a job whose prompt is cancelled ends); an empty password deletes the account
			try
			{
				Assert.Equal(TransferResults.TransferOk, await service.SetRemotePassword(DeviceType, Ip, "line-3"));
				// The backup asks for the new password, and the input prompt is answered with the
				// still-empty password field.
				service.Backup(DeviceType, Link, "RECIPES", Path.GetTempFileName());
				Assert.False(Finished());
				password = "line-3";
				Assert.Equal((TransferResults.TransferOk, true), await online.GetRemotePasswordState(DeviceType, Ip));
				// One prompt from the backup and one from the state read, now answered with
				// "line-3".
				Assert.Equal(2, prompts.Count);
				Assert.Equal(TransferResults.TransferOk, await service.SetRemotePassword(DeviceType, Ip, string.Empty));
				Assert.Equal((TransferResults.TransferOk, false), await online.GetRemotePasswordState(DeviceType, Ip));
			}
			finally
			{
				// A null settings result also counts as an account that may still exist, so the
				// account is deleted whenever absence is not proven.
				if ((await TransferClient.Instance.GetSettingAsync(Ip))?.HaveRemoteAccount != false)
				{
					await DeleteAccountAsync("line-3");
				}
			}
		}

		[Fact]
		public async Task WirelessCallsChangeThePanelsWirelessState()
		{
			Assert.Equal(TransferResults.Success, await service2.Set4GNetworkAPNSettingAsync(DeviceType, Ip, new WirelessModuleSetting { IsDeviceEnabled = true, IsAPNEnabled = true, APNName = "plant" }));
			// The "is var" pattern always matches; it only names the read setting so its fields
			// can be compared inline.
			Assert.Equal(("4G", "plant"), (await Wireless()) is var apn ? (apn.WirelessModule, apn.APNName) : default);

			Assert.Equal(TransferResults.Success, await service2.SetWifiSTANetworkAsync(DeviceType, Ip, new WirelessModuleSetting { IsDeviceEnabled = true }));
			Assert.Equal(TransferResults.Success, await service2.SetWifiSTANetworkDHCPAsync(DeviceType, Ip, new WirelessModuleSetting { STAIPAddress = "10.0.0.5", STAIPMask = "255.0.0.0" }));
			Assert.Equal(TransferResults.Success, await service2.SetPLCAccessControlStateAsync(DeviceType, Ip, true));
			WirelessModuleSetting station = await Wireless();
			// The station settings (static address, DHCP off) and PLC access control set by the
			// three calls before all show in one read.
			Assert.Equal(("WIFI", "STA", false, "10.0.0.5", true), (station.WirelessModule, station.WIFIMode, station.DHCPEnable, station.STAIPAddress, station.PLCAccessControl));

			Assert.Equal(TransferResults.Success, await service2.SetWifiAPNetworkAsync(DeviceType, Ip, new WirelessModuleSetting { IsDeviceEnabled = true, APName = "Line 3", APIPAddress = "192.168.7.1" }));
			Assert.Equal(("AP", "Line 3", false), (await Wireless()) is var ap ? (ap.WIFIMode, ap.APName, ap.PLCAccessControl) : default);
			Assert.Equal(TransferResults.Success, await service2.ChangeWifiModuleTypeAsync(DeviceType, Ip, "STA"));
			Assert.Equal(TransferResults.Success, await service2.SetIOTNetworkAsync(DeviceType, Ip, new WirelessModuleSetting { WanIPAddress = "172.16.0.9" }));
			// After the module type change and the IoT call the panel reports a WAN module, STA
			// mode and the WAN address.
			Assert.Equal(("WAN", "STA", "172.16.0.9"), (await Wireless()) is var wan ? (wan.WirelessModule, wan.WIFIMode, wan.WanIPAddress) : default);
			Assert.Equal(TransferResults.Success, await service2.SetWifiNetworkStateAsync(DeviceType, Ip, false));
			Assert.False((await Wireless()).IsDeviceEnabled);

			// the station connects to a network it sees with its password
			Assert.Equal(TransferResults.Success, await service2.RefreshWifiSTANetworkAsync(DeviceType, Ip));
			// A wrong password gives Error, not an exception.
			Assert.Equal(TransferResults.Error, await service2.ConnectToNetworkAsync(DeviceType, Ip, "Workshop", "wrong"));
			Assert.Equal(TransferResults.Success, await service2.ConnectToNetworkAsync(DeviceType, Ip, "Workshop", "workshop-wifi"));
			// Exactly one listed network, Workshop, is connected.
			Assert.Equal(["Workshop"], (await service2.GetWifiSTANetworkListAsync(DeviceType, Ip)).Item2.Where(network => network.connected).Select(network => network.ssid));
			Assert.Equal(TransferResults.Success, await service2.DisconnectCurrentNetworkAsync(DeviceType, Ip));
			Assert.DoesNotContain((await service2.GetWifiSTANetworkListAsync(DeviceType, Ip)).Item2, network => network.connected);

			// An unreachable host gives Error.
			Assert.Equal(TransferResults.Error, await service2.SetWifiNetworkStateAsync(DeviceType, UnknownHost, true));
		}

		[Fact]
		public void CancelStopsARunningDownload()
		{
			// A 64 KiB payload; installed holds the panel's package as it was before, or null if
			// there is none.
			string package = Image("project", DeviceName, "4.0.1.0", new byte[64 * 1024]);
			byte[] installed = File.Exists(panel.DataFile("project.pkg")) ? File.ReadAllBytes(panel.DataFile("project.pkg")) : null;

			service.Transfer(Device(DeviceName, Ip), package, string.Empty);
			// Cancel is sent only once the UPLOADING message shows that the upload has begun,
			// waiting up to 30 s.
			Assert.True(SpinWait.SpinUntil(() => messages.Contains(Texts2.GetString("UPLOADING")), TimeSpan.FromSeconds(30)));

			Assert.True(service.Cancel());

			// The first finished event reports success and the next one reports failure.
			Assert.True(Finished());
			Assert.Contains(Texts.GetString("RequestCancelledByUser"), messages);
			Assert.False(Finished());
			// The panel's package must be exactly what it was before the cancelled upload.
			Assert.Equal(installed, File.Exists(panel.DataFile("project.pkg")) ? File.ReadAllBytes(panel.DataFile("project.pkg")) : null);
		}

		[Fact]
		public void CheckVersionAndFileTransferRunLocally()
		{
			Assert.Equal(TransferResults.TransferOk, service2.CheckVersion(Device(DeviceName, Ip)));
			Assert.True(Finished());
			// Version checking reports exactly two progress steps, 50 and 100.
			Assert.Equal([(short)50, (short)100], progress);

			string target = Path.Combine(Directory.CreateTempSubdirectory("files-").FullName, "copy");
			string file = TempFile("recipe data");
			Assert.Equal(TransferResults.TransferOk, service.FileTransfer(DeviceType, Link, [file], target));
			// The file is copied into the target folder under its own name.
			Assert.Equal("recipe data", File.ReadAllText(Path.Combine(target, Path.GetFileName(file))));
			// A source file that does not exist makes the whole transfer fail.
			Assert.Equal(TransferResults.TransferFailed, service.FileTransfer(DeviceType, Link, [file + ".missing"], target));
		}

		private IHmiDevice Device(string type, string ip)
		{
			var deviceTypes = (IDeviceTypeService)context.GetService(typeof(IDeviceTypeService));
			// Builds a device named "HMI_1" of the given type, reached over Ethernet at the given
			// address through Parameter2.
			return new HmiDevice(context, "HMI_1", deviceTypes.GetDeviceTypeInfo(type, false), new DeviceInterfaceInfo { InterfaceType = "ETHERNET", Parameter2 = ip });
		}

		/// <summary>A full backup of the device with the panel's recipe, a second one and an appended project source.</summary>
		private static string Archive(string device, string recipe, string source)
		{
			var zipped = new MemoryStream();
			using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create))
			{
				foreach ((string name, string content) in new[] { ("bread.csv", "Flour;500"), ("rye.csv", recipe) })
				{
					using var writer = new StreamWriter(zip.CreateEntry("data/recipes/" + name).Open());
					writer.Write(content);
				}
			}
			// The source bytes are appended after the zip, and SourceFileSize gives their count
			// ("source 3" is 8), so the receiver can split them off the end; the count equals the
			// byte count only for single-byte text.
			return Image("fullbackup", device, "4.0.1.0", [.. zipped.ToArray(), .. System.Text.Encoding.UTF8.GetBytes(source)],
				$$"""{"DoRestoreSource":true,"SourceFileSize":{{source.Length}}}""");
		}

		/// <summary>
		/// Reads the panel's state directly through TransferClient, apart from the service under
		/// test.
		/// </summary>
		private static async Task<WirelessModuleSetting> Wireless() => await TransferClient.Instance.GetWirelessModuleAsync(Ip);

		private bool Finished()
		{
			// Each call takes one finished event, waiting up to 60 s, so the calls must match the
			// events in order.
			Assert.True(finished.TryTake(out bool success, TimeSpan.FromSeconds(60)), "no finished event");
			return success;
		}

		private void OnMessage(MessageSeverity severity, string message) => messages.Enqueue(message);

		private void OnStatus(short value) => progress.Enqueue(value);

		/// <summary>
		/// Null texts are stored as empty, so the Contains checks on the texts never meet null.
		/// </summary>
		private void OnText(string text) => texts.Enqueue(text ?? string.Empty);

		private void OnFinished(bool success) => finished.Add(success);

		private int OnMessageBox(string message, string caption, int lastError, int type, int defaultButton)
		{
			prompts.Enqueue("box: " + message);
			// Every box is recorded with a "box: " prefix, which the assertions match on.
			return messageBoxAnswer;
		}

		private string OnInput(string message, string caption)
		{
			prompts.Enqueue("input: " + message);
			// Input prompts are recorded with an "input: " prefix and answered with the current
			// password field.
			return password;
		}
	}
}
