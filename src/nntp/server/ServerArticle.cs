/*
 * Represents a file found on the search server as an article whose parts are fetched on demand.
 * Part message IDs come either one article at a time through FetchParts, when GetPart needs them,
 * or for many articles at once through PrefetchServerArticles. Both paths end in InitMessageIDs,
 * which builds part articles that copy the parent's header fields. Serialize and Deserialize
 * persist the fields and any loaded parts, so those parts need not be fetched again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NntpApp.util;

namespace NntpApp.nntp.server
{
    public class ServerArticle : Article
    {
        public long FileID;
        public long ThreadID;
        public int TotalParts;
        /// <summary>
        /// Set true by the constructor, and left true by Deserialize for formats older than version
        /// 4.
        /// </summary>
        public bool Complete;
        /// <summary>
        /// Becomes true once InitMessageIDs has run, even if the server returned no parts.
        /// </summary>
        private bool LoadedParts;
        private Map<int, ServerArticlePart> Parts = new Map<int, ServerArticlePart>();

        public ServerArticle()
        {
            Complete = true;
        }

        public override bool IsComplete()
        {
            return Complete;
        }

        public override string ID
        {
            // The file ID prefixed with u; FileID 42 gives "u42".
            get { return "u" + FileID; }
        }

        public void SetIsComplete(bool isComplete)
        {
            Complete = isComplete;
        }

        public override bool IsMultipart()
        {
            return TotalParts > 1;
        }

        public override int CountParts()
        {
            return TotalParts;
        }

        public override Article GetPart(int number)
        {
            // A single-part article is its own part 1 and needs no server call.
            if (TotalParts == 1 && number == 1) return this;
            FetchParts();
            return Parts[number];
        }

        private void FetchParts()
        {
            // The lock is held through the fetch, so only one caller fetches and the others wait
            // for its parts. The flag is set when the parts arrive (InitMessageIDs).
            lock (this)
            {
                if (LoadedParts) return;
                if (TotalParts == 1) return;

                // Up to three tries, each with a new connection; if all of them fail, the flag
                // stays unset and the next call tries again.
                for (int i = 0; i < 3; i++)
                {
                    using (RpcClient rpc = new RpcClient(AppConfig.Instance.IsAccountConfigured ? RpcClient.ServerType.Search : RpcClient.ServerType.SearchAnonymous))
                    {
                        try
                        {
                            List<ServerPart> list = rpc.GetParts(FileID);
                            InitMessageIDs(list);
                            break;
                        }
                        catch (Exception ex)
                        {
                            AppEvents.Error(ex);
                        }
                    }
                }
            }
        }

        public bool NeedsMessageIDs()
        {
            // Only multi-part articles whose parts have not been loaded are picked up by
            // PrefetchServerArticles.
            return !LoadedParts && TotalParts > 1;
        }

        public void InitMessageIDs(List<ServerPart> parts)
        {
            // The flag is set before the loop, so an empty list still counts as loaded.
            LoadedParts = true;

            foreach (ServerPart sPart in parts)
            {
                ServerArticlePart part = new ServerArticlePart();
                part.MessageID = sPart.MessageID;
                part.Size = sPart.Size;
                // Each part copies the parent's header fields; only the message ID and size come
                // from the server part. A repeated part number overwrites the earlier entry.
                part.Author = Author;
                part.Date = Date;
                part.Subject = Subject;
                part.Newsgroup = Newsgroup;
                part.IsUploadFile = IsUploadFile;
                Parts[sPart.PartNum] = part;
            }
        }

        public static void PrefetchServerArticles(List<Article> articles)
        {
            // Any failure outside the per-attempt handler is swallowed here. Per-attempt errors
            // are reported through AppEvents.
            try
            {
                List<ServerArticle> sArticles = new List<ServerArticle>();

                foreach (Article a in articles)
                {
                    if (a is ServerArticle)
                    {
                        ServerArticle sa = (ServerArticle)a;
                        if (sa.NeedsMessageIDs()) sArticles.Add(sa);
                    }
                }

                if (sArticles.Count == 0) return;

                // Up to three attempts, each on a new connection. Processed batches are removed,
                // so a retry resumes with the remaining articles.
                for (int attempt = 0; attempt < 3 && sArticles.Count > 0; attempt++)
                {
                    try
                    {
                        using (RpcClient rpc = new RpcClient(AppConfig.Instance.IsAccountConfigured ? RpcClient.ServerType.Search : RpcClient.ServerType.SearchAnonymous))
                        {
                            while (sArticles.Count > 0)
                            {
                                // Requests at most 50 file IDs per call, so 120 pending articles
                                // go out as 50, 50 and 20.
                                int batchSize = Math.Min(sArticles.Count, 50);

                                long[] articleIDs = new long[batchSize];

                                for (int i = 0; i < batchSize; i++)
                                    articleIDs[i] = sArticles[i].FileID;

                                Map<long, List<ServerPart>> batch = rpc.GetPartsBatch(articleIDs);

                                for (int i = 0; i < batchSize; i++)
                                {
                                    ServerArticle sArt = sArticles[i];
                                    List<ServerPart> list = batch[sArt.FileID];
                                    // An article missing from the reply stays unloaded but is
                                    // still dropped from the pending list. It can be loaded later
                                    // by FetchParts when one of its parts is requested.
                                    if (list != null) sArt.InitMessageIDs(list);
                                }

                                sArticles.RemoveRange(0, batchSize);
                            }

                            // Reached only when every batch succeeded. An exception skips it and
                            // starts the next attempt.
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppEvents.Error(ex);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public override void Serialize(BinaryWriter w)
        {
            w.Write(MessageID);
            w.Write(Subject);
            w.Write(Author);
            SerializeUtil.WriteDate(w, Date);
            w.Write(Size);
            w.Write(FileID);
            w.Write(ThreadID);
            w.Write(Newsgroup);
            w.Write(TotalParts);
            w.Write(Complete);
            w.Write(IsUploadFile);
            // Parts follow, each as a true flag, the part number, the part's serialize version and
            // its data, and the list ends with a false flag. Deserialize reads them back in that
            // order.
            w.Write(LoadedParts);

            if (LoadedParts)
            {
                foreach (int num in Parts.Keys)
                {
                    w.Write(true);
                    w.Write(num);
                    Article part = Parts[num];

                    w.Write(part.SerializeVersion());
                    part.Serialize(w);
                }

                w.Write(false);
            }
        }

        public override void Deserialize(BinaryReader r, int version)
        {
            MessageID = r.ReadString();
            Subject = r.ReadString();
            Author = r.ReadString();
            Date = SerializeUtil.ReadDate(r);
            Size = r.ReadInt32();
            FileID = r.ReadInt64();
            ThreadID = r.ReadInt64();
            Newsgroup = r.ReadString();
            TotalParts = r.ReadInt32();

            // Formats before version 4 stop after TotalParts, leaving Complete true and parts
            // unloaded. The && skips reading IsUploadFile below version 102. Because Serialize
            // always writes IsUploadFile, its output must be read with version 102 or later.
            if (version >= 4)
            {
                Complete = r.ReadBoolean();
                IsUploadFile = version >= 102 && r.ReadBoolean();
                LoadedParts = r.ReadBoolean();

                if (LoadedParts)
                {
                    while (r.ReadBoolean())
                    {
                        int num = r.ReadInt32();
                        ServerArticlePart part = new ServerArticlePart();
                        part.Newsgroup = Newsgroup;
                        int partVersion = r.ReadInt32();
                        part.Deserialize(r, partVersion);
                        // Assigned after the part's own Deserialize, so the parent's value wins.
                        // Newsgroup, by contrast, is set before Deserialize runs.
                        part.IsUploadFile = IsUploadFile;
                        Parts[num] = part;
                    }
                }
            }
        }

        /// <summary>
        /// A null list counts as zero.
        /// </summary>
        public static int CountServerArticles(List<Article> list)
        {
            int count = 0;

            if (list != null)
            {
                foreach (Article art in list)
                {
                    if (art is ServerArticle) count++;
                }
            }

            return count;
        }

        /// <summary>
        /// A plain Article subtype used for part entries; it adds nothing of its own.
        /// </summary>
        private class ServerArticlePart : Article
        {
        }
    }
}
