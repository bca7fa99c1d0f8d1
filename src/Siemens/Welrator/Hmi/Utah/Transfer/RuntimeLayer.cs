/*
 * Runs device operations (project transfer, OS update, backup, restore) and settings calls against
 * a panel addressed by IP through a shared transfer client, and reports outcomes through public
 * events. Each long operation runs on a thread-pool task that renews the shared cancellation token
 * source, tests whether the device is reachable, reads its device information, and only then
 * starts the upload or download. A failure at any step raises RuntimeFinishedEvent with a result
 * code directly. The client's progress, finished and authorization events are bound in the
 * constructor and turned into this class's progress, message, finish and password-input events, so
 * a successful finish arrives from the client rather than from these methods. Cancel and
 * IsCancelled act on the same token source that RenewCancellationToken resets before each step.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Siemens.Welrator.Hmi.Utah.Framework;
using Service = Siemens.Welrator.Hmi.Utah.Transfer;
using TransferClientLib;
using TransferToolLib;

#pragma warning disable CA1724

namespace Siemens.Welrator.Hmi.Utah.Transfer;

public partial class RuntimeLayer : IDisposable
{
	/* fields */

	private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

	/// <summary>
	/// The transfer server's finished callback in QueryStatusAsync sets this, and the continuation
	/// waits on it so the response file is read only after the command has finished. Because it
	/// resets automatically, each Set releases exactly one wait.
	/// </summary>
	private readonly AutoResetEvent queryStatusEvent = new AutoResetEvent(initialState: false);

	/// <summary>
	/// Makes BindEvents attach handlers at most once, and makes UnbindEvents detach them only when
	/// they are attached.
	/// </summary>
	private bool isEventsBound;

	/// <summary>
	/// The UI culture's LCID, captured at construction and passed to ExecuteCommand as the language
	/// id.
	/// </summary>
	private readonly int iLangID = Thread.CurrentThread.CurrentUICulture.LCID;

	/// <summary>
	/// Each read returns a new random temp path, so every status query writes its own response
	/// file, for example "&lt;temp&gt;\k3v1x0ab.q2z.xml".
	/// </summary>
	private static string GetResponseFile => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");

	/* delegates */

	public delegate void RuntimeFinishedEventHandler(ENTRCE_RESULT_EX result);

	public delegate void RuntimeProgressEventHandler(short progress);

	public delegate void RuntimeMessageEventHandler(string message);

	/// <summary>
	/// Returns the text the user entered; OnTransferAuthorizationEvent treats some returned values
	/// as a cancel.
	/// </summary>
	public delegate string RuntimeInputEventHandler(string message, string caption);

	public delegate void RuntimeEnableCancelEventHandler(bool enable);

	public delegate void RuntimeSendTextEventHandler(string message);

	public delegate int RuntimeMessageBoxEventHandler(string message, string caption, int lastError, int type, int defaultButton);

	/* constants */

	public const int INPUT_OK = 0;

	/// <summary>
	/// Written into AuthorizationResult.Result, alongside INPUT_OK, to tell the client whether a
	/// password was supplied.
	/// </summary>
	public const int INPUT_CANCELLED = 1;

	public const string NEW_MESSAGE_PREFIX = "!@";

	/// <summary>
	/// Device type names that Transfer probes in turn when the device information cannot be read.
	/// </summary>
	private static string[] NEED_CHECK_DEVICE_TYPES = new string[]
	{
		"Smart 1000 IE V4",
		"Smart 700 IE V4",
		"Smart 1000 IE V3",
		"Smart 700 IE V3"
	};

	/// <summary>
	/// Leaves non-ASCII characters unescaped in the JSON. The Wi-Fi, VNC and NTP payloads use it;
	/// SaveSettingAsync uses the default escaping.
	/// </summary>
	private static JsonSerializerOptions optionChineseEscaping = new JsonSerializerOptions
	{
		Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	/* events */

	public RuntimeSendTextEventHandler RuntimeSendTextEvent;

	/* methods - constructors */

	public RuntimeLayer()
	{
		// Subscribes to the client's events at once, so progress and finish events from any
		// operation started on this instance are forwarded.
		BindEvents();
	}


	/* methods - DllImports */

	[DllImport("..\\Transfer\\OmsFileParser.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
	public static extern bool GetESObject([MarshalAs(UnmanagedType.LPWStr)] string omsFilePath, ref ESObject esObject);


	/* methods - events */

	public event RuntimeMessageBoxEventHandler RuntimeMessageBoxEvent;

	/// <summary>
	/// Raised with the final result code, either by the operation methods on a thread-pool thread
	/// or through OnTransferFinishedEvent.
	/// </summary>
	public event RuntimeFinishedEventHandler RuntimeFinishedEvent;

	public event RuntimeProgressEventHandler RuntimeProgressEvent;

	public event RuntimeMessageEventHandler RuntimeMessageEvent;

	public event RuntimeInputEventHandler RuntimeInputEvent;

	public event RuntimeEnableCancelEventHandler RuntimeEnableCancelEvent;


	/* methods - public */

	public bool Transfer(
		string ip,
		string projectVersion,
		string projectPackagePath,
		string projectSourceFilePath,
		bool overwriteReceip,
		bool overwriteUserData,
		string proSaveDeviceType)
	{
		// Runs the whole sequence in the background so the caller returns at once. Results arrive
		// only through the events.
		var task = Task.Run(async () =>
		{
			// Resets the token before the first network call. If renewing fails, the task ends
			// with no finish event.
			if (!RenewCancellationToken())
			{
				return;
			}

			// Reachability test. Any state other than Online ends the operation with a connect
			// failure.
			var result = await TransferClient.Instance.DeviceConnectableTestAsync(ip, cancellationTokenSource.Token);

			if (result == DeviceOnlineState.Online)
			{
				// ContinueWith with an async lambda produces a Task<Task>. Unwrap at the end makes
				// this await also wait for the inner body, including the upload.
				await TransferClient.Instance
					.GetDeviceInformationAsync(ip, "WINCC_FLEXIBLE_SMART", cancellationTokenSource.Token)
					.ContinueWith(async (task) =>
					{
						// A faulted information request is reported as a connect failure.
						if (task.IsFaulted)
						{
							RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
						}
						else if (task.IsCanceled)
						{
							// A canceled request counts as a user abort only if this instance's
							// token was canceled; otherwise it is a connect failure.
							if (!IsCancelled())
							{
								RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
							}
							else
							{
								RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_ABORTBYUSER);
							}
						}
						else if (task.Result.Item1)
						{
							// Item1 is the success flag and Item2 the device information. Versions
							// are compared only when the device name matches the device type saved
							// in the project.
							if (proSaveDeviceType == task.Result.Item2.DeviceName)
							{
								string responseDevicVersion = task.Result.Item2.ReleaseNumber;

								// Both strings must parse as Version. For example, project "16.0"
								// against device "17.0" is unequal and is reported as a wrong
								// software version.
								if (Version.TryParse(projectVersion, out Version projectVer)
								&& Version.TryParse(responseDevicVersion, out Version responseDevicVer))
								{
									// A project version that is higher or lower than the device's
									// gives the same result code.
									if (projectVer > responseDevicVer)
									{
										RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_TGTWRONGSWVERSION);
									}
									else if (projectVer < responseDevicVer)
									{
										RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_TGTWRONGSWVERSION);
									}
									else if (!IsCancelled() && RenewCancellationToken())
									{
										await TransferClient.Instance.UploadProjectAsync(
											ip,
											projectPackagePath,
											projectSourceFilePath,
											overwriteReceip,
											overwriteUserData,
											"WINCC_FLEXIBLE_SMART",
											cancellationTokenSource.Token);
									}
									else
									{
										// Reached when cancellation was requested during the
										// checks or the token could not be renewed.
										RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_COMMUNICATIONERROR);
									}
								}
								else
								{
									RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
								}
							}
							else
							{
								// The device name differs. Equal versions are reported as a size
								// mismatch, and different or unparseable versions as a type
								// mismatch.
								string responseDevicVersion = task.Result.Item2.ReleaseNumber;

								if (Version.TryParse(projectVersion, out Version projectVer)
								&& Version.TryParse(responseDevicVersion, out Version responseDevicVer))
								{
									if (projectVer == responseDevicVer)
									{
										RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_DEVICESIZEDOESNOTMATCH);
									}
									else
									{
										RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_DEVICETYPEDOESNOTMATCH);
									}
								}
								else
								{
									RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_DEVICETYPEDOESNOTMATCH);
								}
							}
						}
						else
						{
							// failed to get target device info, so query the device status
							// to determine the reason for the failure
							bool foundV1Device = false;
							// The information request failed, so each listed type is probed with a
							// status query. The first one that answers means a downgrade is
							// forbidden.
							foreach (var deviceType in NEED_CHECK_DEVICE_TYPES)
							{
								// The probes run one after another, and each waits for that
								// query's finished signal.
								var res = await QueryStatusAsync(ip, deviceType);

								if (res.Results == TransferResults.EXEC_OK)
								{
									foundV1Device = true;
									RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_DEVICEDOWNGRADEFORBIDDEN);
									break;
								}
							}
							
							// No listed type answered, so this is treated as a plain connect
							// failure.
							if (!foundV1Device)
							{
								RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
							}
						}
					}).Unwrap();
			}
			else
			{
				RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
			}
		});

		// Adds a faulted-only continuation, so an exception escaping the task is logged and
		// reported as a failure.
		FinishOnFault(task);

		// The operation's outcome is reported through the events, not through this return value.
		return task != null;
	}


	/// <summary>
	/// Runs a device-status command through a new TransferClass, waits for its finished signal,
	/// then reads type, image version and error from the XML response file.
	/// </summary>
	private async Task<QueryStatusResult> QueryStatusAsync(string ip, string deviceTypeName)
	{
		var transferServer = new TransferClass(UtahApplication.GetTransferServerPort());
		string responseFilePath = GetResponseFile;

		// The handler ignores the result code. It only releases the wait in the continuation.
		transferServer.FinishedEvent += (ENTRCE_RESULT e) =>
		{
			queryStatusEvent.Set();
		};

		return await Task.Run(() =>
		{
			// The command is told to write its response to responseFilePath. A false return leads
			// to EXEC_FAIL without waiting on the event.
			return transferServer.ExecuteCommand(deviceTypeName, "OSUPDATE", "ETHERNET", ip, "/GET_DEVICE_STATUS  /RESPONSE_FILE " + responseFilePath, 0, iLangID);
		}).ContinueWith((execResult) =>
		{
			if (!execResult.Result)
			{
				return new QueryStatusResult(TransferResults.EXEC_FAIL);
			}

			// Blocks a thread-pool thread until the server's finished callback fires.
			queryStatusEvent.WaitOne();

			// With no response file, the result is a failure.
			if (System.IO.File.Exists(responseFilePath))
			{
				string imageVersion = string.Empty;
				string errorMessage = string.Empty;
				string deviceType = string.Empty;
				string newVersion = string.Empty;

				// The file is parsed first and then deleted, so the temp file does not outlive the
				// query.
				ParseResponseFile(responseFilePath, ref deviceType, ref imageVersion, ref errorMessage);
				System.IO.File.Delete(responseFilePath);

				if (!string.IsNullOrWhiteSpace(imageVersion))
				{
					// Builds a dotted version from the first run of digits in each part.
					// Convert.ToInt32 drops leading zeros, so "V1.02.3" becomes "1.2.3".
					string[] arrImageVersion = imageVersion.Split('.');

					var regex = new Regex("[0-9]+");
					// V3 iE-Devices e. g. Bluebird 1000 IE V3 have longer image versions then iE-Devices
					// from V4 version on , for example "V10_3_0_0.01.00.02_3.00.01.01" instead of "V1_30.01.00.02_3.00.01.00"
					if (arrImageVersion.Length > 4)
					{
						imageVersion = imageVersion.TrimStart('V');
						arrImageVersion = imageVersion.Substring(0, 11).Split('.');
					}
					foreach (string version in arrImageVersion)
					{
						var match = regex.Match(version);
						if (match.Success)
						{
							newVersion += Convert.ToInt32(match.Value).ToString() + ".";
						}
					}
					newVersion = newVersion.TrimEnd('.');
				}

				// Any error text makes the query fail, even when a version was parsed.
				if (!string.IsNullOrWhiteSpace(errorMessage))
				{
					return new QueryStatusResult(TransferResults.EXEC_FAIL);
				}

				// Success carries the device type and the normalized version. The version is empty
				// if the file had no BuildVersion value.
				return new QueryStatusResult(TransferResults.EXEC_OK, deviceType, newVersion);
			}
			else
			{
				return new QueryStatusResult(TransferResults.EXEC_FAIL);
			}
		});
	}


	/// <summary>
	/// Walks every node of the XML file. Each node whose name matches is read, and a later match
	/// overwrites the value an earlier one set. "Error" nodes take their text from the ErrorMessage
	/// attribute rather than Info.
	/// </summary>
	private void ParseResponseFile(string responseFilePath, ref string deviceType, ref string imageVersion, ref string errorMessage)
	{
		using (XmlReader reader = XmlReader.Create(responseFilePath))
		{
			while (reader.Read())
			{
				switch (reader.Name)
				{
					case "Name":
						deviceType = reader.GetAttribute("Info");
						break;
					case "BuildVersion":
						imageVersion = reader.GetAttribute("Info");
						break;
					case "ErrorMessage":
						errorMessage = reader.GetAttribute("Info");
						break;
					case "Error":
						errorMessage = reader.GetAttribute("ErrorMessage");
						break;
				}
			}
		}
	}


	public bool OSUpdate(string ip, string imgPath, bool isBoot, string deviceName)
	{
		// Resource strings used for the load-error text sent when the image file cannot be parsed.
		var resources = UtahApplication.CachedResourceManager(typeof(Service.TransferService2));

		var task = Task.Run(async () =>
		{
			if (!RenewCancellationToken())
			{
				return;
			}

			var result = await TransferClient.Instance.DeviceConnectableTestAsync(ip, cancellationTokenSource.Token);

			if (result == DeviceOnlineState.Online)
			{
				await TransferClient.Instance
					.GetDeviceInformationAsync(ip, "WINCC_FLEXIBLE_SMART", cancellationTokenSource.Token)
					.ContinueWith(async (task) =>
					{
						if (task.IsFaulted)
						{
							RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
						}
						else if (task.IsCanceled)
						{
							if (!IsCancelled())
							{
								RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
							}
							else
							{
								RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_ABORTBYUSER);
							}
						}
						else if (task.Result.Item1)
						{
							ESObject imageInfo = default(ESObject);
							// The native parser fills imageInfo from the image file. A false
							// return sends the load-error text and ends with a failure.
							if (GetESObject(imgPath, ref imageInfo))
							{
								string info = string.Empty;
								string agreementInfo = string.Empty;
								// Readiness depends only on whether the device name matches the
								// image's supported-features field. The device summary text is
								// sent whether or not the image is ready.
								bool ready = IsReadyForOSUpdate(deviceName, task.Result.Item2, imageInfo, out info, out agreementInfo);

								RuntimeSendTextEvent?.Invoke(agreementInfo);

								if (!ready)
								{
									// Shows the status text with fixed type values, then reports a
									// failure.
									RuntimeMessageBoxEvent?.Invoke(info, "", 0, 260, 0);
									RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_FAILED);
								}
								else if (!IsCancelled() && RenewCancellationToken())
								{
									// Starts the firmware upload with a freshly renewed token.
									// Progress and the final result come through the client
									// events.
									await TransferClient.Instance.UploadFirmwareAsync(
										ip,
										imgPath,
										isBoot,
										"WINCC_FLEXIBLE_SMART",
										cancellationTokenSource.Token);
								}
							}
							else
							{
								RuntimeSendTextEvent?.Invoke(resources.GetString("OMS_FILE_LOAD_ERROR"));
								RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_FAILED);
							}
						}
						else
						{
							RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
						}
					}).Unwrap();
			}
			else
			{
				RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
			}
		});

		FinishOnFault(task);

		return task != null;
	}


	public bool Backup(string ip, string backupType, string backupFile)
	{

		var task = Task.Run(async () =>
		{
			if (!RenewCancellationToken())
			{
				return;
			}

			var result = await TransferClient.Instance.DeviceConnectableTestAsync(ip, cancellationTokenSource.Token);

			if (result == DeviceOnlineState.Online)
			{
				await TransferClient.Instance
					.GetDeviceInformationAsync(ip, "WINCC_FLEXIBLE_SMART", cancellationTokenSource.Token)
					.ContinueWith(async (task) =>
					{
						if (task.IsFaulted)
						{
							RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
						}
						else if (task.IsCanceled)
						{
							if (!IsCancelled())
							{
								RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
							}
							else
							{
								RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_ABORTBYUSER);
							}
						}
						else if (task.Result.Item1 && !IsCancelled() && RenewCancellationToken())
						{
							await TransferClient.Instance.GetBackupFileAsync(
								ip,
								backupType,
								backupFile,
								"WINCC_FLEXIBLE_SMART",
								cancellationTokenSource.Token);
						}
						else
						{
							RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
						}
					}).Unwrap();
			}
			else
			{
				RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
			}
		});

		FinishOnFault(task);

		return task != null;
	}


	public bool Restore(string ip, string filePath, string projectSourceFilePath, ESObject imageInfo)
	{
		var task = Task.Run(async () =>
		{
			if (!RenewCancellationToken())
			{
				return;
			}

			var result = await TransferClient.Instance.DeviceConnectableTestAsync(ip, cancellationTokenSource.Token);

			if (result == DeviceOnlineState.Online)
			{
				await TransferClient.Instance
					.GetDeviceInformationAsync(ip, "WINCC_FLEXIBLE_SMART", cancellationTokenSource.Token)
					.ContinueWith(async (task) =>
					{
						if (task.IsFaulted)
						{
							RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
						}
						else if (task.IsCanceled)
						{
							if (!IsCancelled())
							{
								RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
							}
							else
							{
								RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_ABORTBYUSER);
							}
						}
						else if (task.Result.Item1)
						{
							// Stays true unless a full backup names a different device, so other
							// template types go straight to the upload.
							bool backupFileMatchDevice = true;

							// Technicaldata does not need to check whether device name of backup file matches device name
							if (imageInfo.Artifact_TemplateName == "fullbackup")
							{
								var deviceInfo = task.Result.Item2;
								// For full backups, the image's supported-features field holds the
								// device name it was taken from.
								if (imageInfo.Firmware_SupportedFeatures != deviceInfo.DeviceName)
								{
									backupFileMatchDevice = false;
									RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_DEVICETYPEDOESNOTMATCH);
								}
							}

							if (backupFileMatchDevice)
							{
								// The template name is passed on so the client can tell the
								// restore kinds apart.
								await TransferClient.Instance.UploadRestoreFileAsync(
									ip,
									filePath,
									projectSourceFilePath,
									imageInfo.Artifact_TemplateName,
									"WINCC_FLEXIBLE_SMART",
									cancellationTokenSource.Token);
							}
						}
						else
						{
							RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
						}
					}).Unwrap();
			}
			else
			{
				RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED);
			}
		});

		FinishOnFault(task);

		return task != null;
	}


	public async Task<SettingInfo> GetSettingAsync(string ip)
	{
		var settingInfo = await TransferClient.Instance.GetSettingAsync(ip);
		return settingInfo;
	}


	public async Task<bool> SaveSettingAsync(string ip, Dictionary<string, object> patchDic)
	{
		// Uses default options, so non-ASCII characters are escaped here, unlike the other
		// settings payloads.
		var patchData = JsonSerializer.Serialize(patchDic);
		var isSucceeded = await TransferClient.Instance.SaveSettingAsync(ip, patchData);

		return isSucceeded;
	}


	public async Task<bool> GetBootScreenAsync(string ip, string tempfilePath)
	{
		var isSucceeded = await TransferClient.Instance.GetBootScreenAsync(ip, tempfilePath);
		return isSucceeded;
	}


	public async Task<bool> GetProjectSourceFileAsync(string ip, string tempfilePath)
	{
		// Checks the device information without a token. On failure, or if the token cannot be
		// renewed, the failure code is sent through the progress handler's default branch instead.
		var result = await TransferClient.Instance.GetDeviceInformationAsync(ip, "WINCC_FLEXIBLE_SMART");
		if (result.Item1 && RenewCancellationToken())
		{
			var isSucceeded = await TransferClient.Instance.GetProjectSourceFileAsync(ip, tempfilePath, "WINCC_FLEXIBLE_SMART", cancellationTokenSource.Token);
			return isSucceeded;
		}

		OnTransferInProgressEvent(this, new TransferInProgressEventArgs((int)MessageCodes.GET_PROJECT_SOURCE_FAILED, "", 0));
		return false;
	}


	public async Task<bool> SetBootScreenAsync(string ip, string filePath)
	{
		var isSucceeded = await TransferClient.Instance.SetBootScreenAsync(ip, filePath);
		return isSucceeded;
	}


	public async Task<bool> ResetBootScreenAsync(string ip)
	{
		var isSucceeded = await TransferClient.Instance.ResetBootScreenAsync(ip);
		return isSucceeded;
	}


	public async Task<WirelessModuleSetting> GetWirelessModuleAsync(string ip)
	{
		var wmSetting = await TransferClient.Instance.GetWirelessModuleAsync(ip);
		return wmSetting;
	}


	public async Task<List<STANetworkModel>> GetWifiSTANetworkListAsync(string ip)
	{
		var networkList = await TransferClient.Instance.GetWifiSTANetworkListAsync(ip);
		return networkList;
	}


	public async Task<bool> PostWirelessWifiSettingAsync(string ip, string interfaceName, Dictionary<string, object> postDic)
	{
		var postData = JsonSerializer.Serialize(postDic, optionChineseEscaping);
		var isSucceeded = await TransferClient.Instance.PostWirelessWifiSettingAsync(ip, interfaceName, postData);

		return isSucceeded;
	}


	public async Task<VNCServerSetting> GetVNCServerSettingAsync(string ip)
	{
		var vnssSetting = await TransferClient.Instance.GetVNCServerSettingAsync(ip);
		return vnssSetting;
	}


	public async Task<bool> SetVNCServerSettingAsync(string ip, Dictionary<string, object> postDic)
	{
        var postData = JsonSerializer.Serialize(postDic, optionChineseEscaping);
        var isSucceeded = await TransferClient.Instance.SetVNCServerSettingAsync(ip, postData);
		return isSucceeded;
	}


	public async Task<NTPSetting> GetNTPSettingAsync(string ip)
	{
		var ntpSetting = await TransferClient.Instance.GetNTPSettingAsync(ip);
		return ntpSetting;
	}


	public async Task<bool> SetNTPSettingAsync(string ip, Dictionary<string, object> postDic)
	{
		var postData = JsonSerializer.Serialize(postDic, optionChineseEscaping);
		var isSucceeded = await TransferClient.Instance.SetNTPSettingAsync(ip, postData);
		return isSucceeded;
	}


	public async Task<Tuple<bool, long>> TestNTPServerNameAsync(string ip, Dictionary<string, object> postDic)
	{
		var postData = JsonSerializer.Serialize(postDic, optionChineseEscaping);
		var resultWitdthTime = await TransferClient.Instance.TestNTPServerNameAsync(ip, postData);
		return resultWitdthTime;
	}


	public Task<DeviceOnlineState> DeviceConnectableTestAsync(string ip)
	{
		// Renews the token so that a later Cancel can abort this test.
		this.RenewCancellationToken();
		return TransferClient.Instance.DeviceConnectableTestAsync(ip, this.cancellationTokenSource.Token);
	}


	public bool Cancel()
	{
		try
		{
			// Cancels whichever token source the current step is using. An exception from the
			// source is logged and returns false.
			this.cancellationTokenSource?.Cancel();
			return true;
		}
		catch (Exception ex)
		{
			LogHelper.LogException(this, ex);
		}

		return false;
	}


	/// <summary>
	/// Returns false when no token source exists.
	/// </summary>
	public bool IsCancelled() => this.cancellationTokenSource?.IsCancellationRequested ?? false;


	/// <summary>
	/// Builds a readable device summary and decides readiness from the device-name match. Both
	/// version strings are parsed first, so a malformed version throws, is caught, and gives false
	/// with empty texts.
	/// </summary>
	public static bool IsReadyForOSUpdate(
		string deviceName, 
		DeviceInfo deviceInfo,
		ESObject imageInfo,
		out string deviceStatusText,
		out string deviceInfoText)
	{
		deviceStatusText = string.Empty;
		deviceInfoText = string.Empty;

		var ready = true;

		try
		{
			var sb = new StringBuilder();

			var resources = UtahApplication.CachedResourceManager(typeof(Service.TransferService2));

			// The parsed versions are not compared. Parsing only guards against bad values.
			var responseDeviceVersion = Version.Parse(deviceInfo.ReleaseNumber);
			var imageVersion = Version.Parse(imageInfo.Version_ReleaseNo);

			if (deviceInfo.DeviceName != imageInfo.Firmware_SupportedFeatures)
			{
				ready = false;
				deviceStatusText = resources.GetString("UnableToInstall");
			}
			else
			{
				ready = true;
				deviceStatusText = resources.GetString("AbleToInstall");
			}	

			// The summary uses localized labels for each line, and its last line repeats the
			// status text chosen above.
			sb.AppendLine();
			sb.AppendLine(resources.GetString("DeviceinformationText_DeviceInfo"));
			sb.AppendLine("================");
			sb.AppendLine($"{resources.GetString("DeviceinformationText_DeviceType")}: {deviceName}");
			sb.AppendLine($"{resources.GetString("DeviceinformationText_Manufacturer")}: {deviceInfo.Vendor}");
			sb.AppendLine($"MLFB: {deviceInfo.MLFB}");
			sb.AppendLine($"X1 MAC: {deviceInfo.MACAddress}");
			sb.AppendLine($"{resources.GetString("DeviceinformationText_ImageVersion")}: {deviceInfo.ReleaseNumber}");
			sb.AppendLine($"{resources.GetString("DeviceinformationText_CreationDate")}: {deviceInfo.BuildDate}");
			sb.AppendLine($"{resources.GetString("DeviceinformationText_Status")}: {deviceStatusText}");

			deviceInfoText = sb.ToString();
		}
		catch (Exception)
		{
			ready = false;
		}

		return ready;
	}


	public void Dispose()
	{
		// Unbinds first so the client raises no more events into an instance being disposed.
		UnbindEvents();
		cancellationTokenSource?.Dispose();
		queryStatusEvent.Dispose();
	}


	/* methods - private */

	private void FinishOnFault(Task task)
	{
		// Runs only when the task faulted. Canceled or completed tasks raise nothing here.
		task.ContinueWith((failed) =>
		{
			LogHelper.LogException(this, failed.Exception);
			RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_FAILED);
		}, TaskContinuationOptions.OnlyOnFaulted);
	}

	/// <summary>
	/// TryReset fails once cancellation has been requested, and then a new source replaces the old
	/// one. After a Cancel, the next call clears IsCancelled.
	/// </summary>
	private bool RenewCancellationToken()
	{
		var result = false;

		try
		{
			if (!this.cancellationTokenSource.TryReset())
			{
				this.cancellationTokenSource = new CancellationTokenSource();
			}

			return true;
		}
		catch (Exception ex)
		{
			LogHelper.LogException(this, ex);
		}

		return result;
	}


	/// <summary>
	/// Safe to call repeatedly, because the flag prevents duplicate subscriptions.
	/// </summary>
	public void BindEvents()
	{
		if (!this.isEventsBound)
		{
			TransferClient.Instance.TransferInProgressEvent += this.OnTransferInProgressEvent;
			TransferClient.Instance.TransferFinishedEvent += this.OnTransferFinishedEvent;
			TransferClient.Instance.TransferAuthorizationEvent += this.OnTransferAuthorizationEvent;
			this.isEventsBound = true;
		}
	}


	public void UnbindEvents()
	{
		if (this.isEventsBound)
		{
			TransferClient.Instance.TransferInProgressEvent -= this.OnTransferInProgressEvent;
			TransferClient.Instance.TransferFinishedEvent -= this.OnTransferFinishedEvent;
			TransferClient.Instance.TransferAuthorizationEvent -= this.OnTransferAuthorizationEvent;
			this.isEventsBound = false;
		}
	}


	private void OnTransferFinishedEvent(object sender, MessageCodes result)
	{
		// Turns the client's final code into this layer's result code.
		this.RuntimeFinishedEvent?.Invoke(this.ConvertResult(result));
	}


	private void OnTransferInProgressEvent(object sender, TransferInProgressEventArgs e)
	{
		// The enum member name is the message text, for example "!@UPDATING_OS".
		var message = ((MessageCodes)e.Code).ToString();

		switch ((MessageCodes)e.Code)
		{
			// Work phases enable the cancel control, show the phase text and update the progress
			// value.
			case MessageCodes.UPLOADING:
			case MessageCodes.DOWNLOADING:
			case MessageCodes.STOPPING_RUNTIME:
			case MessageCodes.COMPATIBILITY_CHECKING:
			case MessageCodes.BACKING_UP_DATA:
			case MessageCodes.UPDATING_OS:
			case MessageCodes.INSTALLING_PROJECT:
			case MessageCodes.RESTORING_DATA:
			case MessageCodes.RESTORING_OS:
			case MessageCodes.DOWNLOAD_PROJECT_SUCCESSFUL:
				{
					this.RuntimeEnableCancelEvent?.Invoke(true);
					this.RuntimeMessageEvent?.Invoke(NEW_MESSAGE_PREFIX + message);
					this.RuntimeProgressEvent?.Invoke((short)e.Current);
					break;
				}

			// Updates only the progress value and leaves the message unchanged.
			case MessageCodes.PROGRESS_RUNNING:
				{
					this.RuntimeProgressEvent?.Invoke((short)e.Current);
					break;
				}

			// These two codes end the operation with a specific result instead of a message.
			case MessageCodes.FILE_PARSING_ERROR:
				this.RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.ENTRCE_TGTFILEFAULTY);
				break;

			case MessageCodes.REQUESTENTITYTOOLARGE:
				this.RuntimeFinishedEvent?.Invoke(ENTRCE_RESULT_EX.REQUESTENTITYTOOLARGE);
				break;

			// Other codes, including failure codes raised locally, show their name and progress
			// but leave the cancel state alone.
			default:
				{
					this.RuntimeMessageEvent?.Invoke(NEW_MESSAGE_PREFIX + message);
					this.RuntimeProgressEvent?.Invoke((short)e.Current);
					break;
				}
		}
	}


	/// <summary>
	/// Any code that is not listed, including a failure code, maps to ENTRCE_FAILED.
	/// </summary>
	private ENTRCE_RESULT_EX ConvertResult(MessageCodes transferResult)
	{
		switch (transferResult)
		{
			case MessageCodes.TRANSFER_ERROR:
				return ENTRCE_RESULT_EX.ENTRCE_FAILED;

			case MessageCodes.SUCCESSFUL:
			case MessageCodes.SUCCESSFUL_REBOOT:
			case MessageCodes.DOWNLOAD_PROJECT_SUCCESSFUL:
			case MessageCodes.DATA_RESTORED_SUCCESSFULLY:
			case MessageCodes.RESTORED_SUCCESSFULLY:
			case MessageCodes.BACK_TRANSFER_SUCCESSFUL:
				return ENTRCE_RESULT_EX.ENTRCE_SUCCEEDED;

			case MessageCodes.CONNECT_FAILED:
				return ENTRCE_RESULT_EX.ENTRCE_CONNECTFAILED;

			case MessageCodes.LOGIN_TIMEOUT:
				return ENTRCE_RESULT_EX.ENTRCE_AUTHENTICATIONTIMEOUT;

			default:
				return ENTRCE_RESULT_EX.ENTRCE_FAILED;
		}
	}


	/// <summary>
	/// Answers the client's request for credentials. A locked account only shows a message; the
	/// other codes prompt for a password and send it back, or send a cancel result.
	/// </summary>
	private AuthorizationResult OnTransferAuthorizationEvent(Progress result)
	{
		var resources = UtahApplication.CachedResourceManager(typeof(Service.TransferService));

		const string cancelledPassword = "~+^CANCELED^+~";

		string caption = resources.GetString("AuthenticationCaption");
		string message = string.Empty;

		switch ((TransferClientLib.MessageCodes)result.Code)
		{
			case TransferClientLib.MessageCodes.LOGIN_ERROR:
				{
					message = resources.GetString("AuthenticationPasswordIncorrect");
					break;
				}

			case TransferClientLib.MessageCodes.LOGIN_TIMEOUT:
				{
					message = resources.GetString("AuthenticationTimeout");
					break;
				}

			case TransferClientLib.MessageCodes.LOGIN_LOCKED:
				{
					// The client's lock time is formatted into the localized text.
					message = string.Format(resources.GetString("AuthenticationTooManyAttempts"), result.Value.LockTime);
					break;
				}

			default:
				{
					message = resources.GetString("AuthenticationTimeout");
					break;
				}
		}

		// When the account is locked, no prompt is shown. The sentinel password is returned
		// directly.
		if ((TransferClientLib.MessageCodes)result.Code == TransferClientLib.MessageCodes.LOGIN_LOCKED)
		{
			this.RuntimeMessageBoxEvent?.Invoke(message, caption, 0, 0x00000004, 0);
			return new TransferClientLib.AuthorizationResult() { Password = cancelledPassword };
		}
		else
		{
			var userInputPwd = this.RuntimeInputEvent?.Invoke(message, caption);

			// An empty entry, either cancel marker, or the sentinel counts as a cancel. The
			// current token is also canceled, so the running operation stops.
			if (userInputPwd == "#CANCELED#" || userInputPwd == cancelledPassword || userInputPwd == "")
			{
				this.Cancel();
				return new TransferClientLib.AuthorizationResult()
				{
					Result = INPUT_CANCELLED,
					User = string.Empty,
					Password = cancelledPassword
				};
			}
			else
			{
				// The user name is fixed, and only the password comes from the prompt.
				return new TransferClientLib.AuthorizationResult()
				{
					Result = INPUT_OK,
					User = "smart",
					Password = userInputPwd,
				};
			}
		}
	}
}
