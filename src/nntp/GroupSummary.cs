/*
 * Stores the binary-persisted state of one newsgroup: its name, thread list, update times and
 * message indexes. Serialize writes the fields in a fixed order, and Deserialize reads them back
 * in that same order. Each Filegroup reads and writes its own part of the stream. SerializeClear
 * resets every field to the defaults of a new instance, so the object can be reused before another
 * Deserialize.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp {
	public class GroupSummary : ISerializeObject {

		public string GroupName;
		public List<Filegroup> Threads = new List<Filegroup>();
		public int SizeOf;
		public DateTime LastUpdateNew = DateTime.Now;
		public DateTime LastUpdateDeleted = DateTime.Now;
		public long CurMessageIndex = -1;
		public long FirstMessageIndex = -1;
		public bool IsNew = true;
		
		public GroupSummary() {}

		public void Deserialize(BinaryReader r, int version) {
			GroupName = r.ReadString();
			LastUpdateNew = SerializeUtil.ReadDate(r);
			LastUpdateDeleted = SerializeUtil.ReadDate(r);
			int i = r.ReadInt32();
			for (int n = 0; n < i; n++) Threads.Add(new Filegroup(r, version, GroupName));
			CurMessageIndex = r.ReadInt64();
			IsNew = r.ReadBoolean();
			// Version 1 streams carry no first index, so FirstMessageIndex keeps its -1 default
			// for them.
			if (version > 1) FirstMessageIndex = r.ReadInt64();
		}
		
		public void Serialize(BinaryWriter wr) {
			wr.Write(GroupName);
			SerializeUtil.WriteDate(wr, LastUpdateNew);
			SerializeUtil.WriteDate(wr, LastUpdateDeleted);
			wr.Write(Threads.Count);
			foreach (Filegroup fg in Threads) fg.Serialize(wr);
			wr.Write(CurMessageIndex);
			wr.Write(IsNew);
			wr.Write(FirstMessageIndex);
		}
		
		public int SerializeVersion() {
			return 103;
		}
		
		public void SerializeClear() {
			GroupName = null;
			LastUpdateNew = DateTime.Now;
			LastUpdateDeleted = DateTime.Now;
			Threads.Clear();
			CurMessageIndex = -1;
			FirstMessageIndex = -1;
			IsNew = true;
		}
	}
}
