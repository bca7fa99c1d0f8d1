// Test helpers: the SMART panel stand-in started on a fresh data folder, and a recorder of TransferClient's events.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using TransferClientLib;
using Xunit;

namespace Transfer.Tests
{
	/// <summary>
	/// xUnit builds one PanelFixture for every test class marked with this collection name and runs
	/// those classes one after another, so all of them share one panel process and one data folder.
	/// </summary>
	[CollectionDefinition(Name)]
	public class PanelCollection : ICollectionFixture<PanelFixture>
	{
		public const string Name = "SMART panel on port 5001";
	}

	public sealed class PanelFixture : IDisposable
	{
		public const string Ip = "127.0.0.1";
		public const string DeviceName = "Smart 700 IE V4";
		/// <summary>
		/// Uploads above this many bytes (1024 * 1024 = 1048576) are meant to fail; the oversize
		/// test sends one byte more.
		/// </summary>
		public const int MaxUploadSize = 1024 * 1024;
		/// <summary>
		/// Written into panel.json and compared with the LockTime of the lock prompt; the lock test
		/// also waits this long plus half a second before it logs in again.
		/// </summary>
		public const int LockTime = 2;

		/// <summary>
		/// Field initializers run before the constructor body, so this folder already exists when
		/// panel.json is written into it.
		/// </summary>
		public readonly string DataFolder = Directory.CreateTempSubdirectory("smartpanel-").FullName;
		private readonly Process process;
		private readonly StringBuilder output = new StringBuilder();

		public PanelFixture()
		{
			// The $$ raw string keeps JSON's single braces literal while {{...}} inserts the
			// constants; the one network, with its password, is what the wireless tests connect
			// to.
			File.WriteAllText(Path.Combine(DataFolder, "panel.json"), $$"""
				{ "DeviceName": "{{DeviceName}}", "MaxUploadSize": {{MaxUploadSize}}, "StepDelay": 200, "LockTime": {{LockTime}},
				  "Networks": [ { "ssid": "Workshop", "signal": 80, "encrypted": true, "password": "workshop-wifi" } ] }
				""");
			Directory.CreateDirectory(Path.Combine(DataFolder, "data", "recipes"));
			// Gives the backup tests a known entry, data/recipes/bread.csv holding "Flour;500", to
			// find in the downloaded archive.
			File.WriteAllText(Path.Combine(DataFolder, "data", "recipes", "bread.csv"), "Flour;500");

			string dll = typeof(PanelFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SmartPanel").Value;
			// Prefers the host named by DOTNET_HOST_PATH and falls back to "dotnet" on the PATH.
			var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			// ArgumentList passes each entry as one argument, so a data folder path with spaces is
			// not split.
			start.ArgumentList.Add(dll);
			start.ArgumentList.Add(DataFolder);
			process = Process.Start(start);
			// Both handlers run on reader threads, so every access to the buffer takes the same
			// lock that Output takes.
			process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			// Asynchronous reading starts only after both handlers are attached, so no early line
			// is lost.
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			// the panel prints its first line once it listens (it fails when another program has the port)
			for (DateTime until = DateTime.UtcNow.AddSeconds(30); !Output.Contains("SMART panel stand-in"); Thread.Sleep(100))
			{
				// Stops waiting as soon as the process has ended, or after 30 seconds, and reports
				// everything the process printed.
				if (process.HasExited || DateTime.UtcNow > until)
				{
					// A constructor that throws hands no object to xUnit, so the process and
					// folder must be cleaned up here.
					Dispose();
					throw new InvalidOperationException("The SMART panel stand-in did not start:\n" + Output);
				}
			}
		}

		private string Output
		{
			get
			{
				lock (output)
				{
					return output.ToString();
				}
			}
		}

		public string DataFile(string name) => Path.Combine(DataFolder, name);

		public void Dispose()
		{
			// Kill is called only on a process that still runs; WaitForExit lets it end before its
			// data folder is deleted.
			if (!process.HasExited)
			{
				process.Kill();
				process.WaitForExit();
			}
			// Recursive delete also removes what the panel wrote during the tests, such as
			// project.pkg.
			Directory.Delete(DataFolder, true);
		}

		public static string TempFile(byte[] content)
		{
			// GetTempFileName creates an empty file with a unique name, which WriteAllBytes then
			// overwrites.
			string path = Path.GetTempFileName();
			File.WriteAllBytes(path, content);
			return path;
		}

		public static string TempFile(string content) => TempFile(Encoding.UTF8.GetBytes(content));

		/// <summary>A file in the panel's image format (stubs/SmartPanel/FORMAT.md).</summary>
		public static string Image(string template, string device, string release, byte[] payload, string restoreAfter = "")
		{
			// The header is a marker line, key=value lines and an empty line that ends it; the
			// release is written into both Version_ReleaseNo and Version_Build.
			string header = $"SMARTIMAGE\nArtifact_TemplateName={template}\nArtifact_RestoreAfter={restoreAfter}\nFirmware_SupportedFeatures={device}\n"
				+ $"Version_ReleaseNo={release}\nVersion_Build={release}\nVersion_BuildDate=2025-06-30\n\n";
			return TempFile([.. Encoding.UTF8.GetBytes(header), .. payload]);
		}

		/// <summary>Header values and payload of a file in the panel's image format.</summary>
		public static (Dictionary<string, string> Header, byte[] Payload) ReadImage(string path)
		{
			byte[] bytes = File.ReadAllBytes(path);
			// The header ends after the first "\n\n", and end counts both newlines; the character
			// index serves as a byte offset because the headers written here are single-byte text.
			int end = Encoding.UTF8.GetString(bytes).IndexOf("\n\n") + 2;
			// Only lines holding '=' become entries, split at the first '=', so the marker line
			// and the empty line drop out and a value may itself contain '='.
			Dictionary<string, string> header = Encoding.UTF8.GetString(bytes, 0, end).Split('\n').Where(line => line.Contains('='))
				.ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
			return (header, bytes[end..]);
		}

		/// <summary>Sets the panel's account "smart" while none is set (no login needed).</summary>
		public static async Task SetAccountAsync(string password)
		{
			string hash = EncryptionHelper.SHA_512(password);
			// With $$$, JSON's single and double braces stay literal and only {{{hash}}} is filled
			// in; the account name is always "smart".
			Assert.True(await TransferClient.Instance.SaveSettingAsync(Ip, $$$"""{"ModifyAccount":{"username":"smart","password":"{{{hash}}}"}}"""));
		}

		/// <summary>Deletes the panel's account, logging in with its password when asked.</summary>
		public static async Task DeleteAccountAsync(string password)
		{
			// The recorder is kept only for its lifetime: until the method ends it answers the
			// login prompt that the delete call raises.
			using var login = new Recorder(prompt => new AuthorizationResult { User = "smart", Password = password });
			Assert.True(await TransferClient.Instance.SaveSettingAsync(Ip, """{"DeleteAccount":"smart"}"""));
		}
	}

