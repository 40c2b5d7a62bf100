/*
 * Loads a gzip-compressed resource file from the program folder into memory once and serves entry
 * bytes by name, optionally scoped by a namespace. Each record is a four-byte big-endian length,
 * then a name and a namespace as length-prefixed UTF-8 strings, a four-byte integer and the data.
 * Entries without a namespace go into one map, and the others go into per-namespace maps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Zlib;
using NntpApp.nntp;

namespace NntpApp.util
{
	public class ResourceData
	{
		public static ResourceData Instance;
	
		List<Entry> entries = new List<Entry>();
        Map<string, Entry> nameToEntry = new Map<string, Entry>();
        Map<string, Map<string, Entry>> nsToNameToEntry = new Map<string, Map<string, Entry>>();

		private ResourceData()
		{
			try
			{
				// A failure while loading is logged rather than thrown, so records read before the
				// error stay available and the singleton is still created.
				Load();
			}
			catch (Exception ex)
			{
				AppLog.Log("Load resource file", ex);
			}
		}

		public static void Initialize()
		{
			Instance = AppEvents.InitSingleton(new ResourceData());
		}

		void Load()
		{
			string dir = Program.AppPath;
			if (StringUtil.IsEmpty(dir))
				dir = AppDomain.CurrentDomain.BaseDirectory;

			string path = Path.Combine(dir, "Resources.res");
			AppLog.Log("Resources: " + path);

			Stream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			try
			{
				stream = new GZipStream(stream, CompressionMode.Decompress, false);

				while (true)
				{
					int length = ReadInt(stream);
					// A zero or negative length acts as the end marker.
					if (length <= 0)
						break;
					Entry entry = new Entry();
					entry.Name = ReadString(stream);
					entry.Namespace = ReadString(stream);
					int checksum = ReadInt(stream);
					entry.Data = ReadByteArray(stream, length);
					entries.Add(entry);

					if (entry.Namespace.Length == 0)
						nameToEntry[entry.Name] = entry;
					else
					{
						if (!nsToNameToEntry.ContainsKey(entry.Namespace))
							nsToNameToEntry[entry.Namespace] = new Map<string, Entry>();
						nsToNameToEntry[entry.Namespace][entry.Name] = entry;
					}
				}
			}
			finally
			{
				stream.Close();
			}
		}

		public byte[] GetData(string name)
		{
			return GetData(name, null);
		}
		public byte[] GetData(string name, string ns)
		{
			Entry entry = GetEntry(name, ns);
			if (entry == null)
				return null;
			return entry.Data;
		}

        /// <summary>
        /// The namespace map is tried first, and if the namespace or the name is absent there, the
        /// lookup falls back to the entries stored without a namespace.
        /// </summary>
        private Entry GetEntry(string name, string ns)
        {
            if (ns != null && nsToNameToEntry.ContainsKey(ns))
            {
                Map<string, Entry> map = nsToNameToEntry[ns];
                if (map.ContainsKey(name))
                    return map[name];
            }
            return nameToEntry[name];
        }

		int ReadByte(Stream stream)
		{
			int i = stream.ReadByte();
			if (i == -1)
				throw new EndOfStreamException();
			return (i & 0xFF);
		}

		int ReadInt(Stream stream)
		{
			// Assembles four bytes, most significant first, so bytes 00 00 01 00 give 256.
			int i = (ReadByte(stream) << 24);
			i |= (ReadByte(stream) << 16);
			i |= (ReadByte(stream) << 8);
			i |= (ReadByte(stream));
			return i;
		}

		string ReadString(Stream stream)
		{
			int length = ReadInt(stream);
			byte[] bytes = ReadByteArray(stream, length);
			return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
		}

		byte[] ReadByteArray(Stream stream, int len)
		{
			byte[] buf = new byte[len];
			int off = 0;
			while (len > 0)
			{
				int n = stream.Read(buf, off, len);
				if (n <= 0)
					throw new EndOfStreamException();
				off += n;
				len -= n;
			}
			return buf;
		}

		class Entry
		{
			public string Name, Namespace;
			public byte[] Data;
		}
	}
}
