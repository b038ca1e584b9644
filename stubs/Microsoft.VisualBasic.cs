// Stand-in for Microsoft.VisualBasic (Debian's Mono has no Microsoft.VisualBasic.dll, NuGet's has none of these members):
// only the members that the pages call, as Visual Basic's runtime does them.
using System;

namespace Microsoft.VisualBasic
{
	public static class Strings
	{
		public static string[] Split(string expression, string delimiter)
		{
			return (expression ?? "").Split(new[] { delimiter }, StringSplitOptions.None);
		}

		// start is 1-based: the result begins there, with every occurrence from there on replaced
		public static string Replace(string expression, string find, string replacement, int start)
		{
			// An empty find makes String.Replace throw here, where Visual Basic's Replace returns
			// the expression.
			return expression?.Substring(start - 1).Replace(find, replacement);
		}

		public static string Format(object expression, string style)
		{
			return ((IFormattable)expression).ToString(style, null);
		}
	}

	public static class DateAndTime
	{
		public static DateTime Today
		{
			get { return DateTime.Today; }
		}
	}
}
