/*
 * Checks whether a string is non-empty and every character is numeric or listed in the allowed
 * characters; a blank allowed string permits numeric characters only.
 */
using System;

namespace cluster_api
{
	static class helpers
	{
		internal static bool IsNumeric(string s, string allowed = "")
		{
			if (String.IsNullOrEmpty(s)) {
				return false;
			}
			
			for (int index = 0; index < s.Length; index++) {
				if (Char.IsNumber(s[index]) == false)
				{
					if(allowed.Trim().Length > 0)
					{
						if (allowed.IndexOf(s[index]) == -1)
						{
							return false;
						}
					}
					else
					{
						return false;
					}
				}
			}
			return true;
		}
	}
}
