/*
 * Talks to a device's HTTPS service on port 5001 to read and write its settings and to move
 * project, firmware, backup, restore and boot-screen files. Every request goes through
 * RunWithLoginAsync, which repeats network failures. When the device answers 401 or 403, it asks
 * the host for credentials through TransferAuthorizationEvent, logs in with a password hashed
 * against a server-issued login ID, and repeats the request. Session cookies live in the shared
 * CookieContainer. Long transfers start a timer that polls the progress endpoint and raises
 * TransferInProgressEvent, then stop it, send a final progress event, wait 100 ms and raise
 * TransferFinishedEvent. TransferResult doubles as the flag that keeps the poll timer rearming.
 */
using Siemens.Welrator.Hmi.Utah.Common;
using Siemens.Welrator.Hmi.Utah.Transfer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace TransferClientLib
{
	/// <summary>
	/// One instance holds the HTTP session, the login state and the progress timer, so transfers
	/// made through it share cookies and the RequestCanceled flag.
	/// </summary>
	public class TransferClient
	{
		private const string DEFAULT_USERNAME = "smart";
		private const string PROGRESS_ID = "WINCC_FLEXIBLE_SMART";
		private const string SET_COOKIE_KEY = "Set-Cookie";
		/// <summary>
		/// Lazily created shared instance handed out by Instance; the constructor is public, so
		/// separate instances with their own cookies can also exist.
		/// </summary>
		private static TransferClient client;
		/// <summary>
		/// Guards the second null check in Instance so two threads racing on first access create
		/// only one client.
		/// </summary>
		private static readonly object lockObject = new object();
		/// <summary>
		/// Reused for every request so the cookies set by the login POST are sent with all later
		/// calls to the device.
		/// </summary>
		private readonly HttpClient httpClient;
		/// <summary>
		/// Fires after 50 ms; the Elapsed handler stops it on entry and restarts it only after its
		/// poll returns, so the next poll is scheduled only when the current one has finished.
		/// </summary>
		private readonly System.Timers.Timer progressTimer = new System.Timers.Timer(UPDATE_PROGRESS_INTERVAL);
		/// <summary>
		/// port
		/// </summary>
		private const string SERVER_PORT = "5001";
		/// <summary>
		/// max request retry times => 5
		/// </summary>
		private const int MAX_REQUEST_TRY_LIMIT = 5;
		/// <summary>
		/// 更新progress信息的时间间隔
		/// </summary>
		private const int UPDATE_PROGRESS_INTERVAL = 50;
		/// <summary>
		/// 进度条延时100毫秒关闭时间
		/// </summary>
		private const int PROGRESSBAR_UPDATE_DELAY_INTERVAL = 100;
		/// <summary>
		/// http timeout
		/// </summary>
		private const int HTTP_TIMEOUT = 120;
		/// <summary>
		/// try time delay
		/// </summary>
		private const int REQUEST_DELAY_INTERVAL = 1000;
		/// <summary>
		/// Thirty-second limit applied by GetAsync, PostAsync, DeleteAsync and the login POST
		/// through their own CancellationTokenSource, because the HttpClient itself has no timeout.
		/// </summary>
		private const int CANCELLATION_EVENT_TIMEOUT = 30000;
		/// <summary>
		/// Credentials last returned by the host's authorization handler; overwritten on each
		/// prompt in PerformLoginAsync.
		/// </summary>
		private AuthorizationResult currentAuthorization;
		/// <summary>
		/// Kept so StopGettingProgress can detach exactly the delegate GetProgressPeriodically
		/// attached.
		/// </summary>
		private System.Timers.ElapsedEventHandler timerElapsedHander;
		/// <summary>
		/// False until the first poll returns a code above OPERATION_IN_PROGRESS and below 1100;
		/// from then on polls go through RunWithLoginAsync, so a 401 can trigger a login prompt.
		/// </summary>
		private bool progressTimerRunning;
		private readonly CookieContainer cookieContainer;
		public const int AUTHORIZATION_CANCELLED = 1;

		public event TransferInProgressEventHandler TransferInProgressEvent;
		public event TransferFinishedEventHandler TransferFinishedEvent;
		/// <summary>
		/// The handler returns the user's credentials, or null to abort the login.
		/// </summary>
		public event TransferAuthorizationEventHandler TransferAuthorizationEvent;


		/// <summary>
		/// Starts as TRANSFER_ERROR; GetProgressPeriodically and StopGettingProgress flip it, and
		/// the poll handler reads it to decide whether to restart the timer.
		/// </summary>
		public MessageCodes TransferResult { get; set; } = MessageCodes.TRANSFER_ERROR;

		/// <summary>
		/// Constructor
		/// </summary>
		public TransferClient()
		{
			// The container is passed to the handler, so cookies from login responses are stored
			// here and replayed on later requests to the same host.
			cookieContainer = new CookieContainer();
			// Limits TLS to versions 1.2 and 1.3 and routes server-certificate checks through
			// ServerCertificateValidationCallbackHandle.
			var httpClientHandler = new HttpClientHandler
			{
				ClientCertificateOptions = ClientCertificateOption.Manual,
				UseCookies = true,
				CookieContainer = cookieContainer,
				SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
				ServerCertificateCustomValidationCallback = ServerCertificateValidationCallbackHandle,
			};
			// An infinite timeout stops large uploads and downloads being cut off by HttpClient's
			// default 100-second limit; shorter calls bound themselves with cancellation tokens
			// instead.
			httpClient = new HttpClient(httpClientHandler)
			{
				Timeout = System.Threading.Timeout.InfiniteTimeSpan
			};

		}

		private bool ServerCertificateValidationCallbackStandardHandle(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return ServerCertificateValidationCallbackHandle(new HttpRequestMessage(), (X509Certificate2)certificate, chain, sslPolicyErrors);
		}

		/// <summary>
		/// Accepts a certificate with no policy errors at once; otherwise it accepts it only if it
		/// chains to the embedded certificates. It throws rather than returning false, and GetAsync
		/// looks for this exception as the inner exception so it can report CertInvalid.
		/// </summary>
		private bool ServerCertificateValidationCallbackHandle(HttpRequestMessage message, X509Certificate2 certificate, X509Chain serverChain, System.Net.Security.SslPolicyErrors errors)
		{
			if (errors == System.Net.Security.SslPolicyErrors.None)
			{
				return true;
			}
			//证书验证
			if (VerifyProdCert(certificate))
			{
				return true;
			}
			throw new CertInvalidException();
		}

		/// <summary>
		/// Builds a chain for the server certificate using only the two embedded certificates. It
		/// returns true only when the chain builds and at least one chain element is one of the
		/// embedded certificates; a missing loaded certificate yields false.
		/// </summary>
		private static bool VerifyProdCert(X509Certificate2 serverCert)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			X509Certificate2 rootcert = LoadCertificateFromResource(FindResourceName(assembly, "rca_prod.crt"));
			X509Certificate2 subcert = LoadCertificateFromResource(FindResourceName(assembly, "ica_prod.crt"));
			if (subcert == null || rootcert == null)
			{
				return false;
			}
			X509Certificate2Collection collection = new X509Certificate2Collection
			{
				rootcert,
				subcert
			};
			X509Chain chain = new X509Chain();
			chain.ChainPolicy.ExtraStore.AddRange(collection);
			// CustomRootTrust with only the embedded root in the trust store means roots in the
			// machine's own stores do not count for this check.
			chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
			chain.ChainPolicy.CustomTrustStore.Add(rootcert);
			// Certificates are not rejected for being expired or not yet valid, and revocation is
			// not checked, so only the issuing chain matters here.
			chain.ChainPolicy.VerificationFlags =
					X509VerificationFlags.IgnoreNotTimeValid
				  | X509VerificationFlags.IgnoreCtlNotTimeValid
				  | X509VerificationFlags.IgnoreNotTimeNested;
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			bool result = chain.Build(serverCert);
			bool collectionResult = false;
			// Stops at the first chain element found among the embedded certificates; one match is
			// enough.
			foreach (var item in chain.ChainElements)
			{
				if (collection.Contains(item.Certificate))
				{
					collectionResult = true;
					break;
				}

			}
			// Both the Build result and the membership check must be true.
			return result & collectionResult;
		}

		/// <summary>
		/// Manifest resource names carry a namespace prefix, so the first name ending with the file
		/// name (case-insensitive) is returned; null when none matches.
		/// </summary>
		private static string FindResourceName(Assembly assembly, string resourceFileName)
		{
			foreach (string fn in assembly.GetManifestResourceNames())
			{
				if (fn.EndsWith(resourceFileName, StringComparison.OrdinalIgnoreCase))
				{
					return fn;
				}
			}
			return null;
		}

		/// <summary>
		/// Reads the whole resource stream into a buffer and builds a certificate from its bytes;
		/// returns null when the assembly has no stream under that name.
		/// </summary>
		private static X509Certificate2 LoadCertificateFromResource(string resourceName)
		{
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
			{
				if (stream == null)
				{
					return null;
				}
				byte[] buffer = new byte[stream.Length];
				stream.Read(buffer, 0, (int)stream.Length);
				return new X509Certificate2(buffer);
			}
		}

		private static X509Certificate2 LoadCertificateStringFromResource(string resourceName)
		{
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
			{
				if (stream == null)
				{
					return null;
				}
				using (StreamReader streamReader = new StreamReader(stream))
				{
					return new X509Certificate2(System.Convert.FromBase64String(streamReader.ReadToEnd()));
				}
			}
		}

		/// <summary>
		/// Double-checked locking: the outer check avoids taking the lock once the client exists,
		/// and the inner check stops a second thread that waited on the lock from creating another
		/// one.
		/// </summary>
		public static TransferClient Instance
		{
			get
			{
				if (client == null)
				{
					lock (lockObject)
					{
						if (client == null)
						{
							client = new TransferClient();
						}
					}
				}
				return client;
			}
		}

		/// <summary>
		/// 请求是否被取消
		/// </summary>
		public bool RequestCanceled { get; private set; }

		public Progress OperationProgress { get; private set; }

		public Task CommandTask { get; private set; }

		public Task<bool> ProgressTask { get; private set; }

		public SynchronizationContext SynchronizationContext { get; set; }

		/// <summary>
		/// 定时指定间隔获取Progress信息，定时器开启
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="progressId"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public bool GetProgressPeriodically(string ip, string progressId, CancellationToken? cancellationToken = default)
		{
			// Marking the operation in progress is what lets the Elapsed handler restart the timer
			// after each poll.
			TransferResult = MessageCodes.OPERATION_IN_PROGRESS;
			// The first polls go out as plain GETs without a login attempt, so an early 401 from
			// the progress endpoint does not prompt the user.
			progressTimerRunning = false;
			//设置计时器时间间隔
			timerElapsedHander = async (object sender, ElapsedEventArgs e) =>
			{
				progressTimer.Stop();
				Progress progress = await GetProgressAsync(ip, progressId, cancellationToken, tryLogin: progressTimerRunning);
				if (progress != null)
				{
					if (progress.Code > (int)MessageCodes.OPERATION_IN_PROGRESS && progress.Code < 1100)
					{
						progressTimerRunning = true;
						TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs(progress.Code, progress.Message, progress.Percent));
					}
				}
				// StopGettingProgress sets TransferResult to SUCCESSFUL, so a poll already in
				// flight when the transfer ends does not restart the timer.
				if (TransferResult == MessageCodes.OPERATION_IN_PROGRESS)
				{
					progressTimer.Start();
				}
			};
			// The handler is added rather than replaced, so each call must be matched by
			// StopGettingProgress before the next one; that is the only place the stored delegate
			// is removed.
			progressTimer.Elapsed += timerElapsedHander;
			progressTimer.Start();
			return true;
		}

		/// <summary>
		/// 停止获取Progress信息,定时器关闭
		/// </summary>
		public void StopGettingProgress()
		{
			// SUCCESSFUL here only ends the polling loop; the real outcome of a transfer is
			// reported through the events.
			TransferResult = MessageCodes.SUCCESSFUL;
			//停止获取Progresss信息
			progressTimerRunning = false;
			if (timerElapsedHander != null)
			{
				// Removing the same delegate instance that was added detaches the poll handler;
				// clearing the field makes a second call a no-op.
				progressTimer.Elapsed -= timerElapsedHander;
				timerElapsedHander = null;
			}
			//退出计时器时间
			progressTimer.Stop();
		}

		/// <summary>
		/// 获取Progress信息
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="progressId"></param>
		/// <param name="cancellationToken"></param>
		/// <param name="tryLogin"></param>
		/// <returns></returns>
		public async Task<Progress> GetProgressAsync(string ip, string progressId, CancellationToken? cancellationToken = default, bool tryLogin = false)
		{
			Progress progress = null;
			string url = "https://" + BuildServerAddr(ip) + "/progress?X-Progress-ID=" + progressId;

			HttpResult<Progress> progressOperation = new HttpResult<Progress>();
			// With tryLogin the poll gets the retry and login handling of RunWithLoginAsync;
			// without it a failed poll just yields null.
			if (tryLogin)
			{
				progressOperation = await RunWithLoginAsync<Progress>(url, () =>
				{
					return GetAsync<Progress>(url);
				});
			}
			else
			{
				progressOperation = await GetAsync<Progress>(url);
			}

			// Null is returned for any failed poll, including a 2xx whose body did not parse.
			if (progressOperation.Success)
			{
				progress = progressOperation.Data;
			}
			progressOperation.ResponseMessage = string.Empty;
			return progress;
		}

		/// <summary>
		/// 客户端通过Tcp连接判断设备是否在线
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<DeviceOnlineState> DeviceConnectableTestAsync(string ip, CancellationToken cancellationToken = default)
		{
			// Tries up to three times; each attempt waits at most 5 seconds for the connect. If
			// every attempt times out or fails for another reason, the state stays Unknown.
			DeviceOnlineState state = DeviceOnlineState.Unknown;
			for (int i = 0; i < 3; i++)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					return state;
				}
				try
				{
					//TCP/5001端口https服务
					using (var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
					{
						using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
						{
							// IPAddress.Parse accepts only address literals; a host name throws
							// here, the catch logs it, and the loop moves on. A host name
							// therefore ends as Unknown after three logged exceptions. The socket
							// is IPv4 only.
							IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(ip), int.Parse(SERVER_PORT));
							// The connect races a 5-second delay; both share the linked token, so
							// cancelling it stops whichever task is still running.
							var connTask = clientSocket.ConnectAsync(endPoint, cts.Token).AsTask();
							var delayTask = Task.Delay(5000, cts.Token);
							var raceTask = await Task.WhenAny(connTask, delayTask);
							//超时判断
							if (raceTask != connTask)
							{
								//取消异步操作
								await cts.CancelAsync();
								continue;
							}
							//连接成功判断
							if (connTask.IsCompletedSuccessfully && clientSocket.Connected)
							{
								//设置并强制SOCKET断开
								clientSocket.DisconnectAsync(false, default);
								state = DeviceOnlineState.Online;
								return state;
							}
							//TCP服务器端口未监听判断
							if (connTask.IsFaulted)
							{
								if (connTask.Exception.InnerException is SocketException socketException &&
									socketException.SocketErrorCode == SocketError.ConnectionRefused)
								{
									state = DeviceOnlineState.PortNotOpen;
									return state;
								}
							}
							// Any other fault, such as an unreachable host, falls through to the
							// next attempt.
							continue;
						}
					}
				}
				catch (Exception ex)
				{
					LogHelper.LogException(this, ex);
				}
			}
			return state;
		}

		/// <summary>
		/// 获取设备信息
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="progressId"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<Tuple<bool, DeviceInfo>> GetDeviceInformationAsync(string ip, string progressId = PROGRESS_ID, CancellationToken? cancellationToken = default)
		{
			String url = "https://" + BuildServerAddr(ip) + "/deviceinfo";
			var operation = await RunWithLoginAsync<DeviceInfo>(url, () =>
			{
				return GetAsync<DeviceInfo>(url);
			});
			DeviceInfo deviceInfo = null;
			if (operation.Success)
			{
				deviceInfo = operation.Data;
			}
			// Item1 is the request's success; Item2 is null when it failed.
			return Tuple.Create<bool, DeviceInfo>(operation.Success, deviceInfo);
		}

		/// <summary>
		/// 获取备份文件
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="backupType"></param>
		/// <param name="backupFile"></param>
		/// <param name="progressId"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<bool> GetBackupFileAsync(string ip, string backupType, string backupFile, string progressId = PROGRESS_ID, CancellationToken? cancellationToken = default)
		{
			string url = $"https://{BuildServerAddr(ip)}/backup?type={backupType}&X-Progress-ID={progressId}";
			// Polling starts before the download so progress events flow while the device prepares
			// and sends the backup.
			GetProgressPeriodically(ip, progressId, cancellationToken);
			var downloadResult = await RunWithLoginAsync<Boolean>(url, () =>
			{
				return DownloadFileAsync(url, backupFile, cancellationToken);
			});
			Progress progress;
			// Outcome precedence is success first, then cancellation (either the flag or the
			// result status), then failure; each maps to its own backup code.
			if (downloadResult.Success)
			{
				progress = new Progress { Code = (int)MessageCodes.SUCCESSFUL, Percent = 100 };
			}
			else if (RequestCanceled || downloadResult.Status == HttpStatusCodeEX.RequestCanceled)
			{
				progress = new Progress { Code = (int)MessageCodes.BACKUP_CANCELLED, Percent = 0 };
			}
			else
			{
				progress = new Progress { Code = (int)MessageCodes.BACKUP_FAILED, Percent = 0 };
			}
			// Polling stops before the final event, so a late poll cannot send a stale percentage
			// after the final one.
			StopGettingProgress();
			TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs(progress.Code, progress.Message, progress.Percent));
			// The 100 ms gap lets the final progress event be shown before the finished event
			// follows.
			await Task.Delay(PROGRESSBAR_UPDATE_DELAY_INTERVAL);
			TransferFinishedEvent?.Invoke(this, (MessageCodes)progress.Code);
			// True only when the response was 2xx and the file was written without an exception.
			return downloadResult.Data;
		}

		/// <summary>
		/// 上传项目
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="projectPackagePath"></param>
		/// <param name="projectSourceFilePath"></param>
		/// <param name="overwriteReceip"></param>
		/// <param name="overwriteUserData"></param>
		/// <param name="progressId"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<bool> UploadProjectAsync(string ip, string projectPackagePath, string projectSourceFilePath, bool overwriteReceip, bool overwriteUserData, string progressId = PROGRESS_ID, CancellationToken? cancellationToken = default)
		{
			// Reading /setting first checks that the device is reachable and that login works.
			// When it returns null, the method reports a failure and returns before polling
			// starts.
			var setting = await GetSettingAsync(ip);
			if (setting == null)
			{
				TransferFinishedEvent?.Invoke(this, MessageCodes.DOWNLOAD_PROJECT_FAILED);
				return false;
			}
			// The booleans use their default ToString, so the query reads coverRecipe=True or
			// False with capitals, unlike the lowercased reset flag in UploadFirmwareAsync.
			string url = $"https://{BuildServerAddr(ip)}/project?coverRecipe={overwriteReceip}&coverUserData={overwriteUserData}&X-Progress-ID={progressId}";
			GetProgressPeriodically(ip, progressId, cancellationToken);
			// The source path may be null or empty; UploadFileAsync skips such entries, so only
			// the package is sent then.
			List<string> fileList = new List<string> { projectPackagePath, projectSourceFilePath };

			var uploadResult = await RunWithLoginAsync<Boolean>(url, () =>
			{
				return UploadFileAsync(url, fileList, cancellationToken);
			});
			Progress progress;
			if (uploadResult.Success)
			{
				progress = new Progress { Code = (int)MessageCodes.SUCCESSFUL, Percent = 100 };
			}
			else if (RequestCanceled || uploadResult.Status == HttpStatusCodeEX.RequestCanceled)
			{
				progress = new Progress { Code = (int)MessageCodes.DOWNLOAD_PROJECT_CANCELLED, Percent = 0 };
			}
			else
			{
				// On failure the device's response body is read as a Progress so its own code
				// reaches the host. A body that does not parse, such as exception text, falls back
				// to DOWNLOAD_PROJECT_FAILED.
				try
				{
					JsonSerializerOptions jsonSerializerOptions = new System.Text.Json.JsonSerializerOptions
					{
						PropertyNameCaseInsensitive = true
					};
					progress = JsonSerializer.Deserialize<Progress>(uploadResult.ResponseMessage, jsonSerializerOptions);
				}
				catch
				{
					progress = new Progress { Code = (int)MessageCodes.DOWNLOAD_PROJECT_FAILED, Percent = 0 };
				}
			}
			StopGettingProgress();
			TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs(progress.Code, progress.Message, progress.Percent));
			await Task.Delay(PROGRESSBAR_UPDATE_DELAY_INTERVAL);
			TransferFinishedEvent?.Invoke(this, (MessageCodes)progress.Code);
			return uploadResult.Data;
		}

		/// <summary>
		/// 上传固件
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="filePath"></param>
		/// <param name="isBoot"></param>
		/// <param name="progressId"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<bool> UploadFirmwareAsync(string ip, string filePath, bool isBoot, string progressId = PROGRESS_ID, CancellationToken? cancellationToken = default)
		{
			var setting = await GetSettingAsync(ip);
			if (setting == null)
			{
				TransferFinishedEvent?.Invoke(this, MessageCodes.UPDATE_OS_FAILED);
				return false;
			}
			// isBoot is lowercased, so the query reads reset=true or reset=false.
			string url = $"https://{BuildServerAddr(ip)}/updateOS?reset={isBoot.ToString().ToLower()}&X-Progress-ID={progressId}";

			GetProgressPeriodically(ip, progressId, cancellationToken);
			var uploadResult = await RunWithLoginAsync<Boolean>(url, () =>
			{
				return UploadFileAsync(url, filePath, cancellationToken);
			});
			Progress progress;
			if (uploadResult.Success)
			{
				// A successful firmware upload reports SUCCESSFUL_REBOOT rather than SUCCESSFUL.
				progress = new Progress { Code = (int)MessageCodes.SUCCESSFUL_REBOOT, Percent = 100 };
			}
			else if (RequestCanceled || uploadResult.Status == HttpStatusCodeEX.RequestCanceled)
			{
				progress = new Progress { Code = (int)MessageCodes.UPDATE_OS_CANCELLED, Percent = 0 };
			}
			else
			{
				progress = new Progress { Code = (int)MessageCodes.UPDATE_OS_FAILED, Percent = 0 };
			}
			StopGettingProgress();
			TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs(progress.Code, progress.Message, progress.Percent));
			await Task.Delay(PROGRESSBAR_UPDATE_DELAY_INTERVAL);
			TransferFinishedEvent?.Invoke(this, (MessageCodes)progress.Code);
			return uploadResult.Data;
		}

		/// <summary>
		/// 上传Restore包
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="filePath"></param>
		/// <param name="projectSourceFilePath"></param>
		/// <param name="restoreType"></param>
		/// <param name="progressId"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<bool> UploadRestoreFileAsync(string ip, string filePath, string projectSourceFilePath, string restoreType, string progressId = PROGRESS_ID, CancellationToken? cancellationToken = default)
		{
			var setting = await GetSettingAsync(ip);
			if (setting == null)
			{
				TransferFinishedEvent?.Invoke(this, MessageCodes.RESTORE_FAILED);
				return false;
			}
			string url = "https://" + BuildServerAddr(ip) + "/restore?X-Progress-ID=" + progressId;
			GetProgressPeriodically(ip, progressId, cancellationToken);
			var uploadResult = await RunWithLoginAsync<Boolean>(url, () =>
			{
				return UploadFileAsync(url, filePath, cancellationToken);
			});
			// The project source goes to /projectsource only after the restore package succeeded
			// and a path was given. The restore url passed to RunWithLoginAsync is used only to
			// take the host for a login, and that host is the same.
			if (uploadResult.Success && !string.IsNullOrEmpty(projectSourceFilePath))
			{
				uploadResult = await RunWithLoginAsync<Boolean>(url, () =>
				{
					return UploadFileAsync($"https://{BuildServerAddr(ip)}/projectsource", projectSourceFilePath, cancellationToken);
				});
			}
			Progress progress;
			if (uploadResult.Success)
			{
				// The comparison is exact and case-sensitive; any other restoreType reports
				// DATA_RESTORED_SUCCESSFULLY.
				if (restoreType == "fullbackup")
				{
					progress = new Progress { Code = (int)MessageCodes.RESTORED_SUCCESSFULLY, Percent = 100 };
				}
				else
				{
					progress = new Progress { Code = (int)MessageCodes.DATA_RESTORED_SUCCESSFULLY, Percent = 100 };
				}
			}
			else if (RequestCanceled || uploadResult.Status == HttpStatusCodeEX.RequestCanceled)
			{
				progress = new Progress { Code = (int)MessageCodes.RESTORE_CANCELLED, Percent = 0 };
			}
			else
			{
				progress = new Progress { Code = (int)MessageCodes.RESTORE_FAILED, Percent = 0 };
			}
			StopGettingProgress();
			TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs(progress.Code, progress.Message, progress.Percent));
			await Task.Delay(PROGRESSBAR_UPDATE_DELAY_INTERVAL);
			TransferFinishedEvent?.Invoke(this, (MessageCodes)progress.Code);
			return uploadResult.Data;
		}

		/// <summary>
		/// 获取设置
		/// </summary>
		/// <param name="ip"></param>
		/// <returns></returns>
		public async Task<SettingInfo> GetSettingAsync(string ip)
		{
			string url = "https://" + BuildServerAddr(ip) + "/setting";
			// Besides its own callers, the upload methods use this as a reachability and login
			// gate before they start.
			HttpResult<SettingInfo> result = await RunWithLoginAsync(url, () =>
			{
				return GetAsync<SettingInfo>(url);
			});
			if (result.Success)
			{
				return result.Data;
			}
			return null;
		}

		/// <summary>
		/// 保存设置
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="json"></param>
		/// <returns></returns>
		public async Task<bool> SaveSettingAsync(string ip, string json)
		{
			string url = "https://" + BuildServerAddr(ip) + "/setting";
			// The response body is parsed as a Progress, but only the success flag is returned.
			HttpResult<Progress> result = await RunWithLoginAsync<Progress>(url, () =>
			{
				return PostAsync<Progress>(url, json);
			});
			return result.Success;
		}

		/// <summary>
		/// 获取上一个Boot Screen 图片
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="tempfilePath"></param>
		/// <returns></returns>
		public async Task<bool> GetBootScreenAsync(string ip, string tempfilePath)
		{
			string url = $"https://{BuildServerAddr(ip)}/bootscreen";
			// Bounds the download to 120 seconds, since the shared HttpClient has no timeout of
			// its own.
			using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(HTTP_TIMEOUT));
			HttpResult<bool> result = await RunWithLoginAsync<bool>(url, () => DownloadFileAsync(url, tempfilePath, cts.Token));
			return result.Success;
		}

		/// <summary>
		/// 设置 Boot Screen 图片
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public async Task<bool> SetBootScreenAsync(string ip, string filePath)
		{
			string url = $"https://{BuildServerAddr(ip)}/bootscreen";
			using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(HTTP_TIMEOUT));
			HttpResult<Boolean> result = await RunWithLoginAsync<Boolean>(url, () =>
			{
				// A single file is sent under the form field name file.
				return UploadFileAsync(url, filePath, cts.Token);
			});
			return result.Success;
		}

		/// <summary>
		/// 重置成默认 Boot Screen 图片
		/// </summary>
		/// <param name="ip"></param>
		/// <returns></returns>
		public async Task<bool> ResetBootScreenAsync(string ip)
		{
			string url = "https://" + BuildServerAddr(ip) + "/bootscreen";
			HttpResult<Progress> result = await RunWithLoginAsync<Progress>(url, () =>
			{
				// Resets the boot screen with a DELETE to the same endpoint that
				// GetBootScreenAsync and SetBootScreenAsync use.
				return DeleteAsync<Progress>(url);
			});
			return result.Success;
		}

		/// <summary>
		/// 获取无线模块设置
		/// </summary>
		/// <param name="ip"></param>
		/// <returns></returns>
		public async Task<WirelessModuleSetting> GetWirelessModuleAsync(string ip)
		{
			string url = $"https://{BuildServerAddr(ip)}/wirelessmodule";
			HttpResult<WirelessModuleSetting> result = await RunWithLoginAsync<WirelessModuleSetting>(url, () =>
			{
				return GetAsync<WirelessModuleSetting>(url);
			});

			// 如果设备在启动中或与HmiRuntime通讯异常，会返回其他错误码，进行后续请求。
			for (var tryCount = 0; !result.Success
				&& result.Status != HttpStatusCodeEX.Unauthorized
				&& result.Status != HttpStatusCodeEX.Forbidden
				&& tryCount < MAX_REQUEST_TRY_LIMIT; tryCount++)
			{
				await Task.Delay(REQUEST_DELAY_INTERVAL);

				result = await RunWithLoginAsync<WirelessModuleSetting>(url, () =>
				{
					return GetAsync<WirelessModuleSetting>(url);
				});
			}
			if (result.Success)
			{
				return result.Data;
			}
			return null;
		}

		/// <summary>
		/// wifi sta 扫描附近wifi
		/// </summary>
		/// <param name="ip"></param>
		/// <returns></returns>
		public async Task<List<STANetworkModel>> GetWifiSTANetworkListAsync(string ip)
		{
			string url = $"https://{BuildServerAddr(ip)}/wirelessScan";
			// The response body must be a JSON array; the list is null on failure.
			HttpResult<List<STANetworkModel>> result = await RunWithLoginAsync<List<STANetworkModel>>(url, () =>
			{
				return GetAsync<List<STANetworkModel>>(url);
			});
			if (result.Success)
			{
				return result.Data;
			}
			return null;
		}
		/// <summary>
		/// 获取VNCServer设置
		/// </summary>
		/// <param name="ip"></param>
		/// <returns></returns>
		public async Task<VNCServerSetting> GetVNCServerSettingAsync(string ip)
		{
			string url = $"https://{BuildServerAddr(ip)}/vncserversetting";
			HttpResult<VNCServerSetting> result = await RunWithLoginAsync<VNCServerSetting>(url, () =>
			{
				return GetAsync<VNCServerSetting>(url);
			});
			if (result.Success)
			{
				return result.Data;
			}
			return null;
		}

		/// <summary>
		/// 获取项目源文件
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="tempfilePath"></param>
		/// <param name="progressId"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<bool> GetProjectSourceFileAsync(string ip, string tempfilePath, string progressId = PROGRESS_ID, CancellationToken? cancellationToken = default)
		{
			// The progress id goes in the query so the poll timer can follow this download.
			string url = $"https://{BuildServerAddr(ip)}/projectsource?X-Progress-ID={progressId}";
			GetProgressPeriodically(ip, progressId, cancellationToken);
			var result = await RunWithLoginAsync<bool>(url, () =>
			{
				return DownloadFileAsync(url, tempfilePath, cancellationToken);
			});
			if (result.Success)
			{
				// Success is reported as BACK_TRANSFER_SUCCESSFUL at 100 percent.
				TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs((int)MessageCodes.BACK_TRANSFER_SUCCESSFUL, "", 100));
			}
			else { 
				// ExpectationFailed is the status DownloadFileAsync sets for exceptions that are
				// neither cancellation nor IO errors.
				if (result.Status == HttpStatusCodeEX.ExpectationFailed)
				{
					TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs((int)MessageCodes.GET_PROJECT_SOURCE_FAILED, "", 0));
				}
				else
				{
				// Other failures read the body as a Progress. Only NO_PROJECT_SOURCE and
				// TRANSFER_ERROR are forwarded; any other parsed code sends no event. A body that
				// does not parse, such as the exception text left by a cancelled request, sends
				// TRANSFER_ERROR.
				JsonSerializerOptions jsonSerializerOptions = new System.Text.Json.JsonSerializerOptions
				{
					PropertyNameCaseInsensitive = true
				};
				try
				{
					var progress = JsonSerializer.Deserialize<Progress>(result.ResponseMessage, jsonSerializerOptions);
					if (progress.Code == (int)MessageCodes.NO_PROJECT_SOURCE)
					{
						TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs((int)MessageCodes.NO_PROJECT_SOURCE, "", 0));
					}
					else if (progress.Code == (int)MessageCodes.TRANSFER_ERROR)
					{
						TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs((int)MessageCodes.TRANSFER_ERROR, "", 0));
					}
				}
				catch
				{ 
					TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs((int)MessageCodes.TRANSFER_ERROR, "", 0));
				}
				}
		}
		
			// Unlike the other transfer methods, this one raises no TransferFinishedEvent; the
			// host learns the result from the progress events and the return value.
			StopGettingProgress();
			return result.Success;
		}
		
		/// <summary>
		/// 获取NTP设置
		/// </summary>
		/// <param name="ip"></param>
		/// <returns></returns>
		public async Task<NTPSetting> GetNTPSettingAsync(string ip)
		{
			string url = $"https://{BuildServerAddr(ip)}/NTPsettings";
			HttpResult<NTPSetting> result = await RunWithLoginAsync<NTPSetting>(url, () =>
			{
				return GetAsync<NTPSetting>(url);
			});
			if (result.Success)
			{
				return result.Data;
			}
			return null;
		}
		/// <summary>
		/// 设置wifi相关服务
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="interfaceName"></param>
		/// <param name="json"></param>
		/// <returns></returns>
		public async Task<bool> PostWirelessWifiSettingAsync(string ip, string interfaceName, string json)
		{
			// interfaceName becomes the whole path segment, so the caller chooses which wireless
			// endpoint receives the JSON.
			string url = $"https://{BuildServerAddr(ip)}/{interfaceName}";
			HttpResult<Progress> result = await RunWithLoginAsync<Progress>(url, () =>
			{
				return PostAsync<Progress>(url, json);
			});
			return result.Success;
		}

		/// <summary>
		/// 设置VNCServer设置
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="json"></param>
		/// <returns></returns>
		public async Task<bool> SetVNCServerSettingAsync(string ip, string json)
		{
			string url = "https://" + BuildServerAddr(ip) + "/vncserversetting";
			HttpResult<Progress> result = await RunWithLoginAsync<Progress>(url, () =>
			{
				return PostAsync<Progress>(url, json);
			});
			return result.Success;
		}

		/// <summary>
		/// 设置NTP服务
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="json"></param>
		/// <returns></returns>
		public async Task<bool> SetNTPSettingAsync(string ip, string json)
		{
			string url = "https://" + BuildServerAddr(ip) + "/NTPsettings";
			HttpResult<Progress> result = await RunWithLoginAsync<Progress>(url, () =>
			{
				return PostAsync<Progress>(url, json);
			});
			return result.Success;
		}
		/// <summary>
		/// 测试Ntp服务
		/// </summary>
		/// <param name="ip"></param>
		/// <param name="json"></param>
		/// <returns></returns>
		public async Task<Tuple<bool, long>> TestNTPServerNameAsync(string ip, string json)
		{
			// Posts to the same endpoint as SetNTPSettingAsync, but reads the reply as sync
			// information.
			string url = "https://" + BuildServerAddr(ip) + "/NTPsettings";
			HttpResult<NTPSyncInfo> result = await RunWithLoginAsync<NTPSyncInfo>(url, () =>
			{
				return PostAsync<NTPSyncInfo>(url, json);
			});
			// The sync time is 0 when no data came back, so check Item1 before trusting it.
			return Tuple.Create<bool, long>(result.Success,result.Data== null?0: result.Data.Value.NTPClientSyncTime);
		}
		//Private
		private static string BuildServerAddr(string ip)
		{
			// SERVER_PORT is a non-empty constant, so this always yields ip:5001.
			return string.IsNullOrWhiteSpace(SERVER_PORT) ? ip : ip + ":" + SERVER_PORT;
		}

		/// <summary>
		/// Every request clears RequestCanceled, including progress polls running beside a
		/// transfer, so the transfer methods also check the result status for cancellation.
		/// </summary>
		private void BeforeResquestHandle()
		{
			RequestCanceled = false;
		}

		private static string GetIPFromURL(string url)
		{
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
			{
				return string.Empty;
			}
			return uri.Host;
		}

		/// <summary>
		/// Hashes the password, appends the server's loginID and hashes again, so the value posted
		/// changes with each loginID while the password itself is never posted.
		/// </summary>
		private static string GetHashPassword(string password, string loginId)
		{
			return EncryptionHelper.SHA_512(EncryptionHelper.SHA_512(password) + loginId);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="url"></param>
		/// <param name="filePath"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<HttpResult<bool>> UploadFileAsync(String url, String filePath, CancellationToken? cancellationToken = default)
		{
			// Wraps the single path in a list so both overloads share one upload path.
			return await UploadFileAsync(url, new List<string>() { filePath }, cancellationToken);
		}

		/// <summary>
		/// Sends each non-empty path as a multipart part. The open file streams are kept in a list
		/// so the finally block can close them after the response, or after a failure part-way
		/// through opening them.
		/// </summary>
		private async Task<HttpResult<bool>> UploadFileAsync(String url, List<String> fileList, CancellationToken? cancellationToken = default)
		{
			BeforeResquestHandle();

			HttpResult<Boolean> result = new HttpResult<Boolean>();
			bool isSuccess = false;
			HttpResponseMessage httpResponse = null;
			List<FileStream> fileStreams = new List<FileStream>();
			try
			{
				MultipartFormDataContent mulitpartFormDataContent = new MultipartFormDataContent();

				HttpContent httpContent;

				// 动态添加任意数量的文件到内容
				for (int i = 0; i < fileList.Count; i++)
				{
					string filePath = fileList[i];
					if (string.IsNullOrEmpty(filePath))
					{
						continue;
					}
					FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
					fileStreams.Add(fileStream);
					httpContent = new StreamContent(fileStream);
					httpContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
					// Setting the length from the file size gives each part a known
					// Content-Length.
					httpContent.Headers.ContentLength = fileStream.Length;

					// Field names are file, file2, file3 and so on by list position. If the first
					// path is empty and the second is given, that second file is still named
					// file2.
					string fileIndexString = (i > 0 ? (i + 1).ToString() : string.Empty);
					httpContent.Headers.ContentDisposition =
						new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
						{
							Name = "\"file" + fileIndexString + "\"",
							FileName = "\"" + Path.GetFileName(filePath) + "\""
						};
					mulitpartFormDataContent.Add(httpContent);
				}

				// Removes the quotes around the boundary parameter in the Content-Type header, so
				// the boundary is sent bare.
				var boundaryValue = mulitpartFormDataContent.Headers.ContentType.Parameters.FirstOrDefault(p => p.Name == "boundary");
				boundaryValue.Value = boundaryValue.Value.Replace("\"", string.Empty);

				if (cancellationToken.HasValue)
				{
					httpResponse = await httpClient?.PostAsync(url, mulitpartFormDataContent, cancellationToken.Value);
				}
				else
				{
					httpResponse = await httpClient?.PostAsync(url, mulitpartFormDataContent);
				}
				// Status and body are kept even for non-2xx replies so RunWithLoginAsync can react
				// to 401, 403 and 413.
				result.ResponseMessage = await httpResponse.Content.ReadAsStringAsync();
				result.Status = (HttpStatusCodeEX)httpResponse.StatusCode;
				if (httpResponse.IsSuccessStatusCode)
				{
					isSuccess = true;
				}
			}
			catch (System.Exception ex)
			{
				LogHelper.WriteLog("httpClient request excepition, url: " + url + "\r\nMessage: " + ex.ToString());
				result.Status = HttpStatusCodeEX.ExpectationFailed;
				result.ResponseMessage += ex.Message;
				result.ResponseMessage += ex.StackTrace;
				// Cancellation or a cancelled token gives RequestCanceled; every other exception,
				// including network failures, stays ExpectationFailed. Upload failures are
				// therefore never repeated by the retry loop in RunWithLoginAsync. The exception
				// message and stack trace are appended to ResponseMessage.
				if (ex is TaskCanceledException || (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested))
				{
					RequestCanceled = true;
					result.Status = HttpStatusCodeEX.RequestCanceled;
				}
				isSuccess = false;
			}
			finally
			{
				foreach (FileStream stream in fileStreams)
				{
					stream.Dispose();
				}

				if (httpResponse != null)
				{
					httpResponse.Dispose();
				}
			}
			result.Data = isSuccess;
			return result;
		}

		private async Task<HttpResult<bool>> DownloadFileAsync(String url, String filePath, CancellationToken? cancellationToken = default)
		{
			BeforeResquestHandle();

			HttpResult<Boolean> result = new HttpResult<Boolean>();
			bool isSuccess = false;
			HttpResponseMessage httpResponse = null;

			try
			{
				// GetAsync without a completion option buffers the whole response. The body is
				// read as text into ResponseMessage and then streamed from the buffer into the
				// file.
				httpResponse = (cancellationToken.HasValue ?
					await httpClient?.GetAsync(url, cancellationToken.Value) :
					await httpClient?.GetAsync(url));
				result.ResponseMessage = await httpResponse.Content.ReadAsStringAsync();
				result.Status = (HttpStatusCodeEX)httpResponse.StatusCode;
				if (httpResponse.IsSuccessStatusCode)
				{
					isSuccess = true;
					// isSuccess is already true here, but an exception while writing sends control
					// to the catch, which sets it back to false.
					Stream contentStream = await httpResponse.Content.ReadAsStreamAsync();
					// FileMode.Create overwrites an existing file at that path.
					using (System.IO.FileStream fs = new FileStream(path: filePath, mode: FileMode.Create, access: FileAccess.Write, share: FileShare.None))
					{
						await contentStream.CopyToAsync(fs);
					}
				}
			}
			catch (System.Exception ex)
			{
				LogHelper.WriteLog("httpClient request excepition, url: " + url + "\r\nMessage: " + ex.ToString());
				result.Status = HttpStatusCodeEX.ExpectationFailed;
				result.ResponseMessage += ex.Message;
				result.ResponseMessage += ex.StackTrace;
				if (ex is TaskCanceledException || (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested))
				{
					RequestCanceled = true;
					result.Status = HttpStatusCodeEX.RequestCanceled;
				}
				else if (ex is IOException)
				{
					result.Status = HttpStatusCodeEX.IOException;
				}
				isSuccess = false;
			}
			finally
			{
				if (httpResponse != null)
				{
					httpResponse.Dispose();
				}
			}
			result.Data = isSuccess;
			return result;
		}

		/// <summary>
		/// GET with a 30-second limit. The body is deserialized only on 2xx, otherwise Data keeps
		/// its default. A 2xx body that fails to parse lands in the catch and turns the status into
		/// ExpectationFailed.
		/// </summary>
		private async Task<HttpResult<T>> GetAsync<T>(String url)
		{
			BeforeResquestHandle();

			HttpResult<T> result = new HttpResult<T>();
			try
			{
				using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(CANCELLATION_EVENT_TIMEOUT));
				using HttpResponseMessage response = await httpClient?.GetAsync(url, cts.Token);
				result.ResponseMessage = await response.Content.ReadAsStringAsync();
				result.Status = (HttpStatusCodeEX)response.StatusCode;
				if (response.IsSuccessStatusCode)
				{
					JsonSerializerOptions jsonSerializerOptions = new System.Text.Json.JsonSerializerOptions
					{
						PropertyNameCaseInsensitive = true
					};
					result.Data = System.Text.Json.JsonSerializer.Deserialize<T>(result.ResponseMessage, jsonSerializerOptions);
				}
			}
			catch (System.Exception ex)
			{
				LogHelper.WriteLog("httpClient request excepition, url: " + url + "\r\nMessage: " + ex.ToString());
				result.Status = HttpStatusCodeEX.ExpectationFailed;
				result.ResponseMessage += ex.Message;
				result.ResponseMessage += ex.StackTrace;
				// This status is what makes RunWithLoginAsync repeat the request.
				if (ex is HttpRequestException)
				{
					result.Status = HttpStatusCodeEX.HttpRequestException;
				}
				// Checked after the HttpRequestException case, so a rejected certificate is
				// reported as CertInvalid rather than retried as a network failure.
				if (ex.InnerException != null && ex.InnerException is CertInvalidException)
				{
					result.Status = HttpStatusCodeEX.CertInvalid;
				}
			}
			return result;
		}

		/// <summary>
		/// Same flow as GetAsync but for a JSON POST; it has no certificate-specific status.
		/// </summary>
		private async Task<HttpResult<T>> PostAsync<T>(String url, String jsonContent)
		{
			BeforeResquestHandle();

			HttpResult<T> result = new HttpResult<T>();
			// The content is built inside this call, so each retry from RunWithLoginAsync sends a
			// fresh body.
			var httpContent = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");
			try
			{
				using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(CANCELLATION_EVENT_TIMEOUT));
				using HttpResponseMessage response = await httpClient?.PostAsync(url, httpContent, cts.Token);
				result.ResponseMessage = await response.Content.ReadAsStringAsync();
				result.Status = (HttpStatusCodeEX)response.StatusCode;
				if (response.IsSuccessStatusCode)
				{
					JsonSerializerOptions jsonSerializerOptions = new System.Text.Json.JsonSerializerOptions
					{
						PropertyNameCaseInsensitive = true
					};
					result.Data = System.Text.Json.JsonSerializer.Deserialize<T>(result.ResponseMessage, jsonSerializerOptions);
				}
			}
			catch (System.Exception ex)
			{
				LogHelper.WriteLog("httpClient request excepition, url: " + url + "\r\nMessage: " + ex.ToString());
				result.Status = HttpStatusCodeEX.ExpectationFailed;
				result.ResponseMessage += ex.Message;
				result.ResponseMessage += ex.StackTrace;
				if (ex is HttpRequestException)
				{
					result.Status = HttpStatusCodeEX.HttpRequestException;
				}
			}
			return result;
		}

		/// <summary>
		/// Same flow as GetAsync but for a DELETE.
		/// </summary>
		private async Task<HttpResult<T>> DeleteAsync<T>(String url)
		{
			BeforeResquestHandle();

			HttpResult<T> result = new HttpResult<T>();
			try
			{
				using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(CANCELLATION_EVENT_TIMEOUT));
				using HttpResponseMessage response = await httpClient?.DeleteAsync(url, cts.Token);
				result.ResponseMessage = await response.Content.ReadAsStringAsync();
				result.Status = (HttpStatusCodeEX)response.StatusCode;
				if (response.IsSuccessStatusCode)
				{
					JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions
					{
						PropertyNameCaseInsensitive = true
					};
					result.Data = JsonSerializer.Deserialize<T>(result.ResponseMessage, jsonSerializerOptions);
				}
			}
			catch (System.Exception ex)
			{
				LogHelper.WriteLog("httpClient request excepition, url: " + url + "\r\nMessage: " + ex.ToString());
				result.Status = HttpStatusCodeEX.ExpectationFailed;
				result.ResponseMessage += ex.Message;
				result.ResponseMessage += ex.StackTrace;
				if (ex is HttpRequestException)
				{
					result.Status = HttpStatusCodeEX.HttpRequestException;
				}
			}
			return result;
		}

		/// <summary>
		/// Two steps on the same url: a GET to /login returns a loginID, then a POST sends the
		/// username, the hash built from that loginID and the loginID itself. If the GET fails, its
		/// status is returned with an empty ResponseMessage, which PerformLoginAsync treats as a
		/// login error.
		/// </summary>
		private async Task<HttpResult<Boolean>> LoginAsync(string ip, string username = DEFAULT_USERNAME, string password = "")
		{
			HttpResult<Boolean> loginResult = new HttpResult<Boolean>();
			string url = "https://" + BuildServerAddr(ip) + "/login";
			HttpResult<LoginModel> result = await GetAsync<LoginModel>(url);
			loginResult.Status = result.Status;
			if (result.Success)
			{
				var loginModel = new LoginModel
				{
					username = username,
					password = GetHashPassword(password, result.Data.loginID),
					loginID = result.Data.loginID,
				};
				var jsonString = System.Text.Json.JsonSerializer.Serialize(loginModel);
				var httpContent = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");

				try
				{
					using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(CANCELLATION_EVENT_TIMEOUT));
					using HttpResponseMessage httpResponse = await httpClient?.PostAsync(url, httpContent, cts.Token);
					loginResult.ResponseMessage = await httpResponse.Content.ReadAsStringAsync();
					loginResult.Status = (HttpStatusCodeEX)httpResponse.StatusCode;
				}
				catch (System.Exception ex)
				{
					LogHelper.WriteLog("httpClient request excepition, url: " + url + "\r\nMessage: " + ex.ToString());
					// ResponseMessage stays empty on an exception, so PerformLoginAsync returns
					// LOGIN_ERROR.
					loginResult.Status = ex is HttpRequestException ? HttpStatusCodeEX.HttpRequestException : HttpStatusCodeEX.ExpectationFailed;
				}
			}
			return loginResult;
		}

		private async Task<HttpResult<T>> RunWithLoginAsync<T>(string url, Func<Task<HttpResult<T>>> taskFactory)
		{
			// Order: the first call, then immediate repeats without delay while the status is
			// HttpRequestException, then status-based handling. For example, three network
			// failures followed by a 200 make four calls in total.
			var taskResult = await taskFactory();
			// http重连机制添加
			if (taskResult.Status == HttpStatusCodeEX.HttpRequestException)
			{
				int requestCount = 0;
				// At most five repeats after the first call, six calls in all.
				while (requestCount < MAX_REQUEST_TRY_LIMIT)
				{
					requestCount++;
					taskResult = await taskFactory();
					// 等于该状态则终止重连
					if (taskResult.Status != HttpStatusCodeEX.HttpRequestException)
					{
						break;
					}
				}
			}

			// 已登录判断
			if (taskResult.Status == HttpStatusCodeEX.Unauthorized)
			{
				// A 401 prompts the host with an empty Progress. After a successful login the
				// request is run once more, and a second 401 is returned as is.
				Progress progress = new Progress();
				var loginResult = await PerformLoginAsync(url, progress);
				if (loginResult == MessageCodes.LOGIN_SUCCESSFUL)
				{
					taskResult = await taskFactory();
				}
			}
			//大文件上传判断
			else if (taskResult.Status == HttpStatusCodeEX.RequestEntityTooLarge)
			{
				// 413, CertInvalid and IOException raise a progress event but return the result
				// unchanged.
				TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs((int)MessageCodes.REQUESTENTITYTOOLARGE, "", 0));
			}
			//TD权限判断
			else if (taskResult.Status == HttpStatusCodeEX.Forbidden)
			{
				JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions
				{
					PropertyNameCaseInsensitive = true
				};
				// A 403 with an empty body returns without a prompt. Otherwise the body, read as a
				// Progress, is passed to the host so it can show why access was refused.
				if (!string.IsNullOrWhiteSpace(taskResult.ResponseMessage))
				{
					Progress progress = System.Text.Json.JsonSerializer.Deserialize<Progress>(taskResult.ResponseMessage, jsonSerializerOptions);
					// Cleared before the login, so if login fails the caller gets an empty
					// message; UploadProjectAsync then fails to parse it and reports
					// DOWNLOAD_PROJECT_FAILED.
					taskResult.ResponseMessage = string.Empty;
					if (await PerformLoginAsync(url, progress) == MessageCodes.LOGIN_SUCCESSFUL)
					{
						taskResult = await taskFactory();
					}
				}
			}
			//证书无效
			else if (taskResult.Status == HttpStatusCodeEX.CertInvalid)
			{
				TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs((int)MessageCodes.CERT_INVALID, "", 0));
			}
			//写入设备IO异常
			else if (taskResult.Status == HttpStatusCodeEX.IOException)
			{
				TransferInProgressEvent?.Invoke(this, new TransferInProgressEventArgs((int)MessageCodes.IO_ERROR, "", 0));
			}
			return taskResult;
		}

		/// <summary>
		/// Prompts the host, logs in, and recurses with the server's reply until login succeeds. It
		/// stops with LOGIN_ERROR when the host returns null, returns the cancel marker, or the
		/// login yields an empty response. Each failed attempt, such as a wrong password, adds one
		/// level of recursion and one prompt that shows the server's Progress.
		/// </summary>
		private async Task<MessageCodes> PerformLoginAsync(string url, Progress progress)
		{
			// With several subscribers, the value from the last handler invoked is used.
			currentAuthorization = TransferAuthorizationEvent?.Invoke(progress);
			if (currentAuthorization == null)
			{
				return MessageCodes.LOGIN_ERROR;
			}
			// The cancel marker also sets RequestCanceled, so transfer methods report a cancelled
			// outcome instead of a failure.
			if (currentAuthorization.Password == ServiceHelper.CANCEL_FLAG)
			{
				RequestCanceled = true;
				return MessageCodes.LOGIN_ERROR;
			}
			// Login goes to the same host as the request that needed it.
			var ip = GetIPFromURL(url);
			var result = await LoginAsync(ip, currentAuthorization.User, currentAuthorization.Password);
			if (!string.IsNullOrWhiteSpace(result.ResponseMessage))
			{
				JsonSerializerOptions jsonSerializerOptions = new System.Text.Json.JsonSerializerOptions
				{
					PropertyNameCaseInsensitive = true
				};
				progress = JsonSerializer.Deserialize<Progress>(result.ResponseMessage, jsonSerializerOptions);
			}
			else
			{
				return MessageCodes.LOGIN_ERROR;
			}
			// Any other code, for example a rejected password, is passed back to the host on the
			// next prompt.
			if (progress.Code == (int)MessageCodes.LOGIN_SUCCESSFUL)
			{
				return MessageCodes.LOGIN_SUCCESSFUL;
			}
			return await PerformLoginAsync(url, progress);
		}

		public delegate void TransferInProgressEventHandler(object sender, TransferInProgressEventArgs e);
		public delegate void TransferFinishedEventHandler(object sender, MessageCodes result);
		/// <summary>
		/// Receives a Progress describing why credentials are needed: empty after a 401, the
		/// server's body after a 403, or the last login reply. It returns the credentials, or null
		/// to abort.
		/// </summary>
		public delegate AuthorizationResult TransferAuthorizationEventHandler(Progress result);
	}
}
