/*
 * Saves and loads objects as XML through XmlSerializer. Save logs a failure and returns false,
 * while Load returns null on any failure without logging.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using NntpApp.nntp;

namespace NntpApp.util {
	public class XmlSerialize {
		private XmlSerialize() {}
		
		public static bool Save(string path, object obj) {
			try {
				XmlSerializer s = new XmlSerializer(obj.GetType());
				// The writer is closed in finally, so the file is released even when serialization
				// throws.
				TextWriter tw = new StreamWriter(path);
				try {
					s.Serialize(tw, obj);
				} finally {
					tw.Close();
				}
				return true;
			} catch (Exception ex) {
				AppLog.Log("XML Save", ex);
				return false;
			}
		}
		public static object Load(string path, Type type) {
			try {
				XmlSerializer s = new XmlSerializer(type);
				TextReader tr = new StreamReader(path);
				try {
					return s.Deserialize(tr);
				} finally {
					tr.Close();
				}
			} catch (Exception) {
				return null;
			}

		}
	}
}
