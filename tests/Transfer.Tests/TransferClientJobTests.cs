// Tests of TransferClient's jobs against the SMART panel stand-in: one short test a job.
using System.IO.Compression;
using TransferClientLib;
using Xunit;
using static Transfer.Tests.PanelFixture;

namespace Transfer.Tests
{
	/// <summary>
	/// Shares the one panel process with the other classes of this collection, so every test leaves
	/// the panel as it found it or sets values it reads back itself.
	/// </summary>
	[Collection(PanelCollection.Name)]
	public class TransferClientJobTests
	{
		private static TransferClient Client => TransferClient.Instance;
		private readonly PanelFixture panel;

		/// <summary>
		/// xUnit passes in the collection's single PanelFixture.
		/// </summary>
		public TransferClientJobTests(PanelFixture panel)
		{
			this.panel = panel;
		}

		[Fact]
		public async Task ConnectivityTellsOnlineFromPortNotOpen()
		{
			Assert.Equal(DeviceOnlineState.Online, await Client.DeviceConnectableTestAsync(Ip));
			// nothing listens on this loopback address
			Assert.Equal(DeviceOnlineState.PortNotOpen, await Client.DeviceConnectableTestAsync("127.0.0.2"));
		}

		[Fact]
		public async Task DeviceInformationComesFromThePanel()
		{
			var (ok, info) = await Client.GetDeviceInformationAsync(Ip);

			Assert.True(ok);
			Assert.Equal(DeviceName, info.DeviceName);
			Assert.Equal("02-00-00-00-00-01", info.MACAddress);
		}

		[Fact]
		public async Task BackupDownloadsArchiveWithProgress()
		{
			string file = Path.GetTempFileName();
			// Created before the call so that all its progress and finished events are recorded.
			using var events = new Recorder();

			Assert.True(await Client.GetBackupFileAsync(Ip, "recipes", file));
			// Progress codes arrive as int, so the enum value is cast before it is compared.
			Assert.Contains((int)MessageCodes.BACKING_UP_DATA, events.Progress);
			// Exactly one finished event, and it carries SUCCESSFUL.
			Assert.Equal([MessageCodes.SUCCESSFUL], events.Finished);
			// The backup comes back in the image format: the header names the backup type, and the
			// payload is a zip of the panel's data folder.
			var (header, payload) = ReadImage(file);
			Assert.Equal("recipes", header["Artifact_TemplateName"]);
			using var zip = new ZipArchive(new MemoryStream(payload));
			Assert.Equal("Flour;500", new StreamReader(zip.GetEntry("data/recipes/bread.csv").Open()).ReadToEnd());

			// an unknown type fails
			Assert.False(await Client.GetBackupFileAsync(Ip, "nonsense", file));
			// The same recorder also got the first call's SUCCESSFUL, so only the latest event is
			// checked.
			Assert.Equal(MessageCodes.BACKUP_FAILED, events.Finished.Last());
		}

		[Fact]
		public async Task ProjectUploadInstallsPackageAndSource()
		{
			// A package in the panel's image format, with a separate source file that the panel
			// stores as project.src.
			string package = Image("project", DeviceName, "4.0.1.0", "project"u8.ToArray()), source = TempFile("source 1");
			using var events = new Recorder();

			Assert.True(await Client.UploadProjectAsync(Ip, package, source, false, false));
			Assert.Contains((int)MessageCodes.INSTALLING_PROJECT, events.Progress);
			Assert.Equal([MessageCodes.SUCCESSFUL], events.Finished);
			// The panel keeps the package byte for byte, header included.
			Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(panel.DataFile("project.pkg")));
			Assert.Equal("source 1", File.ReadAllText(panel.DataFile("project.src")));

			// what is no SMART package is refused with the panel's code
			Assert.False(await Client.UploadProjectAsync(Ip, TempFile("no package"), null, false, false));
			// Last is used because the first upload's SUCCESSFUL is still in the queue.
			Assert.Equal(MessageCodes.FILE_PARSING_ERROR, events.Finished.Last());
		}

		[Fact]
		public async Task ProjectSourceDownloadGetsTheInstalledSource()
		{
			string package = Image("project", DeviceName, "4.0.1.0", "project"u8.ToArray()), file = Path.GetTempFileName();
			using var events = new Recorder();

			// An upload with a null source leaves the panel with no source, which the download
			// right after must report with NO_PROJECT_SOURCE.
			Assert.True(await Client.UploadProjectAsync(Ip, package, null, false, false));
			Assert.False(await Client.GetProjectSourceFileAsync(Ip, file));
			Assert.Contains((int)MessageCodes.NO_PROJECT_SOURCE, events.Progress);

			Assert.True(await Client.UploadProjectAsync(Ip, package, TempFile("source 2"), false, false));
			Assert.True(await Client.GetProjectSourceFileAsync(Ip, file));
			Assert.Contains((int)MessageCodes.BACK_TRANSFER_SUCCESSFUL, events.Progress);
			Assert.Equal("source 2", File.ReadAllText(file));
		}

