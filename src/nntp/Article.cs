/*
 * Represents a news article for listing, sorting, status tracking and binary persistence. Read and
 * download state is not kept on the article: it lives in an ArticleStatusStore keyed by MessageID,
 * so articles with the same ID that use the same store see the same state. ArticleMultipart groups
 * numbered parts under one entry and accumulates size, the smallest message ID and the latest date
 * as parts arrive. The nested comparers order article lists by subject, author, part count, size,
 * date, state, newsgroup or transfer priority. SerializeType writes a type byte before the fields,
 * and DeserializeType reads it back to pick which class to construct before calling Deserialize
 * with the stored version.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using NntpApp.nntp.server;
using NntpApp.nntp.verify;
using NntpApp.util;

namespace NntpApp.nntp
{
    public class Article : IComparable<Article>, ISerializeObject
    {
        public string MessageID;
        public string Subject;
        public string Author;
        public string FullAuthor;
        public DateTime Date;
        public int Size;
        public string Newsgroup; // For overview requests

        /// <summary>
        /// Null means the process-wide store is used; the ArticleStatusStore property resolves this
        /// on every access.
        /// </summary>
        ArticleStatusStore _articleStatusStore;
        /// <summary>
        /// These codes are written as a single byte by SerializeType and read back by
        /// DeserializeType, so existing saved data depends on their values staying unchanged.
        /// </summary>
        protected const int TypeArticle = 1;
        protected const int TypeMulipartArticle = 2;
        protected const int TypeServer = 3;

        bool isUploadFile;

        public Article()
        {
        }

        public ArticleStatusStore ArticleStatusStore
        {
            // The fallback is looked up on each access, so an article with no store of its own
            // always uses whatever ArticleStatusStore.Instance is at that moment. SerializeClear
            // resets to this fallback.
            get { return _articleStatusStore == null ? ArticleStatusStore.Instance : _articleStatusStore; }
            set { _articleStatusStore = value; }
        }

        public bool IsUploadFile
        {
            // The raw flag keeps its value; it is only reported as set while the freezone setting
            // is enabled. Serialize writes this property, not the field, so saving with the
            // setting off stores false.
            get { return isUploadFile && Settings.FreezoneEnabled; }
            set { isUploadFile = value; }
        }

        public virtual bool IsComplete()
        {
            return true;
        }

        public virtual bool IsMultipart()
        {
            return false;
        }

        public virtual int CountParts()
        {
            return 1;
        }

        public virtual Article GetPart(int num)
        {
            // A single-part article is its own part 1; any other number gives null.
            return num == 1 ? this : null;
        }

        public virtual String ID
        {
            get { return null; }
        }

        public string GetNewsgroup(string newsgroup)
        {
            // The article's own newsgroup wins; the caller's value is used only when it is null or
            // empty.
            if (StringUtil.IsNotEmpty(Newsgroup))
                return Newsgroup;

            return newsgroup;
        }

        /// <summary>
        /// Sizes are summed into a long, so a total above int.MaxValue does not wrap. A null or
        /// empty list gives 0.
        /// </summary>
        public static long GetSize(List<Article> articles)
        {
            long size = 0;

            if (articles != null)
            {
                if (articles.Count < 1) 
                    return 0;

                foreach (Article a in articles)
                    size += a.Size;
            }
            
            return size;
        }

        public static void SortBySubject(List<Article> articles)
        {
            // The subject is the key handed to StringUtil.SortBySeries.
            StringUtil.SortBySeries(articles, new StringUtil.GetString<Article>(_GetArticleSubject));
        }

        private static String _GetArticleSubject(Article article)
        {
            return article.Subject;
        }

        public int CompareTo(Article other)
        {
            // Orders by subject first, and uses the date only to break ties between equal
            // subjects.
            int i = Subject.CompareTo(other.Subject);
            if (i != 0)
                return i;

            return Date.CompareTo(other.Date);
        }

        // Sort by subject, threads
        // Parts are date ordered
        public class SortSubjectX : System.Collections.IComparer
        {
            public SortSubjectX()
            {
                // do nothing
            }

            /// <summary>
            /// Large verify articles always sort after all other articles and are ordered among
            /// themselves by subject only. Other articles are ordered by subject and then by date.
            /// Example: if a is an ordinary article and b is a verify article, IsVerify(a) is false
            /// and IsVerify(b) is true, so the result is -1 and a comes first.
            /// </summary>
            public int Compare(object oa, object ob)
            {
                Article a = (Article)oa;
                Article b = (Article)ob;

                if (IsVerify(a))
                    return IsVerify(b) ? string.Compare(a.Subject, b.Subject) : 1;

                else if (IsVerify(b))
                    return -1;

                int i = string.Compare(a.Subject, b.Subject);
                if (i != 0) 
                    return i;

                return a.Date.CompareTo(b.Date);
            }

            /// <summary>
            /// The size test runs first, so VerifyUtil is only asked about articles of at least
            /// 100000 bytes. SortTransferQueue uses a 100 * 1024 limit instead.
            /// </summary>
            private bool IsVerify(Article x) 
                => x.Size >= 100000 && VerifyUtil.IsVerifyArticle(x);
        }


        // Sort by Author
        public class SortAuthor : IComparer<Article>
        {
            public SortAuthor()
            {
                // do nothing
            }
        
            public int Compare(Article a, Article b)
            {
                int i = a.Author.CompareTo(b.Author);
                if (i != 0)
                    return i;

                return a.Date.CompareTo(b.Date);
            }
        }

        // Sort by Parts
        public class SortParts : IComparer<Article>
        {
            public SortParts()
            {
                // do nothing
            }
        
            public int Compare(Article a, Article b)
            {
                // Fewer parts sort first. Single articles count as 1, and multipart articles use
                // TotalParts. Ties are broken by date.
                int i = a.CountParts() - b.CountParts();
                if (i != 0)
                    return i;

                return a.Date.CompareTo(b.Date);
            }
        }

        // Sort by Size
        public class SortSize : IComparer<Article>
        {
            public SortSize()
            {
                // do nothing
            }
        
            /// <summary>
            /// Larger articles come first. Equal sizes fall back to ascending date.
            /// </summary>
            public int Compare(Article a, Article b)
            {
                // Biggest first
                if (a.Size > b.Size)
                    return -1;

                if (a.Size < b.Size)
                    return 1;

                return a.Date.CompareTo(b.Date);
            }
        }

        // Sort by Date
        public class SortDate : IComparer<Article>
        {
            public SortDate()
            {
                // do nothing
            }
        
            public int Compare(Article a, Article b)
            {
                return a.Date.CompareTo(b.Date);
            }
        }

        // Sort by State
        public class SortState : IComparer<Article>
        {
            bool down;

            public SortState(bool down)
            {
                this.down = down;
            }

            public int Compare(Article a, Article b)
            {
                // ViewState values are compared by their enum order, and each call reads both
                // states from the status store. With down set, the enum order is ascending;
                // otherwise it is reversed. Ties are always broken by ascending subject, whichever
                // direction is chosen.
                int i = ((Enum)a.GetState()).CompareTo(b.GetState());
                if (i != 0)
                    return down ? i : -i;
                else
                    return a.Subject.CompareTo(b.Subject);
            }
        }

        #region Sort newsgroups
        /// <summary>
        /// Hands newsgroup to DelegateComparer through Get and subject through Get2.
        /// </summary>
        public class SortNewsgroup : DelegateComparer<Article>
        {
            public SortNewsgroup() : base()
            {
            }

            public override IComparable Get(Article article)
            {
                return article.Newsgroup;
            }

            public override IComparable Get2(Article article)
            {
                return article.Subject;
            }
        }
        #endregion

        #region Sort transfer queue
        public class SortTransferQueue : DelegateComparer<Article>
        {
            public SortTransferQueue() : base()
            {
            }

            public override IComparable Get(Article article)
            {
                // The int rank is boxed so it can be returned as IComparable.
                return (IComparable)GetSortOrder(article);
            }

            public override IComparable Get2(Article article)
            {
                return article.Subject;
            }

            /// <summary>
            /// Ranks by file kind. Verify articles under 100 KiB get 1 and larger ones get 4.
            /// Otherwise, a subject containing ".nfo" under 32 KiB gets 1, one containing ".rar"
            /// gets 2, and everything else gets 3. The verify check runs first, so a small verify
            /// article named "x.rar" gets 1. Example: a 50 MB non-verify "movie.part01.rar" gets 2.
            /// </summary>
            private int GetSortOrder(Article article)
            {
                string lower = article.Subject.ToLower();

                if (VerifyUtil.IsVerifyArticle(article))
                {
                    if (article.Size < 100 * 1024) // 100kB
                        return 1;
                    return 4;
                }
                else if (lower.IndexOf(".nfo") != -1 && article.Size < 32 * 1024) // 32kB
                    return 1;
                else if (lower.IndexOf(".rar") != -1)
                    return 2;
                else
                    return 3;
            }
        }
        #endregion

        public bool IsDownloaded
        {
            get
            {
                // Get is called with create false, so a query never adds entries; an unknown ID
                // reads as not downloaded. This getter does not check MessageID for null before
                // calling Get.
                ArticleStatusStore.Status status = this.ArticleStatusStore.Get(MessageID, false);
                if (status == null)
                    return false;

                return status.ArticleState == ViewState.Download;
            }
        }

        public bool IsRequested
        {
            get
            {
                ArticleStatusStore.Status status = this.ArticleStatusStore.Get(MessageID, false);
                if (status == null)
                    return false;

                return status.ArticleState == ViewState.Requested;
            }
        }

        /// <summary>
        /// Without a MessageID there is no key, so nothing is stored. Set then persists the change
        /// and schedules a status event.
        /// </summary>
        public void SetState(ViewState viewState)
        {
            if (MessageID == null)
                return;

            // Create is true, so a missing entry is made with New states before it is overwritten.
            ArticleStatusStore.Status status = this.ArticleStatusStore.Get(MessageID, true);
            status.ArticleState = viewState;
            this.ArticleStatusStore.Set(MessageID, status);
        }

        public ViewState GetState()
        {
            if (MessageID == null)
                return ViewState.New;

            ArticleStatusStore.Status status = this.ArticleStatusStore.Get(MessageID, false);
            if (status == null)
                return ViewState.New;

            return status.ArticleState;
        }

        public string DownloadFile
        {
            get
            {
                try
                {
                    // Returns a path only if one was recorded and the file still exists on disk.
                    // Any exception, including one from a null MessageID, yields null.
                    ArticleStatusStore.Status status = this.ArticleStatusStore.Get(MessageID, false);
                    if (status == null || status.DownloadPath == null)
                        return null;

                    if(!File.Exists(status.DownloadPath))
                        return null;

                    return status.DownloadPath;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            set
            {
                // Setting a path also marks the article as downloaded, creating its entry if
                // needed.
                ArticleStatusStore.Status status = this.ArticleStatusStore.Get(MessageID, true);
                status.ArticleState = ViewState.Download;
                status.DownloadPath = value;
                this.ArticleStatusStore.Set(MessageID, status);
            }
        }

        public static void PrefetchMessageIDs(List<Article> articles)
        {
            ServerArticle.PrefetchServerArticles(articles);
        }

        public static void SetArticleStatusStoreInArticles(List<Article> articles, NntpApp.nntp.ArticleStatusStore store)
        {
            foreach (Article article in articles)
                article.ArticleStatusStore = store;
        }


        #region Serialize

        /// <summary>
        /// Field order must match Deserialize exactly. A null Newsgroup is written as an empty
        /// string, which GetNewsgroup treats the same as null. FullAuthor is not stored. The type
        /// byte is written by SerializeType, not here.
        /// </summary>
        public virtual void Serialize(BinaryWriter w)
        {
            w.Write(this.MessageID);
            w.Write(this.Subject);
            w.Write(this.Author);
            SerializeUtil.WriteDate(w, this.Date);
            w.Write(this.Size);
            w.Write(this.Newsgroup == null ? String.Empty : this.Newsgroup);
            w.Write(this.IsUploadFile);
        }

        public virtual void Deserialize(BinaryReader r, int version)
        {
            this.MessageID = r.ReadString();
            this.Subject = r.ReadString();
            this.Author = r.ReadString();
            this.Date = SerializeUtil.ReadDate(r);
            this.Size = r.ReadInt32();
            // Newsgroup is present only from version 5 on, and the upload flag from 102 on. The &&
            // short-circuit keeps ReadBoolean from consuming a byte that older data never wrote.
            this.Newsgroup = version >= 005 ? r.ReadString() : null;
            this.IsUploadFile = version >= 102 && r.ReadBoolean();
        }

        /// <summary>
        /// Written as the format version and passed back to Deserialize as its version argument.
        /// </summary>
        public int SerializeVersion()
        {
            return 103;
        }
        
        public void SerializeType(BinaryWriter w)
        {
            int type = TypeArticle;
            // Any subclass not matched here is written as TypeArticle and comes back as a plain
            // Article.
            if (this is ArticleMultipart)
                type = TypeMulipartArticle;
            else if (this is ServerArticle)
                type = TypeServer;

            w.Write((Byte)type);
            this.Serialize(w);
        }
    
        public static Article DeserializeType(BinaryReader r, int version)
        {
            // The byte must be one of the three type codes; anything else throws before any fields
            // are read.
            int type = r.ReadByte();
            Article article;
            if (type == TypeArticle)
                article = new Article();
            else if (type == TypeMulipartArticle)
                article = new ArticleMultipart();
            else if (type == TypeServer)
                article = new ServerArticle();
            else
                throw new Exception("Invalid article type: " + type);

            article.Deserialize(r, version);
            return article;
        }

        /// <summary>
        /// Resets the core fields, sets Date to the current time, and drops any per-article store
        /// so the singleton is used again. Newsgroup and the upload flag are left as they are.
        /// </summary>
        public virtual void SerializeClear() 
        {
            MessageID = String.Empty;
            Subject = String.Empty;
            Author = String.Empty;
            Date = DateTime.Now;
            Size = 0;
            _articleStatusStore = null;
        }

        #endregion
    }

    #region ArticleMultipart

    /// <summary>
    /// Holds the parts of one multipart post, keyed by part number.
    /// </summary>
    public class ArticleMultipart : Article
    {
        public string                SubjectBegin;
        public string                SubjectEnd;
        public int                   TotalParts; // 0..n
        public Map<int, Article> Parts = new Map<int, Article>();

        public ArticleMultipart()
        {
        }

        #region Overriden

        public override bool IsComplete()
        {
            // The article counts as complete once the number of parts held equals the expected
            // total.
            return TotalParts == Parts.Count; // This shows if we have all parts now
        }

        public override bool IsMultipart()
        {
            return true;
        }

        public override int CountParts()
        {
            return TotalParts;
        }

        public override Article GetPart(int number)
        {
            // The map's indexer returns null for a number that has not been added, as Add relies
            // on.
            return Parts[number];
        }

        #endregion

        public Article GetFirstPart()
        {
            // Scans part numbers 1 to TotalParts and returns the first part held. If none is held,
            // the container itself stands in.
            for (int i = 1; i <= TotalParts; ++i)
            {
                Article article = GetPart(i);
                if (article != null)
                    return article;
            }

            return this; // All parts are old => not available
        }

        /// <summary>
        /// When a part number repeats, the larger article is kept; on equal sizes the new one
        /// replaces the old. Each accepted part adds its size, lowers MessageID to the smaller ID
        /// via StringUtil.Min, and raises Date to the latest date. Example: an existing 500-byte
        /// part 3 is replaced by a 700-byte part 3, and Size grows by 700.
        /// </summary>
        public void Add(Article article, int number)
        {
            Article old = Parts[number];
            if (old != null)
            {
                if(old.Size > article.Size) // Select greatest size            
                    return;

                Parts.Remove(number);
            }

            Parts[number] = article;
            MessageID = StringUtil.Min(MessageID, article.MessageID);
            Size += article.Size;
            Date = DateUtil.Max(article.Date, Date);
        }

        #region Serialize

        /// <summary>
        /// After the base fields come the subject bounds, TotalParts, the part count and then
        /// number/article pairs. Parts are written with Serialize, not SerializeType, so no type
        /// byte is stored and Deserialize rebuilds each one as a plain Article.
        /// </summary>
        public override void Serialize(BinaryWriter w)
        {
            base.Serialize(w);
            SerializeUtil.WriteStringNull(w, this.SubjectBegin);
            SerializeUtil.WriteStringNull(w, this.SubjectEnd);
            w.Write(this.TotalParts);
            w.Write(this.Parts.Count);

            foreach (int number in this.Parts.Keys)
            {
                w.Write(number);
                Article article = this.Parts[number];
                article.Serialize(w);
            }        
        }

        public override void Deserialize(BinaryReader r, int version)
        {
            base.Deserialize(r, version);

            this.SubjectBegin = r.ReadString();
            this.SubjectEnd = r.ReadString();
            this.TotalParts = r.ReadInt32();
            // Clears the map before reading, so reusing an instance does not mix old parts with
            // loaded ones.
            this.Parts.Clear();
            int count = r.ReadInt32();

            for (int i = 0; i < count; ++i)
            {
                int number = r.ReadInt32();
                Article article = new Article();
                article.Deserialize(r, version);
                // Parts take the container's upload flag, which was read by the base Deserialize
                // just above.
                article.IsUploadFile = IsUploadFile;
                this.Parts[number] = article;
            }
        }

        public override void SerializeClear() 
        {
            base.SerializeClear();

            this.TotalParts = 0;
            this.SubjectBegin = String.Empty;
            this.SubjectEnd = String.Empty;
            this.Parts.Clear();
        }

        #endregion
    }

    #endregion
}
