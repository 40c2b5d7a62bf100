/*
 * Maps text smiley codes to GIF file names and finds the first smiley in a string. Codes are
 * indexed by their first two characters, so a search looks up candidates at each position and
 * tries them in registration order, which means that order settles overlapping codes.
 */
using System;
using System.Collections.Generic;

using NntpApp.util;

namespace NntpApp.nntp.chat {
	public class WebSmiley {
		public static readonly WebSmiley Instance = new WebSmiley();

		private List<string> imgList = new List<string>();
		/// <summary>
		/// Maps the first two characters of a code to all codes sharing them, in registration
		/// order.
		/// </summary>
		private Map<string, List<string>> prefixToList = new Map<string, List<string>>();
		// code ---> image
		private Map<string, string> codeToImage = new Map<string, string>();
		// image ---> code (first found)
		private Map<string, string> imageToCode = new Map<string, string>();

		private WebSmiley() {
			Init();
		}

		/// <summary>
		/// ":oops:" is added before ":o" and ":?:" before ":?", so in their shared prefix lists the
		/// longer code is tried first; otherwise ":oops:" would match as ":o".
		/// </summary>
		private void Init() {
			Add(1, ":D :-D");
			Add(2, ":) :-)");
			Add(3, ":( :-(");
			Add(11, ":oops:");
			Add(4, ":o");
			Add(5, ":shock:");
			Add(7, "8) 8-)");
			Add(8, ":lol:");
			Add(9, ":x :-x");
			Add(10, ":P :p :q");
			Add(12, ":cry: ;-( ;(");
			Add(13, ":evil:");
			Add(14, ":twisted:");
			Add(15, ":roll:");
			Add(16, ":wink: ;-) ;)");
			Add(17, ":!:");
			Add(18, ":?:");
			Add(6, ":? :-?");
			Add(19, ":idea:");
			Add(20, ":arrow:");
		}

		/// <summary>
		/// The image name is built from the id, so 2 gives smiley_2.gif; the first code listed for
		/// an image becomes its reverse mapping.
		/// </summary>
		private void Add(int imgID, string codes) {
			string img = "smiley_" + imgID + ".gif";
			foreach(string code in codes.Split(' ')) {
				codeToImage[code] = img;
				if(code.Length >= 2) {
					string prefix = code.Substring(0, 2);
					List<string> list = prefixToList[prefix];
					if(list == null)
						prefixToList[prefix] = list = new List<string>();
					list.Add(code);
				}
				if(!imageToCode.ContainsKey(img)) {
					imageToCode[img] = code;
				}
			}
		}

		public string FindSmiley(string text, out int off, out int len) {
			off = 0;
			len = 0;

			if(text == null) return null;
			// Stops one position before the end because each position reads a two-character
			// prefix.
			for(int i = 0; i < text.Length - 1; i++) {
				string prefix = text.Substring(i, 2);
				List<string> list = prefixToList[prefix];
				if(list == null) continue;

				foreach(string code in list) {
					if(!Matches(text, i, code)) continue;
					off = i;
					len = GetLength(text, i, code);
					return codeToImage[code];
				}
			}

			return null;
		}

		private static bool Matches(string text, int idx, string code) {
			return text.Substring(idx).StartsWith(code);
		}

		/// <summary>
		/// Codes ending in a parenthesis also take in repeats of that character: ":-)))" matched by
		/// ":-)" gives length 5, so the extra brackets are covered by the match.
		/// </summary>
		private static int GetLength(string text, int idx, string code) {
			int len = code.Length;
			if(code.EndsWith(")") || code.EndsWith("(")) {
				char ch = code[code.Length - 1];
				idx += len;
				for(; idx < text.Length && text[idx] == ch; idx++)
					len++;
			}

			return len;
		}
	}
}
