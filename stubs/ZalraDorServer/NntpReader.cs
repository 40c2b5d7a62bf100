// Stand-in for the maker's RPC server: its reading side of the local NNTP server (the maker's
// indexer), with AUTHINFO, GROUP, XOVER, BODY, STAT and yEnc decoding.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ZalraDorStub
{
	/// <summary>
	/// One XOVER line.
	/// </summary>
	public class OverviewEntry
	{
		public long Number;
		public string Subject, From, Date, MessageID;
		public int Bytes;
	}

	/// <summary>
	/// A plain NNTP reader connection. Lines travel as Latin-1 so yEnc bytes survive unchanged.
	/// </summary>
	public class NntpReader : IDisposable
	{
		private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		private TcpClient client;
		private StreamReader reader;
		private Stream stream;

		public NntpReader(ServerSettings settings)
		{
			client = new TcpClient(settings.NntpHost, settings.NntpPort);
			client.ReceiveTimeout = 60000;
			stream = client.GetStream();
			reader = new StreamReader(stream, Latin1);
			Expect(ReadLine(), 200, 201);
			if (settings.NntpUser.Length > 0)
			{
				string reply = Command("AUTHINFO USER " + settings.NntpUser);
				if (reply.StartsWith("381"))
					reply = Command("AUTHINFO PASS " + settings.NntpPassword);
				Expect(reply, 281);
			}
		}

		private string ReadLine()
		{
			string line = reader.ReadLine();
			if (line == null)
				throw new IOException("NNTP server closed the connection");
			return line;
		}

		private string Command(string command)
		{
			byte[] data = Latin1.GetBytes(command + "\r\n");
			stream.Write(data, 0, data.Length);
			return ReadLine();
		}

		private static void Expect(string reply, params int[] codes)
		{
			foreach (int code in codes)
				if (reply.StartsWith(code.ToString()))
					return;
			throw new IOException("NNTP: " + reply);
		}

		/// <summary>
		/// Lines of a multi-line reply up to the lone dot, dot-stuffing undone.
		/// </summary>
		private List<string> ReadBlock()
		{
			List<string> lines = new List<string>();
			while (true)
			{
				string line = ReadLine();
				if (line == ".")
					return lines;
				lines.Add(line.StartsWith("..") ? line.Substring(1) : line);
			}
		}

		/// <summary>
		/// Selects the group; returns its last article number, -1 when the server has no such group.
		/// </summary>
		public long Group(string name, out long first)
		{
			first = 0;
			string reply = Command("GROUP " + name);
			if (reply.StartsWith("411"))
				return -1;
			Expect(reply, 211);
			string[] words = reply.Split(' ');
			first = long.Parse(words[2]);
			return long.Parse(words[3]);
		}

		public List<OverviewEntry> Xover(long from, long to)
		{
			List<OverviewEntry> entries = new List<OverviewEntry>();
			string reply = Command("XOVER " + from + "-" + to);
			if (reply.StartsWith("420") || reply.StartsWith("423"))
				return entries;
			Expect(reply, 224);
			foreach (string line in ReadBlock())
			{
				// number, subject, from, date, message-id, references, bytes, lines; headers are
				// UTF-8 on the wire.
				string[] f = Encoding.UTF8.GetString(Latin1.GetBytes(line)).Split('\t');
				if (f.Length < 7)
					continue;
				OverviewEntry entry = new OverviewEntry();
				entry.Number = long.Parse(f[0]);
				entry.Subject = f[1];
				entry.From = f[2];
				entry.Date = f[3];
				entry.MessageID = f[4];
				int.TryParse(f[6], out entry.Bytes);
				entries.Add(entry);
			}
			return entries;
		}

		public bool Stat(string messageID)
		{
			return Command("STAT " + messageID).StartsWith("223");
		}

		/// <summary>
		/// Fetches one part and returns its yEnc-decoded data.
		/// </summary>
		public byte[] BodyYEnc(string messageID)
		{
			Expect(Command("BODY " + messageID), 222);
			MemoryStream data = new MemoryStream();
			bool inData = false;
			foreach (string line in ReadBlock())
			{
				if (line.StartsWith("=ybegin"))
				{
					inData = true;
					continue;
				}
				if (line.StartsWith("=ypart"))
					continue;
				if (line.StartsWith("=yend"))
				{
					inData = false;
					continue;
				}
				if (!inData)
					continue;
				for (int i = 0; i < line.Length; i++)
				{
					int c = line[i];
					if (c == '=' && i + 1 < line.Length)
						c = line[++i] - 64;
					data.WriteByte((byte)(c - 42));
				}
			}
			return data.ToArray();
		}

		public void Dispose()
		{
			try
			{
				Command("QUIT");
			}
			catch (Exception)
			{
			}
			client.Close();
		}
	}
}
