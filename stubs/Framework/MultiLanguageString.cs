// Stand-in for the engineering system's framework: a text made of resource references and plain parts,
// resolved in the current UI language when it is shown.
using Siemens.Welrator.Hmi.Utah.Framework;

namespace Siemens.Welrator.Hmi.Utah.Common.Base
{
	public class MultiLanguageString
	{
		private readonly List<Func<string>> parts = new List<Func<string>>();

		public MultiLanguageString(string resourceId, Type resourceAnchor) : this(resourceId, resourceAnchor, null)
		{
		}

		public MultiLanguageString(string resourceId, Type resourceAnchor, object[] args)
		{
			parts.Add(() =>
			{
				string text = UtahApplication.CachedResourceManager(resourceAnchor).GetString(resourceId) ?? resourceId;
				return args == null ? text : string.Format(text, args);
			});
		}

		private MultiLanguageString()
		{
		}

		public static MultiLanguageString operator +(MultiLanguageString a, MultiLanguageString b)
		{
			var sum = new MultiLanguageString();
			sum.parts.AddRange(a?.parts ?? Enumerable.Empty<Func<string>>());
			sum.parts.AddRange(b?.parts ?? Enumerable.Empty<Func<string>>());
			return sum;
		}

		public static implicit operator MultiLanguageString(string text)
		{
			var result = new MultiLanguageString();
			result.parts.Add(() => text);
			return result;
		}

		public static explicit operator string(MultiLanguageString text)
		{
			return text?.ToString();
		}

		public override string ToString()
		{
			return string.Concat(parts.Select(part => part()));
		}
	}
}
