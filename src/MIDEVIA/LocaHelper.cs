using System;
using System.Globalization;

namespace MIDEVIA
{
	/// <summary>
	/// Number, percent and time texts as the game shows them, e.g. 1234567 as "1.23M".
	/// </summary>
	public static class LocaHelper
	{
		private static readonly string[] SUFFIXES = { "", "K", "M", "B", "T", "Qa", "Qi", "Sx", "Sp", "Oc", "No", "Dc" };
		private static readonly string[] WORDS = { "", "Thousand", "Million", "Billion", "Trillion", "Quadrillion", "Quintillion", "Sextillion", "Septillion", "Octillion", "Nonillion", "Decillion" };

		private static double round(double value, int decimals, bool roundDown)
		{
			if (roundDown)
			{
				double factor = Math.Pow(10, decimals);
				return Math.Floor(value * factor + 1e-9) / factor;
			}
			return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
		}

		private static string format(double value, int decimals, bool trimZeros)
		{
			string pattern = trimZeros ? (decimals > 0 ? "0." + new string('#', decimals) : "0") : "F" + decimals;
			return value.ToString(pattern, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Splits a non-negative value into a mantissa below 1000 and its power of a thousand, e.g.
		/// 1234567 gives 1.23 and group 2.
		/// </summary>
		private static double scale(double value, int decimals, int smallDecimals, bool roundDown, out int group)
		{
			group = value < 1000 ? 0 : (int)Math.Floor(Math.Log10(value) / 3);
			double mantissa = round(value / Math.Pow(1000, group), group == 0 ? smallDecimals : decimals, roundDown);
			if (mantissa >= 1000)
			{
				group++;
				mantissa = round(value / Math.Pow(1000, group), decimals, roundDown);
			}
			return mantissa;
		}

		/// <summary>
		/// Values below 1000 keep smallDecimals decimals, bigger ones get a suffix with decimals
		/// decimals ("1.23M"), and beyond the last suffix an exponent ("1.23e36"). roundDown never
		/// shows more than the value (money); asPercent shows 1.5 as "150%".
		/// </summary>
		public static string AsExponentialString(this double value, bool roundDown = false, bool asPercent = false, int decimals = 2, int smallDecimals = 1, bool trimZeros = true, bool showSign = false)
		{
			if (asPercent)
			{
				value *= 100;
			}
			string sign = value < 0 ? "-" : (showSign && value > 0 ? "+" : string.Empty);
			double abs = Math.Abs(value);
			int group;
			double mantissa = scale(abs, decimals, smallDecimals, roundDown, out group);
			string text;
			if (group < SUFFIXES.Length)
			{
				text = format(mantissa, group == 0 ? smallDecimals : decimals, trimZeros) + SUFFIXES[group];
			}
			else
			{
				int exponent = (int)Math.Floor(Math.Log10(abs));
				mantissa = round(abs / Math.Pow(10, exponent), decimals, roundDown);
				if (mantissa >= 10)
				{
					exponent++;
					mantissa = round(abs / Math.Pow(10, exponent), decimals, roundDown);
				}
				text = format(mantissa, decimals, trimZeros) + "e" + exponent;
			}
			return sign + text + (asPercent ? "%" : string.Empty);
		}

		/// <summary>
		/// The value in words, e.g. "1.23 Million"; empty below a thousand to the power minGroup
		/// (at least one) and beyond the last word.
		/// </summary>
		public static string AsTextNumberString(double value, bool roundDown, int decimals, int minGroup, bool trimZeros)
		{
			int group;
			double mantissa = scale(Math.Abs(value), decimals, decimals, roundDown, out group);
			if (group < Math.Max(1, minGroup) || group >= WORDS.Length)
			{
				return string.Empty;
			}
			string word = Lean.LeanLocalization.GetTranslationText(WORDS[group]) ?? WORDS[group];
			return (value < 0 ? "-" : string.Empty) + format(mantissa, decimals, trimZeros) + " " + word;
		}

		/// <summary>
		/// A clock ("1:02:03", "02:03") or, with units, the two largest units ("1h 5m", "30s");
		/// withDays counts whole days apart ("2d 3h").
		/// </summary>
		public static string AsTimeString(this float seconds, bool units = false, bool withDays = false)
		{
			long total = (long)Math.Max(0, seconds);
			long days = withDays ? total / 86400 : 0;
			long hours = (total - days * 86400) / 3600;
			long minutes = total / 60 % 60;
			long secs = total % 60;
			if (!units)
			{
				string clock = hours > 0 ? string.Format("{0}:{1:D2}:{2:D2}", hours, minutes, secs) : string.Format("{0:D2}:{1:D2}", minutes, secs);
				return days > 0 ? days + "d " + clock : clock;
			}
			if (days > 0)
			{
				return days + "d " + hours + "h";
			}
			if (hours > 0)
			{
				return hours + "h " + minutes + "m";
			}
			return minutes > 0 ? minutes + "m " + secs + "s" : secs + "s";
		}

		/// <summary>
		/// The two-letter ISO 639-1 code of the system language, "en" when it is unknown.
		/// </summary>
		public static string Get2LetterISOCodeFromSystemLanguage()
		{
			string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			return code == CultureInfo.InvariantCulture.TwoLetterISOLanguageName ? "en" : code;
		}
	}
}
