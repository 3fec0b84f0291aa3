using System.Text;

namespace MIDEVIA
{
	/// <summary>
	/// Appends a formatted text to a builder and returns the builder for chaining.
	/// </summary>
	public static class StringBuilderExtensions
	{
		public static StringBuilder ConcatFormat(this StringBuilder builder, string format, params object[] args)
		{
			return builder.AppendFormat(format, args);
		}
	}
}
