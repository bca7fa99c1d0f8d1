// Stand-in for the SMART panel's transfer service (a device; see README): HTTPS on 127.0.0.1:5001, SNMP on 127.0.0.1:161.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using SmartPanel;
using TransferClientLib;

var panel = new Panel(args.Length > 0 ? args[0] : "panel-data");
var progress = new ConcurrentDictionary<string, Progress>();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = long.MaxValue);
builder.WebHost.ConfigureKestrel(kestrel =>
{
	kestrel.Limits.MaxRequestBodySize = null;
	kestrel.Listen(IPAddress.Loopback, 5001, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(
		Path.Combine(AppContext.BaseDirectory, "panel.pem"), Path.Combine(AppContext.BaseDirectory, "panel.key"))));
});
var app = builder.Build();

// Session check (while an account is set), upload limit, and the end of aborted operations.
app.Use(async (ctx, next) =>
{
	bool open;
	lock (panel)
	{
		open = panel.Settings.AccountHash == null || ctx.Request.Path.StartsWithSegments("/login")
			|| panel.Sessions.Contains(ctx.Request.Cookies["session"] ?? "");
	}
	if (!open)
	{
		ctx.Response.StatusCode = 401;
	}
	else if (ctx.Request.ContentLength > panel.Config.MaxUploadSize)
	{
		await Answer(ctx, 413, MessageCodes.REQUESTENTITYTOOLARGE).ExecuteAsync(ctx);
	}
	else
	{
		try
		{
			await next(ctx);
		}
		catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
		{
			progress.TryRemove(ctx.Request.Query["X-Progress-ID"].ToString(), out _);
		}
	}
	if (!ctx.Request.Path.StartsWithSegments("/progress"))
	{
		Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
	}
});

app.MapGet("/login", () =>
{
	string loginId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
	lock (panel)
	{
		panel.LoginIds.Add(loginId);
	}
	return Results.Json(new LoginModel { loginID = loginId });
});

// Valid: user smart and password == SHA-512(stored SHA-512 of the password + loginID); three failures in a row lock.
app.MapPost("/login", (HttpContext ctx, LoginModel login) =>
{
	lock (panel)
	{
		int lockedSeconds = (int)Math.Ceiling((panel.LockedUntil - DateTime.UtcNow).TotalSeconds);
		if (lockedSeconds > 0)
		{
			return Locked(lockedSeconds);
		}
		string hash = panel.Settings.AccountHash;
		if (login.loginID != null && panel.LoginIds.Remove(login.loginID) && hash != null && login.username == "smart"
			&& login.password == EncryptionHelper.SHA_512(hash + login.loginID))
		{
			panel.Failures = 0;
			string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
			panel.Sessions.Add(session);
			ctx.Response.Cookies.Append("session", session, new CookieOptions { Secure = true, HttpOnly = true });
			return Answer(ctx, 200, MessageCodes.LOGIN_SUCCESSFUL);
		}
		if (++panel.Failures < 3)
		{
			return Answer(ctx, 401, MessageCodes.LOGIN_ERROR);
		}
		panel.Failures = 0;
		panel.LockedUntil = DateTime.UtcNow.AddSeconds(panel.Config.LockTime);
		return Locked(panel.Config.LockTime);
	}
});

app.MapGet("/progress", (HttpContext ctx) => progress.TryGetValue(ctx.Request.Query["X-Progress-ID"].ToString(), out Progress current)
	? Results.Json(current) : Results.Json(Report(MessageCodes.TRANSFER_ERROR, 0), statusCode: 404));

app.MapGet("/deviceinfo", () => Results.Text(JsonSerializer.Serialize<DeviceInfo>(panel.Config), "application/json"));

app.MapGet("/backup", async (HttpContext ctx, string type) =>
{
	if (type != Panel.FullBackup && !Panel.DataTypes.Contains(type))
	{
		return Answer(ctx, 400, MessageCodes.BACKUP_FAILED);
	}
	await Step(ctx, MessageCodes.BACKING_UP_DATA, 30);
	byte[] zip, source;
	lock (panel)
	{
		zip = panel.Zip(type);
		source = type == Panel.FullBackup && File.Exists(panel.SourceFile) ? File.ReadAllBytes(panel.SourceFile) : Array.Empty<byte>();
	}
	byte[] header = SmartImage.Header(new Dictionary<string, string>
	{
		["Artifact_TemplateName"] = type,
		["Artifact_RestoreAfter"] = source.Length > 0 ? JsonSerializer.Serialize(new { DoRestoreSource = true, SourceFileSize = source.Length }) : "",
		["Firmware_SupportedFeatures"] = panel.Config.DeviceName,
		["Version_ReleaseNo"] = panel.Config.ReleaseNumber,
		["Version_Build"] = panel.Config.ReleaseNumber,
		["Version_BuildDate"] = panel.Config.BuildDate,
	});
	await Step(ctx, MessageCodes.DOWNLOADING, 70);
	Record(ctx, MessageCodes.SUCCESSFUL, 100);
	return Results.Bytes([.. header, .. zip, .. source], "application/octet-stream");
});