		[Fact]
		public async Task FirmwareUploadUpdatesTheRelease()
		{
			// The panel's release before the test, restored in finally because later tests read
			// the release from the same panel.
			string release = (await Client.GetDeviceInformationAsync(Ip)).Item2.ReleaseNumber;
			using var events = new Recorder();
			try
			{
				// A 4096-byte zero payload behind a header for this device and release 4.0.2.0.
				Assert.True(await Client.UploadFirmwareAsync(Ip, Image("firmware", DeviceName, "4.0.2.0", new byte[4096]), false));
				Assert.Contains((int)MessageCodes.UPDATING_OS, events.Progress);
				// A firmware update finishes with SUCCESSFUL_REBOOT, not SUCCESSFUL.
				Assert.Equal([MessageCodes.SUCCESSFUL_REBOOT], events.Finished);
				Assert.Equal("4.0.2.0", (await Client.GetDeviceInformationAsync(Ip)).Item2.ReleaseNumber);

				// an image for another device is refused
				Assert.False(await Client.UploadFirmwareAsync(Ip, Image("firmware", "Smart 1000 IE V4", "4.0.3.0", new byte[16]), false));
				Assert.Equal(MessageCodes.UPDATE_OS_FAILED, events.Finished.Last());
				// The refused image leaves the release at the value the first update set.
				Assert.Equal("4.0.2.0", (await Client.GetDeviceInformationAsync(Ip)).Item2.ReleaseNumber);
			}
			finally
			{
				// Runs even after a failed assertion, so the shared panel gets its old release
				// back.
				await Client.UploadFirmwareAsync(Ip, Image("firmware", DeviceName, release, new byte[16]), false);
			}
		}

