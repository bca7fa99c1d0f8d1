// Stands in for the engineering system that loads the transfer services: it creates the framework context, loads every
// ILoadable service of the product, prints their status events, answers their questions from standard input and runs
// one call per command: <Service> <Method> <args...>, or RuntimeLayer <Method> <args...> on a RuntimeLayer of its own.
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Siemens.Welrator.Hmi.Utah;
using Siemens.Welrator.Hmi.Utah.Common.Base;
using Siemens.Welrator.Hmi.Utah.Common.Services;
using Siemens.Welrator.Hmi.Utah.Device;
using Siemens.Welrator.Hmi.Utah.Framework;
using Siemens.Welrator.Hmi.Utah.Project;
using Siemens.Welrator.Hmi.Utah.Transfer;

namespace EngineeringSystem
{
	public static class Program
	{
		private static readonly TimeSpan FinishedTimeout = TimeSpan.FromMinutes(10);

		private static readonly ManualResetEventSlim finished = new ManualResetEventSlim();

		private static readonly object console = new object();

		private static readonly JsonSerializerOptions readOptions = new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true,
			Converters = { new PlainObjectConverter(), new JsonStringEnumConverter() }
		};

		private static readonly JsonSerializerOptions writeOptions = new JsonSerializerOptions
		{
			IncludeFields = true,
			Converters = { new JsonStringEnumConverter(), new IPAddressConverter() }
		};

		private static UtahContext context;

		private static List<ILoadable> services;

		private static RuntimeLayer runtimeLayer;

		private static readonly Queue<string> lines = new Queue<string>();

		private static bool inputEnded;

		public static int Main(string[] args)
		{
			context = CreateContext();
			services = Load(context);
			foreach (ILoadable service in services)
			{
				if (service is ITransferStatus status)
				{
					Subscribe(service.GetType().Name, status);
				}
			}
			Console.WriteLine("loaded: " + string.Join(", ", services.Select(service => service.GetType().Name)));

			new Thread(ReadInput) { IsBackground = true }.Start();
			int failed = 0;
			try
			{
				if (args.Length > 0)
				{
					failed += Run(args) ? 0 : 1;
				}
				else
				{
					for (string line = NextLine(); line != null; line = NextLine())
					{
						string[] words = Split(line);
						if (words.Length > 0)
						{
							failed += Run(words) ? 0 : 1;
						}
					}
				}
			}
			finally
			{
				foreach (ILoadable service in services)
				{
					try
					{
						service.PreDetach(false);
						service.Detach();
					}
					catch (Exception ex)
					{
						// TransferService releases the TransferTool server as a COM object, which this platform refuses
						Console.WriteLine($"detach: {service.GetType().Name}: {ex.Message}");
					}
				}
				runtimeLayer?.Dispose();
			}
			return failed == 0 ? 0 : 1;
		}

		/// <summary>
		/// The framework context with the host services that the transfer services ask for.
		/// </summary>
		public static UtahContext CreateContext()
		{
			var context = new UtahContext { Project = new HmiProject() };
			context.AddService(typeof(IDeviceTypeService), new DeviceTypeService());
			context.AddService(typeof(IConfiguration), new Configuration());
			UtahApplication.ManagerContext = context;
			return context;
		}