	/// <summary>
	/// Records TransferClient.Instance's events while it lives and answers its login prompts.
	/// </summary>
	public sealed class Recorder : IDisposable
	{
		/// <summary>
		/// ConcurrentQueue lets handlers enqueue from whatever thread raises an event while the
		/// test reads the queues.
		/// </summary>
		public readonly ConcurrentQueue<int> Progress = new ConcurrentQueue<int>();
		public readonly ConcurrentQueue<MessageCodes> Finished = new ConcurrentQueue<MessageCodes>();
		public readonly ConcurrentQueue<Progress> Prompts = new ConcurrentQueue<Progress>();
		private readonly Func<Progress, AuthorizationResult> login;

		public Recorder(Func<Progress, AuthorizationResult> login = null)
		{
			this.login = login;
			// The events belong to the shared singleton, so a recorder that is not disposed keeps
			// recording, and keeps answering prompts, for later tests.
			TransferClient.Instance.TransferInProgressEvent += OnProgress;
			TransferClient.Instance.TransferFinishedEvent += OnFinished;
			TransferClient.Instance.TransferAuthorizationEvent += OnLogin;
		}

		public void Dispose()
		{
			TransferClient.Instance.TransferInProgressEvent -= OnProgress;
			TransferClient.Instance.TransferFinishedEvent -= OnFinished;
			TransferClient.Instance.TransferAuthorizationEvent -= OnLogin;
		}

		private void OnProgress(object sender, TransferInProgressEventArgs e) => Progress.Enqueue(e.Code);

		private void OnFinished(object sender, MessageCodes result) => Finished.Enqueue(result);

		private AuthorizationResult OnLogin(Progress prompt)
		{
			Prompts.Enqueue(prompt);
			// Without a login function the prompt is answered with null.
			return login?.Invoke(prompt);
		}
	}
}
