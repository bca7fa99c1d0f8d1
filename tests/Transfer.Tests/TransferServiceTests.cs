// Tests of TransferService as the start loads it, driving the TransferTool stand-in (stubs/TransferTool) on a fresh panel state per test.
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using EngineeringSystem;
using Siemens.Welrator.Hmi.Utah;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.Device;
using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.Transfer;
using Xunit;

namespace Transfer.Tests
{
	/// <summary>
	/// Runs the transfer service end to end against the panel tool, whose panel list and per-panel
	/// state come from files in a temporary folder named through two environment variables. xUnit
	/// builds a new instance for each test, so each test gets a fresh folder, context and attached
	/// service, and Dispose removes them. The constructor subscribes to the status events and
	/// records messages, progress values, texts, finish results and prompts in thread-safe queues,
	/// which the asserts then read. Commands finish on another thread, so a test blocks in Finished
	/// for one finish event per command. All tests share one collection and so run one after
	/// another, which matters because the environment variables are process-wide.
	/// </summary>
	[CollectionDefinition(Name)]
	public class TransferToolCollection
	{
		/// <summary>
		/// This name ties the collection definition to the Collection attribute below; xUnit runs
		/// the tests of one collection one after another.
		/// </summary>
		public const string Name = "TransferTool panel state";
	}

	[Collection(TransferToolCollection.Name)]
	public sealed class TransferServiceTests : IDisposable
	{
		/// <summary>
		/// The string-based overloads take these key=value lists; in Link the value after '#' in
		/// PARAMS is the host.
		/// </summary>
		private const string DeviceType = "DEVICE=Smart 700 IE V4";
		private const string Link = "INTERFACE=ETHERNET;DEVICE=SMART700IEV4 4.0.1.0;PARAMS=#127.0.0.1";
		private const string Settings = "DEVICE=SMART700IEV4 4.0.1.0";
		/// <summary>
		/// Must match the first field of the line written to panels.txt, or no panel is known at
		/// this host.
		/// </summary>
		private const string Host = "127.0.0.1";
		// on this machine, but no panel answers there
		private const string UnknownHost = "127.0.0.2";

		/// <summary>
		/// A unique folder with this prefix; Dispose deletes it and everything under it.
		/// </summary>
		private readonly string folder = Directory.CreateTempSubdirectory("transfertool-").FullName;
		private readonly UtahContext context = Program.CreateContext();
		/// <summary>
		/// Tests call both this concrete instance and the interface read back from the context, so
		/// both surfaces are exercised.
		/// </summary>
		private readonly TransferService loaded = new TransferService();
		private readonly ITransferService service;
		private readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
		private readonly ConcurrentQueue<short> progress = new ConcurrentQueue<short>();
		private readonly ConcurrentQueue<string> texts = new ConcurrentQueue<string>();
		/// <summary>
		/// A blocking collection lets Finished wait, with a timeout, for events raised on another
		/// thread.
		/// </summary>
		private readonly BlockingCollection<bool> finished = new BlockingCollection<bool>();
		private readonly ConcurrentQueue<string> prompts = new ConcurrentQueue<string>();
		/// <summary>
		/// A plain queue, so the test and the input handler both lock on it.
		/// </summary>
		private readonly Queue<string> inputs = new Queue<string>();
		/// <summary>
		/// Returned for every message box; CancelStopsTheRunningCommand sets it to 2 and expects
		/// the command to end as cancelled.
		/// </summary>
		private int messageBoxAnswer = 1;

