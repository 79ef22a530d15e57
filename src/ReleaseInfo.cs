using System;
using System.Windows;
using RobRunTurkce;

namespace RobRunTurkce {
	public sealed class ReleaseInfo {
		public string GitHub; public string Discord;
		public static ReleaseInfo Load () {
			try {
				var o = (Json.Obj)Json.Parse (Program.ReadResource ("release.json"));
				return new ReleaseInfo { GitHub = SafeUrl (o["github"] as string),
					Discord = SafeUrl (o["discord"] as string) };
			} catch { return new ReleaseInfo (); }
		}
		static string SafeUrl (string u) {
			// Only https links are kept; anything else, including a missing or non-string value,
			// becomes null so the link is not offered.
			return (u != null && u.StartsWith ("https://", StringComparison.OrdinalIgnoreCase)) ? u : null;
		}
	}
}
