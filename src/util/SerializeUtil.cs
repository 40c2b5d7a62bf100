/*
 * Saves and restores objects through their own binary serializer, in a file framed by a leading
 * version number and a trailing "[EOF]" string, with an optional ".bak" copy. Loading tries the
 * file, then its backup, and can fall back to a resource entry with the same bare filename. A
 * tagged value format lets string-keyed maps of mixed values be written and read back, with
 * BinaryFormatter handling any other type.
 */
using System;
using System.Reflection;
using NntpApp.nntp;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;

namespace NntpApp.util
{
	public class SerializeUtil
	{
		public const string EXT_BACKUP = ".bak";
		const string MAGIC_END = "[EOF]";

		public SerializeUtil()
		{
		}

		public static void Save(ISerializeObject obj, string path, bool createBackup)
		{
			AppLog.Log(string.Format("Writing file: {0}", path));
			// Any failure is logged and swallowed, so the caller gets no signal that the save
			// failed.
			try
			{
				string dir = FileNameUtil.GetFolder(path);
				if (!Directory.Exists(dir))
					FileUtil.CreateFolder(dir);

				Stream streamMain = new BufferedStream(File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None));
				try
				{
					BinaryWriter writer = new BinaryWriter(streamMain);
					writer.Write(obj.SerializeVersion());
					obj.Serialize(writer);
					writer.Write(MAGIC_END);
					writer.Flush();
					streamMain.SetLength(streamMain.Position);
				}
				finally
				{
					streamMain.Close();
				}

				// The backup is copied only after the main file has been written and closed, and a
				// failed copy is logged without affecting the save.
				if (createBackup)
					try
					{
						string backupPath = path + EXT_BACKUP;
						if (File.Exists(backupPath))
							File.Delete(backupPath);
						File.Copy(path, backupPath, true);
					}
					catch (Exception ex)
					{
						AppLog.Log(ex);
					}
			}
			catch (Exception ex)
			{
				AppLog.Log("Save", ex);
			}
		}

		public static void Load(ISerializeObject obj, string path, bool searchResourceFile)
		{
			if (_Load(obj, path, searchResourceFile))
				return;
			// Clearing between attempts discards whatever a failed read left partly filled. If
			// both the file and its backup fail, the object ends up cleared.
			obj.SerializeClear();

			if (_Load(obj, path + EXT_BACKUP, searchResourceFile))
				return;
			obj.SerializeClear();
		}

		static bool _Load(ISerializeObject obj, string path, bool searchResourceFile)
		{
			try
			{
				Stream streamMain = OpenFile(path, searchResourceFile);
				if (streamMain == null)
					return false;

				try
				{
					BinaryReader reader = new BinaryReader(streamMain);

					int version = reader.ReadInt32();
					obj.Deserialize(reader, version);

					string magicEnd = reader.ReadString();
					// A different end marker makes the attempt fail, as does any exception, which
					// is reported and turned into false.
					if (!magicEnd.Equals(MAGIC_END))
						return false;
					return true;
				}
				finally
				{
					streamMain.Close();
				}
			}
			catch (Exception ex)
			{
				AppEvents.Error(ex);
				return false;
			}
		}

