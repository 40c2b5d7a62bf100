/*
 * Holds one shared XResource built with "PAR", used here to look up status titles.
 */
using NntpApp.util;

namespace NntpApp.par
{
	public class Resources
	{
		public Resources() {}

		public static XResource Instance = new XResource("PAR");
	}
}
