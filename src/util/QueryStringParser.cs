/*
 * Parses an a=b&c=d query string into a map with URL-decoded names and values. Repeated names are
 * joined with commas, so "x=1&x=2" gives x="1,2". Any exception ends parsing and returns the pairs
 * collected so far.
 */
using System;
using System.Text;

namespace NntpApp.util {
	
	public class QueryStringParser {
		
		class Item {
			public string Name;
			public string Value;
			public Item(string name, string value) {
				Name = name;
				Value = value;
			}
		}

		private QueryStringParser() {
		}
		
		public static Map<string, string> Parse(string str, Encoding encoding) {
			Map<string, string> dict = new Map<string, string>();
			
			try {
				string[] items = str.Split('&');
				foreach(string cur in items) {
					Item item = ParseItem(cur, encoding);
					if (item != null) {
						if (dict.ContainsKey(item.Name)) {
							dict[item.Name] = dict[item.Name] + "," + item.Value;
						} else {
							dict[item.Name] = item.Value;
						}
					}
				}
			} catch {
			}
			
			return dict;
		}
		
		private static Item ParseItem(string cur, Encoding encoding) {
			// A part without '=' becomes a name with an empty value, decoded without the given
			// encoding.
			int i = cur.IndexOf('=');
			if (i == -1) {
				return new Item(URLEncoding.Decode(cur), String.Empty);
			} else {
				string name = cur.Substring(0, i);
				string value = cur.Substring(i + 1);
				return new Item(URLEncoding.Decode(name, encoding), URLEncoding.Decode(value, encoding));
			}
		}
	}
}