		[Fact]
		public async Task RestoreUploadsArchiveAndProjectSource()
		{
			var zipped = new MemoryStream();
			// The zip is finished only when the ZipArchive is disposed, which is why the archive
			// is read from the stream after this block.
			using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create))
			{
				using (var writer = new StreamWriter(zip.CreateEntry("data/recipes/bread.csv").Open()))
				{
					writer.Write("Flour;500");
				}
				using (var writer = new StreamWriter(zip.CreateEntry("data/useradmin/users.csv").Open()))
				{
					writer.Write("operator");
				}
			}
			// the archive as TransferService2.Restore hands it on: header and zip, the source apart
			string archive = Image("fullbackup", DeviceName, "4.0.1.0", zipped.ToArray(), """{"DoRestoreSource":true,"SourceFileSize":8}""");
			using var events = new Recorder();

			Assert.True(await Client.UploadRestoreFileAsync(Ip, archive, TempFile("source 3"), "fullbackup"));
			Assert.Equal([MessageCodes.RESTORED_SUCCESSFULLY], events.Finished);
			// users.csv exists only in the restored zip, so finding it shows that the archive was
			// unpacked into the panel's data folder.
			Assert.Equal("operator", File.ReadAllText(Path.Combine(panel.DataFolder, "data", "useradmin", "users.csv")));
			Assert.Equal("source 3", File.ReadAllText(panel.DataFile("project.src")));
		}

		[Fact]
		public async Task SettingsReadAndPatch()
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			SettingInfo before = await Client.GetSettingAsync(Ip);
			// The panel clock is read in Unix seconds and must be within a minute of this
			// machine's clock.
			Assert.InRange(before.DateTime, now - 60, now + 60);
			// No account may exist at this point; the rule tests delete theirs in finally blocks.
			Assert.False(before.HaveRemoteAccount);

			// Moves the clock 3600 s ahead; the read-back check allows 10 s either way for time
			// passing.
			Assert.True(await Client.SaveSettingAsync(Ip, $$"""{"DateTime":{{now + 3600}},"NetworkDiscovery":true}"""));
			SettingInfo after = await Client.GetSettingAsync(Ip);
			Assert.InRange(after.DateTime - now, 3590, 3610);
			Assert.True(after.NetworkDiscovery);

			// Puts the clock back to now and turns discovery off again for the tests that follow.
			Assert.True(await Client.SaveSettingAsync(Ip, $$"""{"DateTime":{{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}},"NetworkDiscovery":false}"""));
		}

		[Fact]
		public async Task BootScreenGetSetReset()
		{
			// file receives each download; image is the custom content to upload.
			string file = Path.GetTempFileName(), image = TempFile("custom boot screen");
			Assert.True(await Client.GetBootScreenAsync(Ip, file));
			byte[] standard = File.ReadAllBytes(file);
			Assert.Equal(0x0A, standard[0]); // PCX

			Assert.True(await Client.SetBootScreenAsync(Ip, image));
			Assert.True(await Client.GetBootScreenAsync(Ip, file));
			Assert.Equal("custom boot screen", File.ReadAllText(file));

			Assert.True(await Client.ResetBootScreenAsync(Ip));
			Assert.True(await Client.GetBootScreenAsync(Ip, file));
			// After the reset the panel must hand back exactly the standard bytes read first.
			Assert.Equal(standard, File.ReadAllBytes(file));
		}

		[Fact]
		public async Task WirelessReadScanAndPost()
		{
			// Enables the WIFI module, then switches it to access point mode with a name and
			// address that the read-back compares.
			Assert.True(await Client.PostWirelessWifiSettingAsync(Ip, "wirelessmodule", """{"WirelessModule":"WIFI","DeviceEnable":true}"""));
			Assert.True(await Client.PostWirelessWifiSettingAsync(Ip, "wirelessModule", """{"WIFIMode":"AP","APName":"Panel AP","APIPAddress":"192.168.4.1"}"""));
			WirelessModuleSetting setting = await Client.GetWirelessModuleAsync(Ip);
			Assert.True(setting.IsDeviceEnabled);
			Assert.Equal(("AP", "Panel AP", "192.168.4.1"), (setting.WIFIMode, setting.APName, setting.APIPAddress));
			// A request with an unknown key is refused.
			Assert.False(await Client.PostWirelessWifiSettingAsync(Ip, "wirelessModule", """{"NoSuchSetting":true}"""));

			Assert.True(await Client.PostWirelessWifiSettingAsync(Ip, "wirelessScan", """{"DoRefreshScan":true}"""));
			// The password is checked against the one in panel.json, so a wrong one is refused.
			Assert.False(await Client.PostWirelessWifiSettingAsync(Ip, "wirelessConnect", """{"ssid":"Workshop","password":"wrong","encrypted":true}"""));
			Assert.True(await Client.PostWirelessWifiSettingAsync(Ip, "wirelessConnect", """{"ssid":"Workshop","password":"workshop-wifi","encrypted":true}"""));
			// Single also checks that the scan lists the Workshop network exactly once.
			Assert.True((await Client.GetWifiSTANetworkListAsync(Ip)).Single(network => network.ssid == "Workshop").connected);
			Assert.True(await Client.PostWirelessWifiSettingAsync(Ip, "wirelessConnect", """{"DoDisconnectAP":true}"""));
			Assert.False((await Client.GetWifiSTANetworkListAsync(Ip)).Single(network => network.ssid == "Workshop").connected);
		}

		[Fact]
		public async Task VncServerSettingReadWrite()
		{
			// Sets the server's state and port, which the read-back checks.
			Assert.True(await Client.SetVNCServerSettingAsync(Ip, """{"VNCServerEnable":true,"VNCServerPort":5901}"""));
			VNCServerSetting setting = await Client.GetVNCServerSettingAsync(Ip);
			Assert.True(setting.VNCServerEnable);
			Assert.Equal(5901, setting.VNCServerPort);
		}

		[Fact]
		public async Task NtpSettingReadWriteAndTest()
		{
			Assert.True(await Client.SetNTPSettingAsync(Ip, """{"NTPClientEnable":true,"NTPServerName":"time.plant","NTPSyncInterval":600}"""));
			NTPSetting setting = await Client.GetNTPSettingAsync(Ip);
			// Compares all three values stored by the set call.
			Assert.Equal((true, "time.plant", 600), (setting.NTPClientEnable, setting.NTPServerName, setting.NTPSyncInterval));

			var (ok, time) = await Client.TestNTPServerNameAsync(Ip, """{"TestNTPServer":true,"NTPServerName":"time.plant"}""");
			Assert.True(ok);
			Assert.InRange(time, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60);
			// An empty server name fails and returns 0; ToValueTuple turns the returned Tuple into
			// a value tuple the comparison can match.
			Assert.Equal((false, 0L), (await Client.TestNTPServerNameAsync(Ip, """{"TestNTPServer":true,"NTPServerName":""}""")).ToValueTuple());
		}
	}
}
