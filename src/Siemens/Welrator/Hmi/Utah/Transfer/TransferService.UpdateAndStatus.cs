/*
 * Sends commands from the HMI to a transfer server object: option (add-on) commands, OS updates,
 * device status and firmware queries, and reading or setting a device's real-time clock. Each
 * transfer method first turns a semicolon-separated link string of KEY=VALUE items into an
 * interface mode plus port and parameter fields. It then maps that mode to the device type and
 * parameter pair that ExecuteCommand expects. The fields transferServer, currentAction,
 * lastTransferResult, errorMessagePrinted and currentCategory are shared by every method. Most
 * failures are logged, reported through TransferErrorHandler, and followed by a reset and
 * re-creation of transferServer so that the next call starts with a fresh instance.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.SystemDiagnosis;
using TransferToolLib;

namespace Siemens.Welrator.Hmi.Utah.Transfer
{
	public partial class TransferService : ITransferService, ILoadable, ITransferEvents, ITransferStatus
	{
		#region TransferService method

		/// <summary>
		/// Parses deviceType and deviceLink, then sends an "ADDON" command carrying param. If an
		/// exception occurs, the server is reset and the whole parse-and-send is retried once
		/// against the new instance.
		/// </summary>
		public TransferResults Options(string deviceType, string deviceLink, string selection, string param)
		{
			// The error category is registered and cleared before any work, so messages left from
			// an earlier options run do not mix with this one.
			RegisterCategories();
			currentCategory = categoryOptions;
			ErrorService.ClearCategory(currentCategory);

			// validate the parameters
			var retVal = TransferResults.Error;
			// This value is left in place by the early return for an unknown interface, so callers
			// reading lastTransferResult see MissingParameter in that case.
			lastTransferResult = ENTRCE_RESULT.MissingParameter;
			errorMessagePrinted = false;
			ResourceManager resMgr = UtahApplication.CachedResourceManager(typeof(TransferService));
			// The UI culture's LCID is passed to ExecuteCommand as the language ID.
			int iLangID = System.Threading.Thread.CurrentThread.CurrentUICulture.LCID;
			string comName = String.Empty;

			string devType = String.Empty;
			string param1 = String.Empty;
			// Limits the retry in the catch block to a single restart, so a server that keeps
			// failing cannot loop forever.
			bool bRestarted = false;
			// The body runs once; control only comes back to the top through the continue in the
			// catch block.
			while (true)
			{
				try
				{
					//If deviceType contains "=" this means the comName is not the default value.
					var idx = deviceType.IndexOf('=');
					if (idx > -1)
					{
						comName = deviceType.Substring(idx + 1);
					}

					// "INTERFACE=USB;DEVICE=X;PARAMS=" splits into three items, and each item is
					// split at its first '='.
					var strItems = deviceLink.Split(';');
					string deviceMode = String.Empty;
					string comPort = String.Empty;
					string baudRate = String.Empty;
					string commPort = String.Empty;
					string parity = String.Empty;
					string mpiAddress = String.Empty;
                    //Get transfer params from tansferLink format like 'INTERFACE=USB;DEVICE=PROZESSLEITGERAET-TYP;PARAMS='

                    foreach (var item in strItems)
					{
						string key = string.Empty, val = string.Empty;
						idx = item.IndexOf('=');
						if (idx > -1)
						{
							key = item.Substring(0, idx);
							val = item.Substring(idx + 1);
						}
						else
						{
							// An item without '=' becomes a key with an empty value. It only has
							// an effect if it matches a case below.
							key = item;
						}
						switch (key)
						{
							case "OTHER":
								//OTHER=SelectionValue;DEVICE
								continue;
							case "DEVICE":
								comName = val;
								break;
							case "INTERFACE":
								deviceMode = val;
								break;
							// PARAMS fields are separated by '#': "COM1#19200#2" gives comPort
							// "COM1", baudRate "19200" and commPort "2". An empty PARAMS value
							// still produces one empty field, so comPort becomes "".
							case "PARAMS":
								var values = val.Split('#');
								int count = values.Length;
								if (count > 0)
								{
									comPort = values[0];
									if (count > 1)
									{
										baudRate = values[1];
										if (count > 2)
										{
											commPort = values[2];
										}
									}
								}
								break;
							default:
								continue;
						}
					}

					// Serial and PPI use the first PARAMS field as the device type and the second
					// as its parameter. MPI and HTTP pass the mode name with the first field,
					// Ethernet passes the mode name with the second field, and both USB modes pass
					// no parameter.
					switch (deviceMode)
					{
						case DEVICEMODESERIAL:
							devType = comPort;
							param1 = baudRate;
							break;
						case DEVICEMODEMPI:
							devType = deviceMode;
							param1 = comPort;
							break;
						case DEVICEMODEETHERNET:
							devType = deviceMode;
							param1 = baudRate;
							break;
						case DEVICEMODES7ETHERNET:
							devType = deviceMode;
							param1 = baudRate;
							break;
						case DEVICEMODEUSB:
							devType = deviceMode;
							param1 = string.Empty;
							break;
						case DEVICEMODEUSBSERIAL:     
							devType = deviceMode;
							param1 = string.Empty;
							break;
						case DEVICEMODESERIALPPI:
							// PPI needs both fields. If either is blank, the call fails with
							// PPIcableNotConnected and the finish handler is told about the
							// failure; the server is never contacted.
							if (string.IsNullOrWhiteSpace(comPort) || string.IsNullOrWhiteSpace(baudRate))
							{
								lastTransferResult = ENTRCE_RESULT.PPIcableNotConnected;
								TransferFinishedHandler(false);
								return TransferResults.Error;
							}
							devType = comPort;
							param1 = baudRate;
							break;
                        case DEVICEMODEHTTP:
                            devType = deviceMode;
                            param1 = comPort;
                            break;
                        // A missing or unknown INTERFACE value ends up here, and
                        // lastTransferResult stays MissingParameter.
                        default:
							string noValidSettings = resMgr.GetString("NoValidSettings");
							TransferErrorHandler(noValidSettings);
							return TransferResults.Error;
					}

					// The server is created lazily. It can still be null afterwards, and the else
					// branch below handles that.
					if (transferServer == null)
					{
						CreateTransferServer();
					}

					if (transferServer != null)
					{
						int iSilent = 0;
						var internalDeviceName = LookUpProSaveName(comName);
						// currentAction is set just before the command and is not restored
						// afterwards, unlike in the query methods.
						currentAction = TransferAction.Options;
						var sendStatus = transferServer.ExecuteCommand(internalDeviceName, "ADDON", devType, param1, param, iSilent, iLangID);
						// retVal reflects only the boolean that ExecuteCommand returns.
						retVal = sendStatus ? TransferResults.Success : TransferResults.Error;
					}
					else
					{
						// This is thrown into the catch below, so a missing server is logged and
						// reported, and a reset and retry are attempted like any other failure.
						throw new FileNotFoundException(resMgr.GetString("TransferNotFound"), "TransferTool.exe");
					}
				}
				catch (OutOfMemoryException)
				{
					// Out-of-memory is rethrown to the caller without a reset or retry.
					throw;
				}
				catch (Exception e)
				{
					// Every other exception is logged and reported to the user. The server is then
					// recreated; if the new instance exists and no restart has happened yet, the
					// loop runs again.
					LogHelper.LogException(this, e);
					string exceptionMessage = resMgr.GetString("TransferException");
					TransferErrorHandler(exceptionMessage);
					ResetTransferServer();
					CreateTransferServer();
					if ((transferServer != null) && !bRestarted)
					{
						bRestarted = true;
						continue;
					}
				}
				// The loop is left after a normal send, or after a failure when a retry is not
				// allowed. In the failure case retVal is still Error.
				break;
			}
			
			return retVal;
		}

		/// <summary>
		/// Parses the link like Options, with two additions: PARAMS may hold an angle-bracketed
		/// name, and a USB-stick mode copies the image to a drive instead of using the server.
		/// Otherwise it sends an "OSUPDATE" command. There is no retry loop here: on an exception
		/// the server is recreated only for later calls.
		/// </summary>
		public TransferResults OSUpdate(string deviceType, string deviceLink, string imgPath, string param)
		{
			RegisterCategories();
			currentCategory = categoryOSUpdate;
			ErrorService.ClearCategory(currentCategory);
			// validate the parameters
			var retVal = TransferResults.Error;
			lastTransferResult = ENTRCE_RESULT.MissingParameter;
			errorMessagePrinted = false;
			ResourceManager resMgr = UtahApplication.CachedResourceManager(typeof(TransferService));
			MultiLanguageString infoLine = new MultiLanguageString("OSUpdateInfoLine", typeof(TransferService));

			int iLangID = System.Threading.Thread.CurrentThread.CurrentUICulture.LCID;
			var comName = String.Empty;

			string devType = String.Empty;
			string param1 = String.Empty;
			try
			{
				//If deviceType contains "=" this means the comName is not the default value.
				var idx = deviceType.IndexOf('=');
				if (idx > -1)
				{
					comName = deviceType.Substring(idx + 1);
				}

				var strItems = deviceLink.Split(';');
				string deviceMode = String.Empty;
				string comPort = String.Empty;
				string baudRate = String.Empty;
				string commPort = String.Empty;
				string parity = String.Empty;
				string mpiAddress = String.Empty;

				foreach (var item in strItems)
				{
					string key = string.Empty, val = string.Empty;
					idx = item.IndexOf('=');
					if (idx > -1)
					{
						key = item.Substring(0, idx);
						val = item.Substring(idx + 1);
					}
					else
					{
						key = item;
					}
					switch (key)
					{
						case "OTHER":
							//OTHER=SelectionValue;DEVICE
							continue;
						case "DEVICE":
							comName = val;
							break;
						case "INTERFACE":
							deviceMode = val;
							break;
						case "PARAMS":
							//In case folder name which contains special charactor like "#", will be returned like follow from TIA:
							//"/DOWNLOAD <PLC#HMI-CPU#PLC#SYSTEM> image.simg yes /REBOOT" 
							System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("<([^>]*)>");
							string streamName = string.Empty;
							System.Text.RegularExpressions.Match m = reg.Match(val);
							string strVal = val;
							if (m.Success)
							{
								streamName = m.Groups[1].Value;
								strVal = System.Text.RegularExpressions.Regex.Replace(val, "<[^>]*>", "");
							}
							var values = strVal.Split('#');
							int count = values.Length;
							if (count > 0)
							{
								// When a bracketed name was found, it replaces the first field, so
								// a '#' inside the name does not shift the later fields.
								comPort = (m.Success) ? streamName : values[0];
								if (count > 1)
								{
									baudRate = values[1];
									if (count > 2)
									{
										commPort = values[2];
									}
								}
							}
							break;
						default:
							continue;
					}
				}

				switch (deviceMode)
				{
					case DEVICEMODESERIAL:
						devType = comPort;
						param1 = baudRate;
						break;
					case DEVICEMODEMPI:
						devType = deviceMode;
						param1 = comPort;
						break;
					case DEVICEMODEETHERNET:
						devType = deviceMode;
						param1 = baudRate;
						break;

					case DEVICEMODEUSB:
						devType = deviceMode;
						param1 = string.Empty;
						break;
					case DEVICEMODEUSBSERIAL:
						devType = deviceMode;
						param1 = string.Empty;
						break;
					case DEVICEMODESERIALPPI:
						if (string.IsNullOrWhiteSpace(comPort) || string.IsNullOrWhiteSpace(baudRate))
						{
							lastTransferResult = ENTRCE_RESULT.PPIcableNotConnected;
							TransferFinishedHandler(false);
							return TransferResults.Error;
						}
						devType = comPort;
						param1 = baudRate;
						break;
					case DEVICEMODEHTTP:
						devType = deviceMode;
						param1 = comPort;
						break;
					// The USB-stick mode skips the transfer server. comPort is used as the drive,
					// and param with every double quote removed is used as the source image; for
					// example "\"C:\\img\\a.simg\"" becomes C:\img\a.simg.
					case DEVICEMODEUSBSTICK:
						return OSUpdateByUSBStick(comPort, param.Replace("\"",""));
					default:
						string noValidSettings = resMgr.GetString("NoValidSettings");
						TransferErrorHandler(noValidSettings);
						return TransferResults.Error;
				}

				if (transferServer == null)
				{
					CreateTransferServer();
				}

				if (transferServer != null)
				{
					int iSilent = 0;
					// Silent mode is switched on only when param begins with "/DOWNLOAD".
					if (param.StartsWith("/DOWNLOAD"))
					{
						iSilent = 1;
					}

                    //param could contain several blanks between file name and download or execute, all blanks should be preserved, 
                    //otherwise the string formatter in TransferClass:CreateParamString would fail;
                    string tmp_osUpdateParams = param; 
					// An empty or whitespace param falls back to the configured image path in
					// imgPath.
					if (string.IsNullOrWhiteSpace(tmp_osUpdateParams))
					{
						tmp_osUpdateParams = imgPath;   //firmware image path from configuration
                    }
					var internalDeviceName = LookUpProSaveName(comName);
					currentAction = TransferAction.OSUpdate;
					var sendStatus = transferServer.ExecuteCommand(internalDeviceName, "OSUPDATE", devType, param1, tmp_osUpdateParams, iSilent, iLangID);
					retVal = sendStatus ? TransferResults.Success : TransferResults.Error;
				}
				else
				{
					throw new FileNotFoundException(resMgr.GetString("TransferNotFound"), "TransferTool.exe");
				}
			}
			catch (OutOfMemoryException)
			{
				throw;
			}
			catch (Exception e)
			{
				LogHelper.LogException(this, e);
				string exceptionMessage = resMgr.GetString("TransferException");
				TransferErrorHandler(exceptionMessage);
				ResetTransferServer();
				// The server is recreated without a retry, and retVal is still Error.
				CreateTransferServer();
			}			
			return retVal;
		}

		/// <summary>
		/// Queries the device for its name and image version. An "OSUPDATE" command is built with
		/// /GET_DEVICE_STATUS and a response-file path. The method waits for queryStatusEvent, then
		/// reads the XML response file and returns the device name with a normalised version
		/// string.
		/// </summary>
		public async Task<QueryStatusResult> QueryStatusAsync(string deviceType, string deviceLink, string imagePath = "")
		{
			var retVal = new QueryStatusResult(TransferResults.Error);

			// UnknownToolError is the default, so any error return below that does not set its own
			// code leaves this value.
			lastTransferResult = ENTRCE_RESULT.UnknownToolError;
			errorMessagePrinted = false;

			ResourceManager resMgr = UtahApplication.CachedResourceManager(typeof(TransferService));
			MultiLanguageString infoLine = new MultiLanguageString("OSUpdateInfoLine", typeof(TransferService));

			var culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
			int iLangID = culture.LCID;
			// The response file always sits at the same name in the temp directory, and it is
			// deleted once it has been parsed.
			string responseFilePath = Path.Combine(Path.GetTempPath(), "QueryStatus.Response");

			string myDevType = string.Empty;
			string myDevLink = string.Empty;
			string myDevLinkParam = string.Empty;

			try
			{
				//If deviceType contains "=" this means the comName is not the default value.
				var idx = deviceType.IndexOf('=');
				if (idx > -1)
				{
					// The suffix after '=' becomes the device name, which is later passed through
					// LookUpProSaveName and compared with the name in the response.
					myDevType = deviceType.Substring(idx + 1);
				}

				var strItems = deviceLink.Split(';');
				string deviceMode = string.Empty;
				string comPort = string.Empty;
				string baudRate = string.Empty;
				string commPort = string.Empty;
				string parity = string.Empty;
				string mpiAddress = string.Empty;

				foreach (var item in strItems)
				{
					string key = string.Empty, val = string.Empty;
					idx = item.IndexOf('=');
					if (idx > -1)
					{
						key = item.Substring(0, idx);
						val = item.Substring(idx + 1);
					}
					else
					{
						key = item;
					}
					switch (key)
					{
						case "OTHER":
							//OTHER=SelectionValue;DEVICE
							continue;
						case "DEVICE":
							myDevType = val;
							break;
						case "INTERFACE":
							deviceMode = val;
							break;
						case "PARAMS":
							var values = val.Split('#');
							int count = values.Length;
							if (count > 0)
							{
								comPort = values[0];
								if (count > 1)
								{
									baudRate = values[1];
									if (count > 2)
									{
										commPort = values[2];
									}
								}
							}
							break;
						default:
							continue;
					}
				}

				switch (deviceMode)
				{
					case DEVICEMODESERIAL:
						myDevLink = comPort;
						myDevLinkParam = baudRate;
						break;
					case DEVICEMODEMPI:
						myDevLink = deviceMode;
						myDevLinkParam = comPort;
						break;
					case DEVICEMODEETHERNET:
						myDevLink = deviceMode;
						myDevLinkParam = baudRate;
						// For Ethernet, the second PARAMS field must parse as an IP address.
						// Invalid text throws inside IPAddress.Parse, which is caught below like
						// any other failure. If the ping reply is not Success, the method returns
						// Error before any command is sent.
						System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
						System.Net.IPAddress address = System.Net.IPAddress.Parse(myDevLinkParam);
						System.Net.NetworkInformation.PingReply reply = await pingSender.SendPingAsync(address);
						pingSender.Dispose();
						if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
						{
							lastTransferResult = ENTRCE_RESULT.UnknownToolError;
							TransferFinishedHandler(false);
							return new QueryStatusResult(TransferResults.Error);
						}

						break;

					case DEVICEMODEUSB:
						myDevLink = deviceMode;
						myDevLinkParam = string.Empty;
						break;
					case DEVICEMODEUSBSERIAL:
						myDevLink = deviceMode;
						myDevLinkParam = string.Empty;
						break;
					case DEVICEMODESERIALPPI:
						if (string.IsNullOrWhiteSpace(comPort) || string.IsNullOrWhiteSpace(baudRate))
						{
							lastTransferResult = ENTRCE_RESULT.PPIcableNotConnected;
							TransferFinishedHandler(false);
							return new QueryStatusResult(TransferResults.Error);
						}
						myDevLink = comPort;
						myDevLinkParam = baudRate;
						break;
					case DEVICEMODEHTTP:
						myDevLink = deviceMode;
						myDevLinkParam = comPort;
						break;
					default:
						string noValidSettings = resMgr.GetString("NoValidSettings");
						TransferErrorHandler(noValidSettings);
						return new QueryStatusResult(TransferResults.Error);
				}

				if (transferServer == null)
				{
					CreateTransferServer();
				}

				if (transferServer != null)
				{
					// With an empty imagePath, the parameter reads "/GET_DEVICE_STATUS
					// /RESPONSE_FILE " plus the temp path, with two spaces after the first switch.
					int bSilent = 0;
					string inParam = "/GET_DEVICE_STATUS ";
					inParam += imagePath;
					inParam += " /RESPONSE_FILE ";
					inParam += responseFilePath;
					var internalDeviceName = LookUpProSaveName(myDevType);
					// The earlier action is saved and put back once the awaited query has
					// completed normally. An exception skips the restore, and currentAction stays
					// QueryStatus.
					TransferAction previousAction = currentAction;
					currentAction = TransferAction.QueryStatus;
					// ExecuteCommand runs on a thread-pool thread, and the continuation then runs
					// on another. If ExecuteCommand threw, reading execResult.Result rethrows the
					// error, and it reaches the outer catch through the await.
					var queryResult = await Task.Run(() =>
					{
						return transferServer.ExecuteCommand(internalDeviceName, "OSUPDATE", myDevLink, myDevLinkParam, inParam, bSilent, iLangID);
					}).ContinueWith(execResult =>
					{
						if (!execResult.Result)
						{
							return new QueryStatusResult(TransferResults.Error);
						}
						// Blocks the continuation's thread until queryStatusEvent is signalled.
						// bTransferFinishedSuccess is read only after that.
						queryStatusEvent.WaitOne();
						if (bTransferFinishedSuccess && File.Exists(responseFilePath))
						{
							string imageVersion = string.Empty;
							string errorMessage = string.Empty;
							string transferDevice = string.Empty;
							string imageVersionFormat = string.Empty;
							// The file is deleted right after parsing, so a later query cannot
							// pass the File.Exists check with an old response.
							ParseResponseFile(responseFilePath, ref transferDevice, ref imageVersion, ref errorMessage);
							File.Delete(responseFilePath);
							if (!string.IsNullOrWhiteSpace(imageVersion))
							{
								var version = imageVersion.Split('.');
								Regex r = new Regex("[0-9]+");
								if (version.Length > 4)
								{
									version =  imageVersion.TrimStart('V').Substring(0, 11).Split('.');
                                }
								foreach (var v in version) 
								{
									Match m = r.Match(v);
									if(m.Success)
										imageVersionFormat = imageVersionFormat + Convert.ToInt32(m.Value).ToString() + ".";

								}
								imageVersionFormat = imageVersionFormat.TrimEnd('.');
							}
							// A device name in the response that differs from the looked-up name
							// is reported as OSVersionMismatch. An empty name in the response
							// passes this check.
							if (!string.IsNullOrWhiteSpace(transferDevice) && transferDevice != internalDeviceName)
							{
								lastTransferResult = ENTRCE_RESULT.OSVersionMismatch;
								return new QueryStatusResult(TransferResults.Error);
							}
							if (!string.IsNullOrWhiteSpace(errorMessage))
							{
								lastTransferResult = ENTRCE_RESULT.UnknownToolError;
								return new QueryStatusResult(TransferResults.Error);
							}
							lastTransferResult = ENTRCE_RESULT.TransferSuccess;
							return new QueryStatusResult(TransferResults.Success, transferDevice, imageVersionFormat);
						}
						// This is reached when the finish flag is false or the response file is
						// missing; lastTransferResult keeps its earlier value.
						return new QueryStatusResult(TransferResults.Error);
					});
					currentAction = previousAction;
					retVal = queryResult;
				}
				else
				{
					throw new FileNotFoundException(resMgr.GetString("TransferNotFound"), "TransferTool.exe");
				}
			}
			catch (OutOfMemoryException)
			{
				throw;
			}
			catch (Exception e)
			{
				LogHelper.LogException(this, e);
				string exceptionMessage = resMgr.GetString("TransferException");
				TransferErrorHandler(exceptionMessage);
				ResetTransferServer();
				CreateTransferServer();
			}
			return retVal;
		}

        /// <summary>
        /// Works like QueryStatusAsync but sends /GET_FIRMWARE_INFO with the image path and no
        /// response file. Success depends only on ExecuteCommand and bTransferFinishedSuccess, and
        /// only the TransferResults part of the result is returned.
        /// </summary>
        public async Task<TransferResults> GetFirmwareInfoAsync(string deviceType, string deviceLink, string imagePath)
        {
            TransferResults retVal = TransferResults.Error;

            lastTransferResult = ENTRCE_RESULT.UnknownToolError;
            errorMessagePrinted = false;

            ResourceManager resMgr = UtahApplication.CachedResourceManager(typeof(TransferService));
            MultiLanguageString infoLine = new MultiLanguageString("OSUpdateInfoLine", typeof(TransferService));

            var culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            int iLangID = culture.LCID;
            string myDevType = string.Empty;
            string myDevLink = string.Empty;
            string myDevLinkParam = string.Empty;

            try
            {
                //If deviceType contains "=" this means the comName is not the default value.
                var idx = deviceType.IndexOf('=');
                if (idx > -1)
                {
                    myDevType = deviceType.Substring(idx + 1);
                }

                var strItems = deviceLink.Split(';');
                string deviceMode = string.Empty;
                string comPort = string.Empty;
                string baudRate = string.Empty;
                string commPort = string.Empty;
                string parity = string.Empty;
                string mpiAddress = string.Empty;

                foreach (var item in strItems)
                {
                    string key = string.Empty, val = string.Empty;
                    idx = item.IndexOf('=');
                    if (idx > -1)
                    {
                        key = item.Substring(0, idx);
                        val = item.Substring(idx + 1);
                    }
                    else
                    {
                        key = item;
                    }
                    switch (key)
                    {
                        case "OTHER":
                            //OTHER=SelectionValue;DEVICE
                            continue;
                        case "DEVICE":
                            myDevType = val;
                            break;
                        case "INTERFACE":
                            deviceMode = val;
                            break;
                        case "PARAMS":
                            var values = val.Split('#');
                            int count = values.Length;
                            if (count > 0)
                            {
                                comPort = values[0];
                                if (count > 1)
                                {
                                    baudRate = values[1];
                                    if (count > 2)
                                    {
                                        commPort = values[2];
                                    }
                                }
                            }
                            break;
                        default:
                            continue;
                    }
                }

                switch (deviceMode)
                {
                    case DEVICEMODESERIAL:
                        myDevLink = comPort;
                        myDevLinkParam = baudRate;
                        break;
                    case DEVICEMODEMPI:
                        myDevLink = deviceMode;
                        myDevLinkParam = comPort;
                        break;
                    case DEVICEMODEETHERNET:
                        myDevLink = deviceMode;
                        myDevLinkParam = baudRate;
                        System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
                        System.Net.IPAddress address = System.Net.IPAddress.Parse(myDevLinkParam);
                        System.Net.NetworkInformation.PingReply reply = await pingSender.SendPingAsync(address);
                        pingSender.Dispose();
                        if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
                        {
                            lastTransferResult = ENTRCE_RESULT.UnknownToolError;
                            TransferFinishedHandler(false);
                            return TransferResults.Error;
                        }

                        break;

                    case DEVICEMODEUSB:
                        myDevLink = deviceMode;
                        myDevLinkParam = string.Empty;
                        break;
                    case DEVICEMODEUSBSERIAL:
                        myDevLink = deviceMode;
                        myDevLinkParam = string.Empty;
                        break;
                    case DEVICEMODESERIALPPI:
                        if (string.IsNullOrWhiteSpace(comPort) || string.IsNullOrWhiteSpace(baudRate))
                        {
                            lastTransferResult = ENTRCE_RESULT.PPIcableNotConnected;
                            TransferFinishedHandler(false);
                            return TransferResults.Error;
                        }
                        myDevLink = comPort;
                        myDevLinkParam = baudRate;
                        break;
                    case DEVICEMODEHTTP:
                        myDevLink = deviceMode;
                        myDevLinkParam = comPort;
                        break;
                    default:
                        string noValidSettings = resMgr.GetString("NoValidSettings");
                        TransferErrorHandler(noValidSettings);
                        return TransferResults.Error;
                }

                if (transferServer == null)
                {
                    CreateTransferServer();
                }

                if (transferServer != null)
                {
                    int bSilent = 0;
                    string inParam = "/GET_FIRMWARE_INFO ";
                    inParam += imagePath;
                    var internalDeviceName = LookUpProSaveName(myDevType);
                    TransferAction previousAction = currentAction;
                    // The firmware query runs under the QueryStatus action, the same value
                    // QueryStatusAsync uses.
                    currentAction = TransferAction.QueryStatus;
                    var firmwareResult = await Task.Run(() =>
                    {
                        return transferServer.ExecuteCommand(internalDeviceName, "OSUPDATE", myDevLink, myDevLinkParam, inParam, bSilent, iLangID);
                    }).ContinueWith(execResult =>
                    {
                        if (!execResult.Result)
                        {
                            return new QueryStatusResult(TransferResults.Error);
                        }
                        queryStatusEvent.WaitOne();
                        if (bTransferFinishedSuccess)
                        {
                            lastTransferResult = ENTRCE_RESULT.TransferSuccess;
                            return new QueryStatusResult(TransferResults.Success);
                        }
                        return new QueryStatusResult(TransferResults.Error);
                    });
                    currentAction = previousAction;
                    retVal = firmwareResult.Results;
                }
                else
                {
                    throw new FileNotFoundException(resMgr.GetString("TransferNotFound"), "TransferTool.exe");
                }
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogHelper.LogException(this, e);
                string exceptionMessage = resMgr.GetString("TransferException");
                TransferErrorHandler(exceptionMessage);
                ResetTransferServer();
                CreateTransferServer();
            }
            return retVal;
        }

        /// <summary>
        /// Returns an empty string when context is null. If context is set but the
        /// IAppTransferManager service cannot be resolved, the null-conditional call makes the
        /// result null.
        /// </summary>
        private string GetImagePath(string deviceType)
        {
            string imagePath = string.Empty;
            if (context != null)
            {
                var appTransMgr = UtahApplication.ManagerContext.GetService(typeof(IAppTransferManager)) as IAppTransferManager;
                imagePath = appTransMgr?.GetImagePath(deviceType);
            }
            return imagePath;
        }

        /// <summary>
        /// Walks every node the reader returns and matches nodes on their name. When a name occurs
        /// more than once, the last value read is the one kept. errorMessage is filled both from an
        /// ErrorMessage element's Info attribute and from an Error element's ErrorMessage
        /// attribute.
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
						default:
							continue;
					}
				}
			}
		}

		/// <summary>
		/// Copies an OS image and its companion files to a fixed folder on a removable drive. A
		/// blank drive fails at once. An existing image at the target needs the user's confirmation
		/// before it is deleted and replaced.
		/// </summary>
		private TransferResults OSUpdateByUSBStick(string drive, string sourceImageFile)
		{
			ResourceManager resMgr = UtahApplication.CachedResourceManager(typeof(TransferService));

			if (string.IsNullOrWhiteSpace(drive))
			{
				TransferErrorHandler(resMgr.GetString("DriveEmptyError"));
				TransferFinishedHandler(false);
				return TransferResults.Error;
			}
			try
			{
				LogHelper.WriteLog(string.Empty);
				LogHelper.WriteLog("******************");
				LogHelper.WriteLog("Generate OS Update function package.");
				LogHelper.WriteLog("Default CodePage: " + System.Text.Encoding.Default.CodePage.ToString() + ": " + System.Text.Encoding.Default.EncodingName);
				LogHelper.WriteLog("******************");

				TransferMessageHandler(resMgr.GetString("OSUpdateByUSBStart"));
				// For drive "E:" and source "C:\img\a.simg", the target is E:\, then the root and
				// image folder constants, then a.simg. GetFullPath normalises the result.
				var target = Path.GetFullPath(string.Format(@"{0}\{1}\{2}\{3}", drive, USBSTICKROOTFOLDER, USBSTICKIMAGEFOLDER, Path.GetFileName(sourceImageFile)));
				if (File.Exists(target)) 
				{
					string message = resMgr.GetString("OSUpdateByUSBImageExistsWarning");
					string caption = resMgr.GetString("OSUpdateByUSBImageExistsWarningCaption");
					var retStatus = TransferMessageBox(message, caption, 0, 3, 2);
					// Any message-box result other than 1 cancels the copy and reports that the
					// user cancelled it.
					if (retStatus != 1)
					{
						TransferErrorHandler(resMgr.GetString("RequestCancelledByUser"));
						return TransferResults.Error;
					}
					File.Delete(target);
				}
				var targetDir = Path.GetFullPath(string.Format(@"{0}\{1}\{2}\", drive, USBSTICKROOTFOLDER, USBSTICKIMAGEFOLDER));
				// CombineOSUpdateFiles builds the file set from the source image, and FileTransfer
				// copies that set into the target folder. The finish handler then receives the
				// same success state that is returned.
				var status = FileTransfer(targetDir, CombineOSUpdateFiles(sourceImageFile));
				if (status == TransferResults.Success)
				{
					TransferMessageHandler(resMgr.GetString("OSUpdateByUSBSucceeded"));
				}
				TransferFinishedHandler(status == TransferResults.Success);
				return status;
			}
			catch (Exception e)
			{
				LogHelper.LogException(this, e);
				TransferErrorHandler(resMgr.GetString("OSUpdateByUSBFailed"));
				TransferFinishedHandler(false);
				return TransferResults.Error;
			}
		}

		/// <summary>
		/// Reads a device's real-time clock and returns a result paired with the clock value, which
		/// is 0 on failure. An empty transferSettings returns (Error, 0) without touching the
		/// server. A COM-level ExternalException triggers one server reset and retry; any other
		/// exception gives Error with no reset.
		/// </summary>
		public async Task<(TransferResults, long)> GetRTDateTime(string transferSettings, string hostName)
		{
			(TransferResults TransferResult, long dtUtc) returnValue = (TransferResults.Error, 0);
			long dateTimeUtc = 0;
			RegisterCategories();
			currentCategory = categoryOnlineSettings;
			ErrorService.ClearCategory(currentCategory);
			errorMessagePrinted = false;
			ResourceManager resMgr = UtahApplication.CachedResourceManager(typeof(TransferService));
			string internalDeviceType = string.Empty;
			string deliveryVersion = string.Empty;
			if (!string.IsNullOrEmpty(transferSettings))
			{
				// The settings string supplies the device type and delivery version that
				// GetRealTimeClock needs.
				GetOnlineSettingParameters(transferSettings, out internalDeviceType, out deliveryVersion);
				if (transferServer == null)
				{
					CreateTransferServer();
				}
				if (transferServer != null)
				{
					bool bRestarted = false;
					while (true)
					{
						try
						{
							var sendStatus = false;
							var previousAction = currentAction;
							int tmpDateTime = 0;
							currentAction = TransferAction.DateTime;
							// The call runs on a thread-pool thread, and the clock is returned
							// through the captured local tmpDateTime. That int value is then
							// widened to long.
							sendStatus = await Task.Run(() => transferServer.GetRealTimeClock(internalDeviceType, deliveryVersion, hostName, current_progress, ref tmpDateTime));
							dateTimeUtc = tmpDateTime;
							// A failed call takes its code from the server's GetLastError.
							lastTransferResult = sendStatus ? ENTRCE_RESULT.TransferSuccess : transferServer.GetLastError();
							currentAction = previousAction;

							returnValue = sendStatus ? (TransferResults.Success, dateTimeUtc) : (TransferResults.Error, 0);
						}
						catch (ExternalException e)
						{
							LogHelper.LogException(this, e);
							if (!bRestarted)
							{
								ResetTransferServer();
								CreateTransferServer();
								if (transferServer != null)
								{
									bRestarted = true;
									continue;
								}
							}
						}
						catch (Exception e)
						{
							LogHelper.LogException(this, e);
							returnValue = (TransferResults.Error, 0);
						}
						break;
					}
				}
			}
			return returnValue;
		}

		/// <summary>
		/// Writes a clock value to the device. Settings parsing and the single retry on
		/// ExternalException work the same way as in GetRTDateTime.
		/// </summary>
		public async Task<TransferResults> SetRTDateTime(string transferSettings, string hostName, long dateTime)
		{
			TransferResults returnValue = TransferResults.Error;
			RegisterCategories();
			currentCategory = categoryOnlineSettings;
			ErrorService.ClearCategory(currentCategory);
			errorMessagePrinted = false;
			ResourceManager resMgr = UtahApplication.CachedResourceManager(typeof(TransferService));
			string internalDeviceType = string.Empty;
			string deliveryVersion = string.Empty;
			if (!string.IsNullOrEmpty(transferSettings))
			{
				GetOnlineSettingParameters(transferSettings, out internalDeviceType, out deliveryVersion);
				if (transferServer == null)
				{
					CreateTransferServer();
				}
				if (transferServer != null)
				{
					bool bRestarted = false;
					while (true)
					{
						try
						{
							var sendStatus = false;
							var previousAction = currentAction;
							currentAction = TransferAction.DateTime;
							// The unchecked cast keeps only the low 32 bits of dateTime:
							// 4294967296 becomes 0, and -1 becomes 4294967295.
							sendStatus = await Task.Run(() => transferServer.SetRealTimeClock(internalDeviceType, deliveryVersion, hostName, (uint)dateTime));
							// As for reading, a failure stores the server's own error code in
							// lastTransferResult.
							lastTransferResult = sendStatus ? ENTRCE_RESULT.TransferSuccess : transferServer.GetLastError();
							currentAction = previousAction;

							returnValue = sendStatus ? TransferResults.Success : TransferResults.Error;
						}
						catch (ExternalException e)
						{
							LogHelper.LogException(this, e);
							if (!bRestarted)
							{
								ResetTransferServer();
								CreateTransferServer();
								if (transferServer != null)
								{
									bRestarted = true;
									continue;
								}
							}
						}
						catch (Exception e)
						{
							LogHelper.LogException(this, e);
							returnValue = TransferResults.Error;
						}
						break;
					}
				}
			}
			return returnValue;
		}

		#endregion
	}
}