		public TransferServiceTests()
		{
			Directory.CreateDirectory(Path.Combine(folder, "state"));
			// Fields are host;type;version;name; the name Panel1 shows up in the wrong-type
			// message that ToolErrorCodesShowTheirMessages expects.
			File.WriteAllText(Path.Combine(folder, "panels.txt"), Host + ";Smart 700 IE V4;V04.00.01.00;Panel1\n");
			Environment.SetEnvironmentVariable("TRANSFERTOOL_PANELS", Path.Combine(folder, "panels.txt"));
			Environment.SetEnvironmentVariable("TRANSFERTOOL_STATE", Path.Combine(folder, "state"));

			// loaded as the start loads it: Attach, PostAttach, then reached through the context
			Assert.True(loaded.Attach(context));
			loaded.PostAttach();
			service = (ITransferService)context.GetService(typeof(ITransferService));
			var status = (ITransferStatus)context.GetService(typeof(ITransferStatus));
			// Recorded as "severity: message", e.g. "Error: " followed by a resource text, which
			// is the form the asserts compare.
			status.TransferServiceMessage += (severity, message) => messages.Enqueue(severity + ": " + message);
			status.TransferServiceStatus += value => progress.Enqueue(value);
			status.TransferServiceSetText += text => texts.Enqueue(text);
			status.TransferServiceFinished += success => finished.Add(success);
			status.TransferServiceMessageBox += (message, caption, lastError, type, defaultButton) =>
			{
				prompts.Enqueue(caption + ": " + message);
				return messageBoxAnswer;
			};
			status.TransferServiceInput += (message, caption) =>
			{
				prompts.Enqueue(caption + ": " + message);
				lock (inputs)
				{
					// With no queued answer the handler returns an empty string instead of
					// blocking.
					return inputs.Count > 0 ? inputs.Dequeue() : string.Empty;
				}
			};
		}

