// Tests of the rules TransferClient's jobs rest on: login on demand, cancel, lock, upload limit, cancellation token.
using TransferClientLib;
using Xunit;
using static Transfer.Tests.PanelFixture;

namespace Transfer.Tests
{
	/// <summary>
	/// Shares the panel with the other classes of this collection, so every account made here is
	/// deleted in a finally block.
	/// </summary>
	[Collection(PanelCollection.Name)]
	public class TransferClientRuleTests
	{
		private const string Password = "s3cret";
		private static TransferClient Client => TransferClient.Instance;

		/// <summary>
		/// The user name is always "smart", the account that SetAccountAsync creates.
		/// </summary>
		private static AuthorizationResult Answer(string password) => new AuthorizationResult { User = "smart", Password = password };

		[Fact]
		public async Task UnauthorizedCallAsksForPasswordUntilLoginSucceedsThenRetries()
		{
			await SetAccountAsync(Password);
			try
			{
				// The first prompt (code 0) is answered wrong and the LOGIN_ERROR prompt that
				// follows with the right password, after which the call must go through.
				using var events = new Recorder(prompt => Answer(prompt.Code == 0 ? "wrong" : Password));

				var (ok, info) = await Client.GetDeviceInformationAsync(Ip);

				Assert.True(ok);
				Assert.Equal(DeviceName, info.DeviceName);
				Assert.Equal([0, (int)MessageCodes.LOGIN_ERROR], events.Prompts.Select(prompt => prompt.Code));
			}
			finally
			{
				await DeleteAccountAsync(Password);
			}
		}

		[Fact]
		public async Task CancelPasswordStopsTheCallAsCancelled()
		{
			await SetAccountAsync(Password);
			try
			{
				// Sending ServiceHelper.CANCEL_FLAG as the password cancels the job after a single
				// prompt.
				using var events = new Recorder(prompt => Answer(ServiceHelper.CANCEL_FLAG));

				Assert.False(await Client.GetBackupFileAsync(Ip, "recipes", Path.GetTempFileName()));
				Assert.Single(events.Prompts);
				Assert.Equal([MessageCodes.BACKUP_CANCELLED], events.Finished);
			}
			finally
			{
				await DeleteAccountAsync(Password);
			}
		}

		[Fact]
		public async Task ThirdWrongPasswordLocksWithLockTime()
		{
			await SetAccountAsync(Password);
			try
			{
				// Every prompt is answered wrong except one with code LOGIN_LOCKED, which is
				// cancelled; the recorded codes must match the list exactly.
				using var events = new Recorder(prompt => Answer(prompt.Code == (int)MessageCodes.LOGIN_LOCKED ? ServiceHelper.CANCEL_FLAG : "wrong"));

				Assert.False((await Client.GetDeviceInformationAsync(Ip)).Item1);
				Assert.Equal([0, 1213, 1213, 1216], events.Prompts.Select(prompt => prompt.Code));
				Assert.Equal(LockTime, events.Prompts.Last().Value.LockTime);
			}
			finally
			{
				// Waits LockTime plus 0.5 s, here 2.5 s, so the lock has ended before
				// DeleteAccountAsync logs in.
				await Task.Delay(TimeSpan.FromSeconds(LockTime + 0.5));
				await DeleteAccountAsync(Password);
			}
		}

		[Fact]
		public async Task OversizedUploadReportsEntityTooLarge()
		{
			using var events = new Recorder();

			// MaxUploadSize + 1 = 1048577 bytes, one over the panel's limit.
			Assert.False(await Client.SetBootScreenAsync(Ip, TempFile(new byte[MaxUploadSize + 1])));
			Assert.Contains((int)MessageCodes.REQUESTENTITYTOOLARGE, events.Progress);
		}

		[Fact]
		public async Task CancelledTokenReportsTheOperationsCancelledCode()
		{
			using var events = new Recorder();
			string package = Image("project", DeviceName, "4.0.1.0", new byte[16]);

			// A token that is already cancelled stops the upload, which reports
			// DOWNLOAD_PROJECT_CANCELLED as its only finished event.
			Assert.False(await Client.UploadProjectAsync(Ip, package, null, false, false, cancellationToken: new CancellationToken(true)));
			Assert.Equal([MessageCodes.DOWNLOAD_PROJECT_CANCELLED], events.Finished);
		}
	}
}