app.MapPost("/project", async (HttpContext ctx, bool coverRecipe, bool coverUserData) =>
{
	await Step(ctx, MessageCodes.UPLOADING, 10);
	IFormFile package = await Upload(ctx, "file"), source = await Upload(ctx, "file2");
	if (package == null || Header(package)?["Artifact_TemplateName"] != "project")
	{
		return Answer(ctx, 400, MessageCodes.FILE_PARSING_ERROR);
	}
	await Step(ctx, MessageCodes.STOPPING_RUNTIME, 30);
	await Step(ctx, MessageCodes.COMPATIBILITY_CHECKING, 50);
	await Step(ctx, MessageCodes.INSTALLING_PROJECT, 80);
	lock (panel)
	{
		Store(package, panel.PackageFile);
		if (source != null)
		{
			Store(source, panel.SourceFile);
		}
		else
		{
			File.Delete(panel.SourceFile);
		}
		if (coverRecipe)
		{
			panel.Clear("recipes");
		}
		if (coverUserData)
		{
			panel.Clear("useradmin");
		}
	}
	return Answer(ctx, 200, MessageCodes.SUCCESSFUL);
});

// This stub checks only the image header and copies its release number and build date into
// panel.json. It never installs the image and the service keeps running, whereas a real OS update
// installs the firmware and restarts the panel, as the SUCCESSFUL_REBOOT answer says.
app.MapPost("/updateOS", async (HttpContext ctx, bool reset) =>
{
	await Step(ctx, MessageCodes.UPLOADING, 10);
	IFormFile image = await Upload(ctx, "file");
	Dictionary<string, string> header = image == null ? null : Header(image);
	if (header?["Artifact_TemplateName"] != "firmware")
	{
		return Answer(ctx, 400, MessageCodes.FILE_PARSING_ERROR);
	}
	if (header["Firmware_SupportedFeatures"] != panel.Config.DeviceName)
	{
		return Answer(ctx, 400, MessageCodes.UPDATE_OS_FAILED);
	}
	await Step(ctx, MessageCodes.STOPPING_RUNTIME, 30);
	await Step(ctx, MessageCodes.UPDATING_OS, 60);
	lock (panel)
	{
		panel.Config.ReleaseNumber = header["Version_ReleaseNo"];
		panel.Config.BuildDate = header["Version_BuildDate"];
		panel.SaveConfig();
		if (reset)
		{
			panel.Reset();
		}
	}
	return Answer(ctx, 200, MessageCodes.SUCCESSFUL_REBOOT);
});

app.MapPost("/restore", async (HttpContext ctx) =>
{
	await Step(ctx, MessageCodes.UPLOADING, 10);
	IFormFile archive = await Upload(ctx, "file");
	using Stream stream = archive?.OpenReadStream();
	Dictionary<string, string> header = stream == null ? null : SmartImage.Read(stream);
	string type = header?["Artifact_TemplateName"];
	if (type != Panel.FullBackup && !Panel.DataTypes.Contains(type))
	{
		return Answer(ctx, 400, MessageCodes.FILE_PARSING_ERROR);
	}
	if (type == Panel.FullBackup && header["Firmware_SupportedFeatures"] != panel.Config.DeviceName)
	{
		return Answer(ctx, 400, MessageCodes.RESTORE_FAILED);
	}
	var payload = new MemoryStream();
	await stream.CopyToAsync(payload);
	payload.Position = 0;
	await Step(ctx, MessageCodes.STOPPING_RUNTIME, 30);
	await Step(ctx, MessageCodes.RESTORING_DATA, 60);
	try
	{
		lock (panel)
		{
			panel.Unzip(type, payload);
		}
	}
	catch (InvalidDataException)
	{
		return Answer(ctx, 400, MessageCodes.FILE_PARSING_ERROR);
	}
	return Answer(ctx, 200, type == Panel.FullBackup ? MessageCodes.RESTORED_SUCCESSFULLY : MessageCodes.DATA_RESTORED_SUCCESSFULLY);
});

app.MapGet("/projectsource", async (HttpContext ctx) =>
{
	if (!File.Exists(panel.SourceFile))
	{
		return Answer(ctx, 404, MessageCodes.NO_PROJECT_SOURCE);
	}
	await Step(ctx, MessageCodes.DOWNLOADING, 50);
	byte[] source;
	lock (panel)
	{
		source = File.ReadAllBytes(panel.SourceFile);
	}
	Record(ctx, MessageCodes.BACK_TRANSFER_SUCCESSFUL, 100);
	return Results.Bytes(source, "application/octet-stream");
});