		public void Dispose()
		{
			// Detach would release the TransferTool server as a COM object, which this platform refuses: clean up only
			service.CleanUp();
			Environment.SetEnvironmentVariable("TRANSFERTOOL_PANELS", null);
			Environment.SetEnvironmentVariable("TRANSFERTOOL_STATE", null);
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// The name may hold a slash, e.g. "project/pdata.fwx", giving
		/// folder/state/&lt;host&gt;/project/pdata.fwx.
		/// </summary>
		private string PanelFile(string name) => Path.Combine(folder, "state", Host, name);

		/// <summary>
		/// Ordinal order puts upper case before lower case, so "Recipe_1.csv" comes before
		/// "pdata.fwx" in the expected arrays.
		/// </summary>
		private string[] ProjectOnPanel => Directory.GetFiles(PanelFile("project")).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();

		private bool Finished()
		{
			// Each call consumes exactly one finish event, so a command that should finish once is
			// matched by one call; the assert message names the timeout case.
			Assert.True(finished.TryTake(out bool success, TimeSpan.FromSeconds(20)), "no finished event");
			return success;
		}

		/// <summary>
		/// Expected texts are read from the service's own resources, so the asserts hold whatever
		/// the resource strings say.
		/// </summary>
		private string Text(string key) => UtahApplication.CachedResourceManager(typeof(TransferService)).GetString(key);

		/// <summary>
		/// An ETHERNET device carries the host in parameter2; a USB_STICK device carries the drive
		/// folder in parameter1.
		/// </summary>
		private IHmiDevice Device(string interfaceType, string parameter1, string parameter2)
		{
			var deviceTypes = (IDeviceTypeService)context.GetService(typeof(IDeviceTypeService));
			return new HmiDevice(context, "HMI_1", deviceTypes.GetDeviceTypeInfo("Smart 700 IE V4", false),
				new DeviceInterfaceInfo { InterfaceType = interfaceType, Parameter1 = parameter1, Parameter2 = parameter2 });
		}

		/// <summary>A compiled project: a text transfer info file (UTF-16) that lists its files.</summary>
		private string Project()
		{
			string project = Directory.CreateDirectory(Path.Combine(folder, "project")).FullName;
			File.WriteAllText(Path.Combine(project, "pdata.fwx"), "runtime data");
			File.WriteAllText(Path.Combine(project, "Recipe_1.csv"), "Flour;500");
			string info = Path.Combine(project, "Project1.transfer");
			// The [FILES] section names the two files written above; the panel is expected to
			// receive them and the info file.
			File.WriteAllText(info, "[PROJECT]\r\nName=Project1\r\n[FILES]\r\npdata.fwx\r\nRecipe_1.csv\r\n", System.Text.Encoding.Unicode);
			return info;
		}

		private string Image(string deviceType, string version)
		{
			string image = Path.Combine(folder, "os.img");
			// Header lines, a blank line, then the body;
			// AnImageWithoutVersionFinishesWhereNoMessageBoxHandlerIsSubscribed writes a header
			// without the Version line.
			File.WriteAllText(image, $"DeviceType={deviceType}\nVersion={version}\n\nimage data");
			return image;
		}

		[Fact]
		public void TransferDownloadsTheProjectFilesToThePanel()
		{
			// The PATH option sets the target folder, which the final "into /flash" message
			// reports.
			Assert.Equal(TransferResults.TransferOk, loaded.Transfer(Device("ETHERNET", string.Empty, Host), Project(), "PATH*/flash"));

			Assert.True(Finished());
			// the info file and its files, copied under unique names into a temp folder first
			Assert.Equal(["Recipe_1.csv", "pdata.fwx", "pdata.transfer"], ProjectOnPanel);
			Assert.Equal("runtime data", File.ReadAllText(PanelFile("project/pdata.fwx")));
			Assert.Contains(messages, m => m.EndsWith("into /flash"));
			// The last progress value reported for a completed download is 100.
			Assert.Equal(100, progress.Last());
		}

		[Fact]
		public void TransferSyncRunsTheQueuedDownloadsOneAfterTheOther()
		{
			string info = Project();

			Assert.Equal(TransferResults.TransferOk, loaded.TransferSync(Device("ETHERNET", string.Empty, Host), info));
			// Both calls return TransferOk as soon as they are queued; the failure at the unknown
			// host only shows in its finish event.
			Assert.Equal(TransferResults.TransferOk, loaded.TransferSync(Device("ETHERNET", string.Empty, UnknownHost), info));

			// The first queued download succeeds and the second fails, so only one copy of the
			// three project files lands on the panel.
			Assert.True(Finished());
			Assert.False(Finished());
			Assert.Equal(3, ProjectOnPanel.Length);
			Assert.Contains("Error: " + Text("ConnectFailure"), messages);
		}

		[Fact]
		public void TransferToAUsbStickWritesTheProjectFolderAndFinishesOnce()
		{
			string drive = Directory.CreateDirectory(Path.Combine(folder, "stick")).FullName;

			Assert.Equal(TransferResults.TransferOk, loaded.Transfer(Device("USB_STICK", drive, string.Empty), Project(), string.Empty));

			Assert.True(Finished());
			// A 300 ms wait with no second event shows the stick transfer raises its finish event
			// only once.
			Assert.False(finished.TryTake(out _, 300));
			string projects = Path.Combine(drive, "WELRATOR.HMI", "RT_Projects");
			// Beside the project files the stick folder gets a download task list and a
			// characteristics file.
			Assert.Equal(["DownLoadTask.xml", "ProjectCharacteristics.rdf", "Recipe_1.csv", "pdata.fwx", "pdata.transfer"], Directory.GetFiles(projects).Select(Path.GetFileName).Order(StringComparer.Ordinal));
			Assert.Contains("<File Name=\"pdata.fwx\" />", File.ReadAllText(Path.Combine(projects, "DownLoadTask.xml")));
		}

		[Fact]
		public void BackupAndRestoreRoundTripThroughTheBackupFile()
		{
			// A project must be on the panel first so the full backup has data to archive.
			loaded.Transfer(Device("ETHERNET", string.Empty, Host), Project(), string.Empty);
			Assert.True(Finished());
			string full = Path.Combine(folder, "full backup.psb");
			string recipes = Path.Combine(folder, "recipes.psb");

			// The backup type is passed as "Full" here and "recipes" below; the archive's
			// backup.ini reports it as FULL.
			Assert.Equal(TransferResults.TransferOk, loaded.Backup(Device("ETHERNET", string.Empty, Host), "Full", full));
			Assert.True(Finished());
			Assert.Equal(TransferResults.TransferOk, service.Backup(DeviceType, Link, "recipes", recipes));
			Assert.True(Finished());
			using (ZipArchive archive = ZipFile.OpenRead(full))
			{
				Assert.Contains(archive.Entries, entry => entry.FullName == "data/pdata.fwx");
				Assert.Contains("BackupType=FULL", new StreamReader(archive.GetEntry("backup.ini").Open()).ReadToEnd());
			}

			// With " GET_FILE_INFO" after the path the restore reports the file's details as text,
			// including its backup type.
			Assert.Equal(TransferResults.TransferOk, service.Restore(DeviceType, Link, recipes + " GET_FILE_INFO"));
			Assert.True(Finished());
			Assert.Contains(texts, text => text.Contains("BackupType: RECIPES"));

			// Deleting the file first proves that the full restore writes it back.
			File.Delete(PanelFile("project/pdata.fwx"));
			Assert.Equal(TransferResults.TransferOk, service.Restore(DeviceType, Link, full));
			Assert.True(Finished());
			// The restore raises this message box, which the handler answers with
			// messageBoxAnswer, 1 here.
			Assert.Contains(Text("CategoryRestore") + ": " + Text("TargetAttention"), prompts);
			Assert.Equal("runtime data", File.ReadAllText(PanelFile("project/pdata.fwx")));
		}

		[Fact]
		public void OptionsInstallTheAddOnOnThePanel()
		{
			// Options reports Success rather than TransferOk; the add-on shows up as a file under
			// the panel's options folder.
			Assert.Equal(TransferResults.Success, loaded.Options(DeviceType, Link, "OTHER=Sm@rtServer", "Sm@rtServer"));

			Assert.True(Finished());
			Assert.True(File.Exists(PanelFile("options/Sm@rtServer")));
		}

		[Fact]
		public async Task OSUpdateInstallsTheImageThatTheStatusQueryThenReports()
		{
			string image = Image("Smart 700 IE V4", "V04.01.00.03");

			Assert.Equal(TransferResults.Success, service.OSUpdate(DeviceType, Link, image, string.Empty));
			Assert.True(Finished());
			QueryStatusResult status = await service.QueryStatusAsync(DeviceType, Link);
			// Finished blocks, so it runs on a pool thread rather than inside the async test.
			Assert.True(await Task.Run(Finished));

			Assert.Equal((TransferResults.Success, "Smart 700 IE V4", "4.1.0.3"), (status.Results, status.DeviceType, status.Version));
			// The firmware query reports the image header as text, checked below.
			Assert.Equal(TransferResults.Success, await service.GetFirmwareInfoAsync(DeviceType, Link, image));
			Assert.Contains(texts, text => text == "os.img: DeviceType Smart 700 IE V4, Version V04.01.00.03");
		}

		[Fact]
		public async Task OnlineSettingsRoundTripThroughThePanel()
		{
			// The clock is set to 1000000000; the read-back below allows up to 100 of its units to
			// pass.
			await service.SetRTDateTime(Settings, Host, 1000000000);
			Assert.True(await service.SetNetworkDiscoveryState(Settings, Host, true) == TransferResults.Success);
			string bootScreen = Path.Combine(folder, "boot.bmp");
			// A 4 by 2 bitmap with one red pixel is saved to disk and loaded back for the upload.
			using (var bitmap = new Bitmap(4, 2))
			{
				bitmap.SetPixel(1, 1, Color.Red);
				bitmap.Save(bootScreen);
			}
			Assert.Equal(TransferResults.Success, await service.SetBootScreen(new Bitmap(bootScreen), Settings, "Smart 700 IE V4", "Boot.pcx", Host));

			(TransferResults result, long clock) = await service.GetRTDateTime(Settings, Host);
			Assert.Equal(TransferResults.Success, result);
			Assert.InRange(clock, 1000000000, 1000000100);
			Assert.Equal((TransferResults.Success, true), await loaded.GetNetworkDiscoveryState(Settings, Host));
			(result, string bootScreenFolder) = await loaded.GetBootScreen(Settings, "Smart 700 IE V4", Host, "Boot.pcx");
			// The stored boot screen is a PCX file, whose first header byte is 10.
			Assert.Equal(10, File.ReadAllBytes(Path.Combine(bootScreenFolder, "Boot.pcx"))[0]);

			Assert.Equal(TransferResults.Success, await service.ResetBootScreen(Settings, "Smart 700 IE V4", Host));
			// After the reset there is no boot screen left to read, so the read fails.
			Assert.Equal(TransferResults.Error, (await loaded.GetBootScreen(Settings, "Smart 700 IE V4", Host, "Boot.pcx")).result);
		}

		[Fact]
		public async Task RemotePasswordIsAskedForUntilItIsRemoved()
		{
			Assert.Equal(TransferResults.Success, await service.SetRemotePassword(Settings, Host, "secret"));
			lock (inputs)
			{
				// The first prompt takes "wrong" and the second "secret", giving the two prompts
				// asserted below.
				inputs.Enqueue("wrong");
				inputs.Enqueue("secret");
			}

			Assert.Equal((TransferResults.Success, true), await loaded.GetRemotePasswordState(Settings, Host));
			Assert.Equal([Text("AuthenticationCaption") + ": " + Text("AuthenticationTimeout"), Text("AuthenticationCaption") + ": " + Text("AuthenticationPasswordIncorrect")], prompts);

			// a new session: the download's PWD logs in without asking; the empty password removes the account
			var other = new TransferService();
			other.Attach(Program.CreateContext());
			other.PostAttach();
			Assert.Equal(TransferResults.TransferOk, other.Transfer(Device("ETHERNET", string.Empty, Host), Project(), "PWD*secret|PATH*/flash"));
			// This service has no finish subscriber here, so the test polls until it no longer has
			// a current device, for at most 10 seconds.
			Assert.True(SpinWait.SpinUntil(() => other.CurrentTransferDevice == null, 10000));
			Assert.Equal(3, ProjectOnPanel.Length);
			// An empty password removes the account, so the state below reports no password.
			Assert.Equal(TransferResults.Success, await service.SetRemotePassword(Settings, Host, string.Empty));
			Assert.Equal((TransferResults.Success, false), await loaded.GetRemotePasswordState(Settings, Host));
		}

		[Fact]
		public void FileTransferCopiesIntoTheTargetAndAnEmptyDriveIsRefused()
		{
			string source = Image("Smart 700 IE V4", "V1");
			string target = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "drive")).FullName, "os.img");

