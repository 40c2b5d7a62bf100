/*
 * Holds one piece of text with display attributes; Color starts as black, and Progress and Align
 * start at -1.
 */
using System;
using NntpApp.util;

namespace NntpApp.util {
	public class XTextStyle {
		public string Text;
		public XColor Color = XColor.Black;
		public int Progress = -1;
		public int SortIndex;
		public TextShortenAlgorithm Shorten;
		public int Align = -1;
		
		public XTextStyle() { }
		public XTextStyle(string text) { Text = text; }
		public XTextStyle(string text, XColor color) { Text = text; Color = color; }
	}
}
