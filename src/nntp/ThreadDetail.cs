using System.Collections.Generic;
using System.IO;
using NntpApp.util;

namespace NntpApp.nntp
{
	/// <summary>
	/// The articles of a thread too large to keep inline in its group summary, kept in a file of
	/// its own by SpoolFile. Only the articles are stored; SpoolFile sets the other fields.
	/// </summary>
	public class ThreadDetail : ISerializeObject
	{
		public string GroupName;
		public string ThreadID;
		public List<Article> Articles = new List<Article>();
		/// <summary>
		/// Size of the file in bytes, 0 if there is none.
		/// </summary>
		public long SizeOf;

		public void Serialize(BinaryWriter w)
		{
			w.Write(Articles.Count);
			foreach (Article article in Articles)
				article.SerializeType(w);
		}

		public void Deserialize(BinaryReader r, int version)
		{
			Articles.Clear();
			int count = r.ReadInt32();
			for (int i = 0; i < count; i++)
				Articles.Add(Article.DeserializeType(r, version));
		}

		public int SerializeVersion()
		{
			return 103;
		}

		public void SerializeClear()
		{
			Articles = new List<Article>();
		}
	}
}