		/// <summary>
		/// Loads every public ILoadable class of the product: Attach, then PostAttach.
		/// </summary>
		public static List<ILoadable> Load(IContext context)
		{
			var loaded = new List<ILoadable>();
			foreach (Type type in typeof(ITransferService).Assembly.GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(ILoadable).IsAssignableFrom(t)))
			{
				var service = (ILoadable)Activator.CreateInstance(type);
				if (service.Attach(context))
				{
					loaded.Add(service);
				}
			}
			loaded.ForEach(service => service.PostAttach());
			return loaded;
		}

		private static void Subscribe(string name, ITransferStatus status)
		{
			status.TransferServiceMessage += (severity, message) => Print(name, $"message {severity}: {message}");
			status.TransferServiceStatus += progress => Print(name, $"progress {progress}");
			status.TransferServiceFinished += success => Finished(name, success ? "success" : "failed");
			status.TransferServiceSetText += text => Print(name, "info: " + text);
			status.TransferServiceEnableCancel += enable => Print(name, "cancel enabled: " + enable);
			status.TransferServiceMessageBox += (message, caption, lastError, type, defaultButton) => MessageBox(name, message, caption, lastError, type, defaultButton);
			status.TransferServiceInput += (message, caption) => Input(name, message, caption);
		}

		private static RuntimeLayer CreateRuntimeLayer()
		{
			const string name = nameof(RuntimeLayer);
			var layer = new RuntimeLayer();
			// TransferClient.Instance is one per process, and TransferService2's RuntimeLayer is bound to its events already: it
			// relays the client's progress, finish and password prompts as TransferService2's events. Bound a second time, each
			// password would be asked for twice, so this layer leaves the client's events to that one.
			layer.UnbindEvents();
			layer.RuntimeMessageEvent += message => Print(name, "message: " + message);
			layer.RuntimeProgressEvent += progress => Print(name, $"progress {progress}");
			layer.RuntimeFinishedEvent += result => Finished(name, result.ToString());
			layer.RuntimeSendTextEvent += text => Print(name, "info: " + text);
			layer.RuntimeEnableCancelEvent += enable => Print(name, "cancel enabled: " + enable);
			layer.RuntimeMessageBoxEvent += (message, caption, lastError, type, defaultButton) => MessageBox(name, message, caption, lastError, type, defaultButton);
			layer.RuntimeInputEvent += (message, caption) => Input(name, message, caption);
			return layer;
		}

		private static bool Run(string[] words)
		{
			try
			{
				if (words.Length < 2)
				{
					throw new ArgumentException("usage: <Service> <Method> <args...>");
				}
				object target = words[0] == nameof(RuntimeLayer)
					? runtimeLayer ??= CreateRuntimeLayer()
					: services.FirstOrDefault(service => service.GetType().Name == words[0]) ?? throw new ArgumentException("no service " + words[0]);
				string[] texts = words[2..];
				Exception lastError = new MissingMethodException(words[0], words[1] + " with " + texts.Length + " arguments");
				foreach (MethodInfo method in target.GetType().GetMethods().Where(m => m.Name == words[1]))
				{
					ParameterInfo[] parameters = method.GetParameters();
					ParameterInfo[] inputs = parameters.Where(p => !p.IsOut).ToArray();
					if (texts.Length > inputs.Length || texts.Length < inputs.Count(p => !p.IsOptional))
					{
						continue;
					}
					object[] values;
					try
					{
						int next = 0;
						values = parameters.Select(p => p.IsOut ? null : next < texts.Length ? FromText(texts[next++], p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType) : p.DefaultValue).ToArray();
					}
					catch (Exception ex)
					{
						lastError = ex;
						continue;
					}
					Invoke(target, method, values);
					return true;
				}
				throw lastError;
			}
			catch (Exception ex)
			{
				Console.WriteLine("error: " + ((ex as TargetInvocationException)?.InnerException ?? ex).Message);
				return false;
			}
		}

		private static void Invoke(object target, MethodInfo method, object[] values)
		{
			finished.Reset();
			object result = method.Invoke(target, values);
			if (result is Task task)
			{
				task.GetAwaiter().GetResult();
				result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
			}
			ParameterInfo[] parameters = method.GetParameters();
			for (int i = 0; i < parameters.Length; i++)
			{
				if (parameters[i].ParameterType.IsByRef)
				{
					Console.WriteLine($"{parameters[i].Name} = {Show(values[i])}");
				}
			}
			if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
			{
				Console.WriteLine("result: " + Show(result));
			}
			// a job that runs on after the call reports its end through TransferServiceFinished (FileTransfer copies before it
			// returns and reports none); meanwhile a line "<Service> Cancel" cancels it
			if (target is ITransferStatus && method.ReturnType == typeof(TransferResults) && result is TransferResults.TransferOk && method.Name != nameof(ITransferService.FileTransfer))
			{
				DateTime end = DateTime.Now + FinishedTimeout;
				while (!finished.Wait(100))
				{
					string cancel = null;
					lock (lines)
					{
						if (lines.Count > 0 && Split(lines.Peek()) is [_, "Cancel"])
						{
							cancel = lines.Dequeue();
						}
					}
					if (cancel != null)
					{
						Run(Split(cancel));
					}
					else if (DateTime.Now > end)
					{
						Console.WriteLine($"no finished event within {FinishedTimeout}");
						break;
					}
				}
			}
		}

		private static void ReadInput()
		{
			for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
			{
				lock (lines)
				{
					lines.Enqueue(line);
					Monitor.PulseAll(lines);
				}
			}
			lock (lines)
			{
				inputEnded = true;
				Monitor.PulseAll(lines);
			}
		}

		/// <summary>
		/// The next line of standard input: the command line after the last, or the answer to a question.
		/// </summary>
		private static string NextLine()
		{
			lock (lines)
			{
				while (lines.Count == 0 && !inputEnded)
				{
					Monitor.Wait(lines);
				}
				return lines.Count > 0 ? lines.Dequeue() : null;
			}
		}

		private static object FromText(string text, Type type)
		{
			if (type == typeof(string))
			{
				return text;
			}
			if (type.IsEnum)
			{
				return Enum.Parse(type, text, true);
			}
			if (type == typeof(string[]))
			{
				return text.Length == 0 ? Array.Empty<string>() : text.Split(',');
			}
			if (type == typeof(Bitmap))
			{
				return new Bitmap(text);
			}
			if (type == typeof(IPAddress))
			{
				return IPAddress.Parse(text);
			}
			if (type == typeof(IHmiDevice))
			{
				return Device(text);
			}
			if (typeof(IConvertible).IsAssignableFrom(type))
			{
				return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
			}
			return JsonSerializer.Deserialize(text, type == typeof(IDeviceOnlineAccess) ? typeof(DeviceOnlineAccess) : type, readOptions);
		}

		/// <summary>
		/// A device of the project from its short text form: name=HMI_1;type=Smart 700 IE V4;interface=ETHERNET;p1=;p2=127.0.0.1
		/// (the type as the device-type catalog names it; p1 and p2 are the interface's parameters).
		/// </summary>
		private static IHmiDevice Device(string text)
		{
			Dictionary<string, string> parts = text.Split(';').Select(part => part.Split('=', 2)).ToDictionary(part => part[0].Trim(), part => part.Length > 1 ? part[1] : string.Empty, StringComparer.OrdinalIgnoreCase);
			var deviceTypes = (IDeviceTypeService)context.GetService(typeof(IDeviceTypeService));
			IDeviceTypeInfo typeInfo = deviceTypes.GetDeviceTypeInfo(parts.GetValueOrDefault("type"), false) ?? throw new ArgumentException("unknown device type " + parts.GetValueOrDefault("type"));
			var deviceInterface = new DeviceInterfaceInfo { InterfaceType = parts.GetValueOrDefault("interface"), Parameter1 = parts.GetValueOrDefault("p1"), Parameter2 = parts.GetValueOrDefault("p2") };
			return new HmiDevice(context, parts.GetValueOrDefault("name"), typeInfo, deviceInterface);
		}

		private static string Show(object value)
		{
			if (value is ITuple tuple)
			{
				return "(" + string.Join(", ", Enumerable.Range(0, tuple.Length).Select(i => Show(tuple[i]))) + ")";
			}
			if (value == null || value.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType != typeof(object))
			{
				return value?.ToString() ?? "null";
			}
			return JsonSerializer.Serialize(value, writeOptions);
		}

		/// <summary>
		/// The words of a command line; "..." and '...' hold spaces.
		/// </summary>
		private static string[] Split(string line)
		{
			return Regex.Matches(line, "'([^']*)'|\"([^\"]*)\"|(\\S+)").Select(match => match.Groups.Cast<Group>().Skip(1).First(group => group.Success).Value).ToArray();
		}

		private static void Finished(string name, string result)
		{
			Print(name, "finished: " + result);
			finished.Set();
		}

		private static int MessageBox(string name, string message, string caption, int lastError, int type, int defaultButton)
		{
			string answer = Ask(name, $"message box \"{caption}\" (type {type}, error {lastError}): {message}{Environment.NewLine}answer with a number (1 = OK, 2 = Cancel, 6 = Yes, 7 = No; empty = {defaultButton}):");
			return int.TryParse(answer, out int button) ? button : defaultButton;
		}

		private static string Input(string name, string message, string caption)
		{
			return Ask(name, $"input \"{caption}\": {message}{Environment.NewLine}answer with a line (empty = cancel):") ?? string.Empty;
		}

		private static string Ask(string name, string prompt)
		{
			lock (console)
			{
				Print(name, prompt);
				return NextLine();
			}
		}

		private static void Print(string name, string text)
		{
			Console.WriteLine($"[{name}] {text}");
		}

		private sealed class IPAddressConverter : JsonConverter<IPAddress>
		{
			public override IPAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
			{
				return IPAddress.Parse(reader.GetString());
			}

			public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
			{
				writer.WriteStringValue(value.ToString());
			}
		}

		/// <summary>
		/// Reads the values of object-typed JSON members as plain strings, numbers and booleans.
		/// </summary>
		private sealed class PlainObjectConverter : JsonConverter<object>
		{
			public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
			{
				switch (reader.TokenType)
				{
					case JsonTokenType.True:
					case JsonTokenType.False:
						return reader.GetBoolean();
					case JsonTokenType.Number:
						return reader.TryGetInt32(out int number) ? number : reader.GetDouble();
					case JsonTokenType.String:
						return reader.GetString();
					default:
						return JsonElement.ParseValue(ref reader);
				}
			}

			public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
			{
				JsonSerializer.Serialize(writer, value, value.GetType(), options);
			}
		}
	}
}
