/*
 * Counters for one string-table patch run, plus its problem messages.
 */
using System.Collections.Generic;

namespace RobRunTurkce {
	public sealed class PatchReport {
		public int Applied, Untranslated, Rejected, Outdated, Total;
		public readonly List<string> Problems = new List<string> ();
	}
}
