// Stand-in for the engineering system's framework: the error service records messages per category
// and writes them to the console.
using System.Collections.Concurrent;
using Siemens.Welrator.Hmi.Utah.Common.Base;

namespace Siemens.Welrator.Hmi.Utah.SystemDiagnosis
{
	public static class ErrorService
	{
		private static readonly ConcurrentDictionary<int, ConcurrentQueue<string>> messages = new ConcurrentDictionary<int, ConcurrentQueue<string>>();

		private static readonly ConcurrentDictionary<int, string> categories = new ConcurrentDictionary<int, string>();

		public static IEnumerable<string> GetMessages(int category)
		{
			return messages.TryGetValue(category, out var queue) ? queue.ToArray() : Array.Empty<string>();
		}

		public static int RegisterCategory(MultiLanguageString name)
		{
			lock (categories)
			{
				// the host's category numbers stay clear of the small numbers that services start with
				int category = categories.Count + 100;
				categories[category] = name.ToString();
				return category;
			}
		}

		public static void ClearCategory(int category)
		{
			messages.TryRemove(category, out _);
		}

		public static void AddMessage(object sender, OutputChannels channels, Exception exception)
		{
			Record(0, channels, MessageLevels.Error, exception?.Message);
		}

		public static void AddMessage(object sender, OutputChannels channels, int category, MessageLevels level, MultiLanguageString message, object arg5, object arg6)
		{
			Record(category, channels, level, message?.ToString());
		}

		public static void AddMessage(object sender, OutputChannels channels, int category, MessageLevels level, MultiLanguageString message, object arg5, Exception exception, object arg7, object arg8, object arg9)
		{
			Record(category, channels, level, message?.ToString() + (exception == null ? string.Empty : ": " + exception.Message));
		}

		public static void AddMessage(object sender, OutputChannels channels, uint messageClass, MessageLevels level, string message)
		{
			Record((int)messageClass, channels, level, message);
		}

		public static void AddMessage(object sender, OutputChannels channels, uint messageClass, MessageLevels level, string message, string arg5, Exception exception, string arg7)
		{
			Record((int)messageClass, channels, level, message + (exception == null ? string.Empty : ": " + exception.Message));
		}

		private static void Record(int category, OutputChannels channels, MessageLevels level, string text)
		{
			messages.GetOrAdd(category, _ => new ConcurrentQueue<string>()).Enqueue(text);
			categories.TryGetValue(category, out string name);
			Console.WriteLine($"[{name ?? channels.ToString()}] {level}: {text}");
		}
	}

	/// <summary>
	/// The system diagnosis log (the services write through their own LogHelper).
	/// </summary>
	public static class LogHelper
	{
	}
}