app.MapPost("/projectsource", async (HttpContext ctx) =>
{
	IFormFile source = await Upload(ctx, "file");
	return Change(ctx, source != null, () => Store(source, panel.SourceFile));
});

app.MapGet("/setting", () =>
{
	lock (panel)
	{
		return Results.Json(new SettingInfo { DateTime = panel.Clock, NetworkDiscovery = panel.Settings.NetworkDiscovery, HaveRemoteAccount = panel.Settings.AccountHash != null });
	}
});

app.MapPost("/setting", (HttpContext ctx, [FromBody] JsonElement patch) => Change(ctx, patch.EnumerateObject().All(property => property.Name is "DateTime" or "NetworkDiscovery" or "ModifyAccount" or "DeleteAccount"), () =>
{
	foreach (JsonProperty property in patch.EnumerateObject())
	{
		switch (property.Name)
		{
			case "DateTime":
				panel.Settings.ClockOffset = property.Value.GetInt64() - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				break;
			case "NetworkDiscovery":
				panel.Settings.NetworkDiscovery = property.Value.GetBoolean();
				break;
			case "ModifyAccount":
				panel.Settings.AccountHash = property.Value.GetProperty("password").GetString().ToLowerInvariant();
				panel.Sessions.Clear();
				break;
			case "DeleteAccount":
				panel.Settings.AccountHash = null;
				break;
		}
	}
}));

app.MapGet("/bootscreen", () => Results.File(File.Exists(panel.BootScreenFile) ? panel.BootScreenFile : Path.Combine(AppContext.BaseDirectory, "bootscreen.pcx"), "image/x-pcx"));

app.MapPost("/bootscreen", async (HttpContext ctx) =>
{
	IFormFile image = await Upload(ctx, "file");
	return Change(ctx, image != null, () => Store(image, panel.BootScreenFile));
});

app.MapDelete("/bootscreen", (HttpContext ctx) => Change(ctx, true, () => File.Delete(panel.BootScreenFile)));

// Routing ignores case: /wirelessmodule and /wirelessModule are the same endpoint.
app.MapGet("/wirelessmodule", () => Results.Json(panel.Settings.Wireless));

app.MapPost("/wirelessmodule", (HttpContext ctx, [FromBody] JsonElement patch) =>
{
	WirelessModuleSetting value = Patch(panel.Settings.Wireless, patch);
	return Change(ctx, value != null, () => panel.Settings.Wireless = value);
});

app.MapGet("/wirelessScan", () =>
{
	lock (panel)
	{
		return Results.Json(panel.Seen.Select(network => new STANetworkModel
		{
			ssid = network.ssid,
			signal = network.signal,
			encrypted = network.encrypted,
			connected = network.ssid == panel.Settings.ConnectedSsid
		}).ToList());
	}
});

// In this stub a refresh rereads the network list from panel.json instead of scanning by radio as
// a real WIFI module does, so editing that file changes what the next GET /wirelessScan lists.
app.MapPost("/wirelessScan", (HttpContext ctx, [FromBody] JsonElement body) =>
	Change(ctx, body.TryGetProperty("DoRefreshScan", out JsonElement refresh) && refresh.GetBoolean(),
		() => panel.Seen = (panel.Load<PanelConfig>("panel.json") ?? new PanelConfig()).Networks));

// This stub makes no radio connection: success only stores the SSID as ConnectedSsid when that
// SSID was in the last scan and, for an encrypted network, the password equals the one in
// panel.json. A real panel joins the access point.
app.MapPost("/wirelessConnect", (HttpContext ctx, [FromBody] JsonElement body) =>
{
	if (body.TryGetProperty("DoDisconnectAP", out JsonElement disconnect) && disconnect.GetBoolean())
	{
		return Change(ctx, true, () => panel.Settings.ConnectedSsid = null);
	}
	string ssid = body.GetProperty("ssid").GetString();
	WifiNetwork network = panel.Seen.FirstOrDefault(seen => seen.ssid == ssid);
	bool valid = network != null && (!network.encrypted || network.password == body.GetProperty("password").GetString());
	return Change(ctx, valid, () => panel.Settings.ConnectedSsid = ssid, MessageCodes.CONNECT_FAILED);
});

app.MapGet("/vncserversetting", () => Results.Json(panel.Settings.Vnc));

app.MapPost("/vncserversetting", (HttpContext ctx, [FromBody] JsonElement patch) =>
{
	VNCServerSetting value = Patch(panel.Settings.Vnc, patch);
	return Change(ctx, value != null, () => panel.Settings.Vnc = value);
});