			// A plain file transfer reports CLEAN and leaves an exact copy at the target.
			Assert.Equal(TransferResults.CLEAN, service.FileTransfer(DeviceType, "FILE", [source], target));
			Assert.Equal(File.ReadAllText(source), File.ReadAllText(target));

			// A whitespace-only drive is refused with FAULTED, and an empty PARAMS list makes
			// OSUpdate return Error.
			Assert.Equal(TransferResults.FAULTED, loaded.RescueStick(DeviceType, " ", source, Path.Combine(folder, "rescue.zip")));
			Assert.Equal(TransferResults.Error, service.OSUpdate(DeviceType, "INTERFACE=USB_STICK;PARAMS=", source, source));
			// Each refusal adds one DriveEmptyError message and one failed finish event.
			Assert.Equal(["Error: " + Text("DriveEmptyError"), "Error: " + Text("DriveEmptyError")], messages);
			Assert.False(Finished());
			Assert.False(Finished());
		}

		[Fact]
		public void ToolErrorCodesShowTheirMessages()
		{
			// 0x01010000: no panel at the host; 0x03060000: a panel of another type; 0x03020600: a broken backup file
			service.Backup(DeviceType, "INTERFACE=ETHERNET;PARAMS=#" + UnknownHost, "full", Path.Combine(folder, "b.psb"));
			// Each failing command posts an Info message with the detail, then an Error resource
			// text, and finishes with false.
			Assert.False(Finished());
			service.Backup("DEVICE=Smart 1000 IE V4", "INTERFACE=ETHERNET;PARAMS=#" + Host, "full", Path.Combine(folder, "b.psb"));
			Assert.False(Finished());
			File.WriteAllText(Path.Combine(folder, "broken.psb"), "no archive");
			service.Restore(DeviceType, Link, Path.Combine(folder, "broken.psb"));
			Assert.False(Finished());

			Assert.Equal(["Info: No panel answers at " + UnknownHost, "Error: " + Text("ConnectFailure"),
				"Info: Panel1 is a Smart 700 IE V4, not a Smart 1000 IE V4", "Error: " + Text("WrongTargetDeviceType"),
				"Info: No backup file: " + Path.Combine(folder, "broken.psb"), "Error: " + Text("ProjectFileFaulty")], messages);
			// The failed backups leave no backup file behind.
			Assert.False(File.Exists(Path.Combine(folder, "b.psb")));
		}

		[Fact]
		public void AnImageWithoutVersionFinishesWhereNoMessageBoxHandlerIsSubscribed()
		{
			// 0x030C0000 (no version in the image) asks the host's message box, which a caller need not subscribe
			var other = new TransferService();
			other.Attach(Program.CreateContext());
			other.PostAttach();
			var otherFinished = new BlockingCollection<bool>();
			other.TransferServiceFinished += success => otherFinished.Add(success);
			string image = Path.Combine(folder, "noversion.img");
			File.WriteAllText(image, "DeviceType=Smart 700 IE V4\n\nimage data");

			// OSUpdate reports Success for starting the command, while the finish event below
			// carries the failed outcome.
			Assert.Equal(TransferResults.Success, other.OSUpdate(DeviceType, Link, image, string.Empty));

			Assert.True(otherFinished.TryTake(out bool succeeded, TimeSpan.FromSeconds(10)), "no finished event");
			Assert.False(succeeded);
		}

		[Fact]
		public void CancelStopsTheRunningCommand()
		{
			messageBoxAnswer = 2;
			// The message box answer 2 cancels this update, and afterwards Cancel returns false
			// because nothing runs.
			service.OSUpdate(DeviceType, Link, Image("Smart 700 IE V4", "V9"), string.Empty);
			Assert.False(Finished());
			Assert.Contains("Error: " + Text("OperationWasCancelled"), messages);
			Assert.False(service.Cancel());

			loaded.Transfer(Device("ETHERNET", string.Empty, Host), Project(), string.Empty);
			// Transfer returns while the download still runs, so Cancel finds it and returns true.
			Assert.True(loaded.TransferRunning());
			Assert.True(service.Cancel());

			Assert.False(Finished());
			Assert.False(loaded.TransferRunning());
			Assert.Contains("Info: " + Text("RequestCancelledByUser"), messages);
			// The cancelled download leaves no project files on the panel.
			Assert.Empty(ProjectOnPanel);
		}

		[Fact]
		public void CleanUpRemovesTheTempFoldersOfTheDownload()
		{
			// Folders that already existed are excluded, and Single then picks the one holding the
			// copied info file.
			string[] before = Directory.GetDirectories(Path.GetTempPath(), "WCF*");
			loaded.Transfer(Device("ETHERNET", string.Empty, Host), Project(), string.Empty);
			Assert.True(Finished());
			string copied = Directory.GetDirectories(Path.GetTempPath(), "WCF*").Except(before).Single(dir => File.Exists(Path.Combine(dir, "pdata.transfer")));

			service.CleanUp();

			Assert.False(Directory.Exists(copied));
		}

		[Fact]
		public void PrepareMessageResolvesResourceTexts()
		{
			// "@ResID?key?args" fills the resource text with the arguments, "@QuestionID?key"
			// returns the text itself, and an escaped \n becomes a newline.
			Assert.Equal("Project downloaded to HMI_1 (Smart 700 IE V4, ETHERNET: 127.0.0.1).", service.PrepareMessage("@ResID?ChangeLogEntry?HMI_1?Smart 700 IE V4?ETHERNET: 127.0.0.1", false));
			Assert.Equal(Text("TargetAttention"), service.PrepareMessage("@QuestionID?TargetAttention", true));
			Assert.Equal("line 1\nline 2", service.PrepareMessage("line 1\\nline 2", false));
		}
	}
}