		static Stream OpenFile(string path, bool searchResourceFile)
		{
			if (File.Exists(path))
				return new BufferedStream(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read), 256*1024);
			if (searchResourceFile)
			{
				byte[] data = FindInResourceFile(path);
				if (data != null)
					return new MemoryStream(data, false);
			}
			return null;
		}
		
		static byte[] FindInResourceFile(string path)
		{
			// Looks up by filename only and without a namespace, so the folder part of the path is
			// ignored.
			return ResourceData.Instance.GetData(FileNameUtil.GetFilenameWithoutFolder(path));
		}

		public static DateTime ReadDate(BinaryReader r)
		{
			long ticks = r.ReadInt64();
			// If the stored ticks are out of range, the constructor throws, the exception is
			// logged and the current time is returned instead.
			try
			{
				if (ticks > DateTime.MinValue.Ticks || ticks < DateTime.MaxValue.Ticks)
					return new DateTime(ticks);
			}
			catch (Exception ex)
			{
				AppLog.Log(ex);
			}
			return DateTime.Now;
		}

		public static void WriteDate(BinaryWriter w, DateTime date)
		{
			w.Write(date.Ticks);
		}

		/// <summary>
		/// Empty strings and nulls share one encoding, so an empty string written here reads back
		/// as null.
		/// </summary>
		public static string ReadStringNull(BinaryReader r)
		{
			string str = r.ReadString();
			if (str.Length == 0)
				str = null;
			return str;
		}

		public static void WriteStringNull(BinaryWriter w, string str)
		{
			if (str == null)
				str = string.Empty;
			w.Write(str);
		}

		public static void WriteMap(BinaryWriter w, Map<string, object> hash)
		{
			// Each entry is preceded by true and the map ends with false, which is what ReadMap
			// loops on.
			foreach (string name in hash.Keys)
			{
				object value = hash[name];

				w.Write(true);
				w.Write(name);
				WriteTypeEntry(w, value);
			}
			w.Write(false);
		}

		static void WriteTypeEntry(BinaryWriter w, object value)
		{
			// The order of the tests matters: strings and maps are IEnumerable too and would
			// otherwise be written as lists.
			if (value == null)
				w.Write("null");
			else if (value is string)
			{
				w.Write("s");
				w.Write((string)value);
			}
			else if (value is int)
			{
				w.Write("i");
				w.Write((int)value);
			}
			else if (value is long)
			{
				w.Write("l");
				w.Write((long)value);
			}
			else if (value is DateTime)
			{
				w.Write("date");
				WriteDate(w, (DateTime)value);
			}
			else if (value is bool)
			{
				w.Write("b");
				w.Write((bool)value);
			}
			else if (value is Article)
			{
				w.Write("article");
				Article article = (Article)value;
				w.Write(article.SerializeVersion());
				article.SerializeType(w);
			}
			else if (value is Map<string, object>)
			{
				w.Write("map");
				WriteMap(w, (Map<string, object>)value);
			}
			else if (value is IEnumerable)
			{
				w.Write("list");
				foreach (object value2 in (IEnumerable)value)
				{
					w.Write(true);
					WriteTypeEntry(w, value2);
				}
				w.Write(false);
			}
			else
			{
				w.Write("object");
				BinaryFormatter formatter = new BinaryFormatter();
				// The writer is flushed so its buffered bytes reach the stream before the
				// formatter writes to it directly.
				w.Flush();
				formatter.Serialize(w.BaseStream, value);
			}
		}

		static object ReadTypeEntry(BinaryReader r)
		{
			string type = r.ReadString();
			if (type == "s")
				return r.ReadString();
			else if (type == "i")
				return r.ReadInt32();
			else if (type == "l")
				return r.ReadInt64();
			else if (type == "date")
				return ReadDate(r);
			else if (type == "b")
				return r.ReadBoolean();
			else if (type == "article")
			{
				int version = r.ReadInt32();
				return Article.DeserializeType(r, version);
			}
			else if (type == "null")
				return null;
			else if (type == "map")
				return ReadMap(r);
			else if (type == "list")
			{
				// Lists come back as List<object> whatever collection type was written.
				List<object> list = new List<object>();
				while (r.ReadBoolean())
					list.Add(ReadTypeEntry(r));
				return list;
			}
			else if (type == "object")
			{
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Binder = new Typeconverter();
				object value = formatter.Deserialize(r.BaseStream);
				return value;
			}
			// An unknown tag throws, and the exception propagates out of the enclosing ReadMap
			// call.
			throw new Exception("Unknown type");
		}

		public static Map<string, object> ReadMap(BinaryReader r)
		{
			Map<string, object> hash = new Map<string, object>();
			while (r.ReadBoolean())
			{
				string name = r.ReadString();
				object value = ReadTypeEntry(r);

				hash[name] = value;
			}
			return hash;
		}
	}


	/// <summary>
	/// Resolves every serialized type name against the executing assembly, ignoring the assembly
	/// name recorded in the stream, so a stored type binds to this assembly's type of the same full
	/// name.
	/// </summary>
	internal sealed class Typeconverter : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			assemblyName = Assembly.GetExecutingAssembly().FullName;

			return Type.GetType(string.Format("{0}, {1}",
				typeName, assemblyName));
		}
	}
}
