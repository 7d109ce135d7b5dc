/*
 * String helpers for comparing and cleaning text. They provide equality that treats null as empty
 * with optional trimming and case folding, a normalizer that yields lowercase, accent-free,
 * underscore-joined keys, and removal of a matching delimiter from both ends.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZalleTor.App.Base.Utility
{
	public static class StringUtility
	{
		public static bool EqualsStringsNullAsEmpty(string first, string second, bool caseSensitive, bool trim)
		{
			if (first == null)
			{
				first = string.Empty;
			}
			if (second == null)
			{
				second = string.Empty;
			}
			if (trim)
			{
				first = first.Trim();
				second = second.Trim();
			}
			// ToLower uses the current culture, and the final Equals is ordinal. With trim on,
			// null and "  " compare equal.
			if (!caseSensitive)
			{
				first = first.ToLower();
				second = second.ToLower();
			}
			return first.Equals(second);
		}

		public static string NormalizeString(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return "";
			}
			s = s.Trim();
			s = s.ToLowerInvariant();
			s = s.Replace(" ", "_");
			// FormD splits accented letters into a base letter plus combining marks, which the
			// filter below drops as NonSpacingMark. Example: "Café Noir!" becomes "cafe_noir",
			// with the "!" removed as OtherPunctuation.
			s = s.Normalize(NormalizationForm.FormD);
			StringBuilder stringBuilder = new StringBuilder();

			for (int i = 0; i < s.Length; i++)
			{
				if (CharUnicodeInfo.GetUnicodeCategory(s[i]) != UnicodeCategory.NonSpacingMark
					&& CharUnicodeInfo.GetUnicodeCategory(s[i]) != UnicodeCategory.OtherSymbol
					&& CharUnicodeInfo.GetUnicodeCategory(s[i]) != UnicodeCategory.OtherNotAssigned
					&& CharUnicodeInfo.GetUnicodeCategory(s[i]) != UnicodeCategory.MathSymbol
					&& CharUnicodeInfo.GetUnicodeCategory(s[i]) != UnicodeCategory.OtherPunctuation)
				{
					stringBuilder.Append(s[i]);
				}
			}

			return stringBuilder.ToString();
		}

		public static string RemoveFromStartEnd(string text, string value)
		{
			if (!string.IsNullOrEmpty(text))
			{
				if (!string.IsNullOrEmpty(value))
				{
					int firstIndex = text.IndexOf(value);
					int lastIndex = text.LastIndexOf(value);
					int length = value.Length;
					// Strips value only when text starts and ends with it at two non-overlapping
					// positions. The last occurrence is removed first so that firstIndex stays
					// valid. Example: "--abc--" with "--" gives "abc", while "aaa" with "aa" is
					// left unchanged because lastIndex 1 is less than the length 2.
					if (firstIndex == 0 && lastIndex == text.Length - length && firstIndex != lastIndex && lastIndex >= length)
					{
						text = text.Remove(lastIndex, length);
						text = text.Remove(firstIndex, length);
					}
				}
			}
			return text;
		}
	}
}
