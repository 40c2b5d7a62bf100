/*
 * Keeps a per-extension action, open or download, loaded from a config file when the singleton is
 * first used and saved again after every Set. Get and Set key by a normalized extension, and the
 * serialized layout is a count followed by name, action and flag for each entry.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NntpApp.util;

namespace NntpApp.nntp {
public class FileType : ISerializeObject {

	/// <summary>
	/// Field initializers run before this body, so entries already exists when Load fills it
	/// through Deserialize.
	/// </summary>
	private FileType() {
		SerializeUtil.Load(this, Path.Combine(Program.CfgPath, CfgFile), false);
	}
	
	public static readonly FileType Instance = new FileType();

	// --- Dateitypen
	private const string CfgFile = "filetypes.dat";
	public enum ActionEnum { Open, Download }
	public class Entry {
		public ActionEnum Action = ActionEnum.Download;
	}
	private Map<string,Entry> entries = new Map<string, Entry>();

	public Entry Get(string extension) {
		// For example, " .JPG " becomes "jpg", and null or empty becomes an empty key.
		extension = Normalize(extension);
		Entry e = entries[extension];
		// An unknown extension gets a fresh Download entry that is not stored, so editing it
		// changes nothing until it is passed to Set.
		if(e == null)
			e = new Entry();
		return e;
	}

	public void Set(string extension, Entry entry) {
		lock(this) {
			extension = Normalize(extension);
			entries.Remove(extension);
			entries[extension] = entry;
			Save();
		}
	}

	public List<string> GetExtensions() {
		lock(this) {
			return new List<string>(entries.Keys);
		}
	}

	private void Save() {
		SerializeUtil.Save(this, Path.Combine(Program.CfgPath, CfgFile), true);
	}

	private static string Normalize(string ext) {
		if(StringUtil.IsEmpty(ext))
			return string.Empty;
		ext = ext.Trim().ToLower();
		if(ext.StartsWith("."))
			ext = ext.Substring(1);
		return ext;
	}

	// --- datei ist immer geladen
	public void Serialize(BinaryWriter w) {
		w.Write(entries.Count);
		foreach(string t in entries.Keys) {
			w.Write(t);
			Entry e = entries[t];
			w.Write((int)e.Action);
			// This flag is always true and is read back and discarded in Deserialize, which keeps
			// the layout the same in both directions.
			w.Write(true);
		}
	}
	public void Deserialize(BinaryReader r, int version) {
		int tc = r.ReadInt32();
		for(int i = 0; i < tc; i++) {
			string t = r.ReadString();
			Entry e = new Entry();
			e.Action = (ActionEnum)r.ReadInt32();
			r.ReadBoolean();
			entries[t] = e;
		}
	}
	public int SerializeVersion() { return 103; }
	public void SerializeClear() { entries.Clear(); }

}

}
