/*
 * Builds a NewsServerList from four servers, each with one flag set or none, and checks which of
 * them GetList returns for each of its three flags and in what order. The AppConfig flatrate
 * settings are global, so the test that changes them resets them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NntpApp.nntp;
using NntpApp.nntp.server;
using NntpApp.util;
using Xunit;

namespace NntpApp.Tests
{
	public class NewsServerListTests
	{
		/// <summary>
		/// Like RpcClient.GetServerList: the provider, then its address.
		/// </summary>
		static NewsServer Server(long id, bool flatrate, bool upload, bool streaming)
		{
			NewsServer s = new NewsServer();
			s.ID = id;
			s.Name = "news" + id;
			s.Flatrate = flatrate;
			s.UploadServer = upload;
			s.ClientStreaming = streaming;
			s.Addresses.Add(new NewsServerAddress(id * 10, "127.0.0.1", 119));
			// Called after the address is added.
			s.UpdateConnectionID();
			return s;
		}

		static NewsServerList CreateList()
		{
			TestEnv.Init();
			NewsServerList list = new NewsServerList();
			// Server 1 has no flags; 2 streams; 3 is flatrate; 4 is an upload server. The IDs make
			// the expected orders below easy to read.
			list.SetServers(new List<NewsServer> {
				Server(1, false, false, false),
				Server(2, false, false, true),
				Server(3, true, false, false),
				Server(4, false, true, false)
			}, new RpcNntpConfig());
			return list;
		}

		static List<long> IDs(List<NewsServer> servers)
		{
			return servers.ConvertAll(s => s.ID);
		}

		[Fact]
		public void DownloadsUseFlatrateServersOnlyWhileFlatrateIsActivated()
		{
			NewsServerList list = CreateList();
			AppConfig.Instance.SetFlatrateEnabled(true);
			try
			{
				AppConfig.Instance.SetFlatrateActivated(false);
				// Flatrate enabled but not activated: server 3 is left out, and upload server 4
				// never appears in a download list.
				Assert.Equal(new List<long> { 1, 2 }, IDs(list.GetList(true, false, false)));

				AppConfig.Instance.SetFlatrateActivated(true);
				Assert.Equal(new List<long> { 1, 2, 3 }, IDs(list.GetList(true, false, false)));
				// header and posting commands never use flatrate servers
				Assert.Equal(new List<long> { 1, 2 }, IDs(list.GetList(false, false, false)));
			}
			finally
			{
				AppConfig.Instance.SetFlatrateActivated(false);
				AppConfig.Instance.SetFlatrateEnabled(false);
			}
		}

		[Fact]
		public void UploadsAndStreamsGetTheirOwnServers()
		{
			NewsServerList list = CreateList();
			// With the second flag set only upload server 4 is returned; with the third flag set
			// only streaming server 2 is returned.
			Assert.Equal(new List<long> { 4 }, IDs(list.GetList(true, true, false)));
			Assert.Equal(new List<long> { 2 }, IDs(list.GetList(false, false, true)));
		}

		[Fact]
		public void FasterServerIsTriedFirstUntilItFails()
		{
			NewsServerList list = CreateList();
			// Server 2's third UpdateSpeed value is four times server 1's, so it moves ahead of
			// the lower ID.
			list.UpdateSpeed(1, 10, 100000, 50000);
			list.UpdateSpeed(2, 20, 400000, 50000);
			Assert.Equal(new List<long> { 2, 1 }, IDs(list.GetList(false, false, false)));

			list.ResetSpeed(2);
			// After ResetSpeed(2) the list falls back to ID order.
			Assert.Equal(new List<long> { 1, 2 }, IDs(list.GetList(false, false, false)));
		}
	}
}