app.MapGet("/NTPsettings", () => Results.Json(panel.Settings.Ntp));

// {"TestNTPServer":true, "NTPServerName":...} tests a server (the stored one without a name) and answers the panel clock.
app.MapPost("/NTPsettings", (HttpContext ctx, [FromBody] JsonElement body) =>
{
	// This stub sends no NTP request: any non-blank server name counts as reachable and the answer
	// carries the panel's own clock, whereas a real test asks the named server for its time.
	if (body.TryGetProperty("TestNTPServer", out JsonElement test) && test.GetBoolean())
	{
		string server = body.TryGetProperty("NTPServerName", out JsonElement name) ? name.GetString() : panel.Settings.Ntp.NTPServerName;
		return string.IsNullOrWhiteSpace(server) ? Answer(ctx, 400, MessageCodes.TRANSFER_ERROR)
			: Results.Json(new NTPSyncInfo { Code = 1101, Message = "SUCCESSFUL", Percent = 100, Value = new TimeData { NTPClientSyncTime = panel.Clock } });
	}
	NTPSetting value = Patch(panel.Settings.Ntp, body);
	return Change(ctx, value != null, () => panel.Settings.Ntp = value);
});

try
{
	SnmpAgent.Start(new IPEndPoint(IPAddress.Loopback, 161), "public", () => SysDescr(panel.Config));
}
catch (SocketException ex)
{
	Console.WriteLine($"SNMP agent not started on udp 127.0.0.1:161: {ex.Message}");
}
app.Lifetime.ApplicationStarted.Register(() =>
	Console.WriteLine($"SMART panel stand-in \"{panel.Config.DeviceName}\" on https://127.0.0.1:5001, data in {panel.Folder}"));
app.Run();

Progress Report(MessageCodes code, int percent) => new Progress { Code = (int)code, Message = code.ToString(), Percent = percent };

// Sets the progress of the operation named by X-Progress-ID.
Progress Record(HttpContext ctx, MessageCodes code, int percent)
{
	Progress current = Report(code, percent);
	string id = ctx.Request.Query["X-Progress-ID"];
	if (id != null)
	{
		progress[id] = current;
	}
	return current;
}

async Task Step(HttpContext ctx, MessageCodes code, int percent)
{
	Record(ctx, code, percent);
	await Task.Delay(panel.Config.StepDelay, ctx.RequestAborted);
}

IResult Answer(HttpContext ctx, int status, MessageCodes code) => Results.Json(Record(ctx, code, status == 200 ? 100 : 0), statusCode: status);

IResult Locked(int seconds) => Results.Json(new Progress
{
	Code = (int)MessageCodes.LOGIN_LOCKED,
	Message = nameof(MessageCodes.LOGIN_LOCKED),
	Value = new ValueData { LockTime = seconds }
}, statusCode: 403);

// Applies a valid change to the settings and saves them.
IResult Change(HttpContext ctx, bool valid, Action change, MessageCodes error = MessageCodes.TRANSFER_ERROR)
{
	if (!valid)
	{
		return Answer(ctx, 400, error);
	}
	lock (panel)
	{
		change();
		panel.Save();
	}
	return Answer(ctx, 200, MessageCodes.SUCCESSFUL);
}

// The settings with the patch's keys replaced; null when the patch names a key that the settings lack or has a wrong value.
T Patch<T>(T current, JsonElement patch) where T : class
{
	JsonObject node = JsonSerializer.SerializeToNode(current).AsObject();
	foreach (JsonProperty property in patch.EnumerateObject())
	{
		if (!node.ContainsKey(property.Name))
		{
			return null;
		}
		node[property.Name] = JsonNode.Parse(property.Value.GetRawText());
	}
	try
	{
		return node.Deserialize<T>();
	}
	catch (JsonException)
	{
		return null;
	}
}

async Task<IFormFile> Upload(HttpContext ctx, string name)
{
	IFormFile file = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync(ctx.RequestAborted)).Files[name] : null;
	return file?.Length > 0 ? file : null;
}

Dictionary<string, string> Header(IFormFile file)
{
	using Stream stream = file.OpenReadStream();
	return SmartImage.Read(stream);
}

void Store(IFormFile file, string path)
{
	using FileStream target = File.Create(path);
	file.CopyTo(target);
}

// sysDescr in the comma-separated form that TransferOnlineAccessService.FillDeviceDetails reads (MLFB fourth).
static string SysDescr(PanelConfig config) =>
	$"Siemens, SIMATIC HMI, {config.DeviceName}, {config.MLFB}, HW:{config.HWVersion}, SW:{config.ReleaseNumber}_{config.BuildDate}, {config.Serial}";
