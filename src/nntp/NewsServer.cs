using System;
using System.Collections.Generic;
using NntpApp.nntp;

namespace NntpApp.nntp
{
    /// <summary>
    /// The NewsServer-class represents a server plus all its neccessary
    /// configuration data for a news server.
    /// </summary>
    public class NewsServer
    {

        /** The news server's unique ID */
        public long ID;

        /** The news server's name */
        public string Name;

        /** Defines the buffer limit error response of the news server */
        public bool LimitError;

        public bool AccountTest;

        /** Defines wether the login should be aviatized */
        public bool LoginAvi;

        /** Defines the string prefix for the login process */
        public string LoginPrefix;

        /** Defines the string postfix for the login process */
        public string LoginPostfix;

        /** Cwds to every request or not */
        public bool SelectGroup;

        /** News server is flatrate? */
        public bool Flatrate;

        /** Supports client customized headers? */
        public bool ClientHeaders;

        /** Supports posting from the client? */
        public bool ClientPosting;

        /** Supports streaming of binaries? */
        public bool ClientStreaming;

        /** Is upload server? */
        public bool UploadServer;

        /** The weight defines the percental distribution between type 0 and 1/2/3 addresses. */
        public int Weight;

        /** The speedweight defines the percental distribution between adresses of the same type. */
        public int WeightSpeed;

        /// <summary>
        /// DateTime.MinValue stands for an unset retention limit.
        /// </summary>
        public DateTime MaxRetention = DateTime.MinValue;

        /** Addresses of this news server */
        public List<NewsServerAddress> Addresses = new List<NewsServerAddress>();

        /** Running-ID for the regular/highspeed server */
        public string ConnectionID = "";

        /** Used for index searches */
        public int[] DistIndex = new int[64];

        /** Monitor for synchronization */
        private Object syncPing = new Object();

        private NewsServerAddress chosenAddress;


        /** Constructor */
        public NewsServer()
        {
        }


        /// <summary>
        /// Returns whether this NewsServer is a "normal" one, which is
        /// neither flatrate nor an upload server.
        /// </summary>
        public bool NormalServer
        {
            get
            {
                return !(Flatrate || UploadServer);
            }
        }


        /// <summary>
        /// <para>Compares this NewsServer to another NewsServer.</para>
        /// 
        /// <para>The current implementation checks whether the ID fields are
        /// equal (ignoring any possible differences in any other data fields).
        /// </para>
        /// </summary>
        /// 
        /// <returns><b>true</b> if objects are considered equal, <b>false</b>
        /// otherwise.</returns>
        public override bool Equals(object obj)
        {
            // A null obj or one that is not a NewsServer is not equal.
            NewsServer other = obj as NewsServer;
            return other != null && other.ID == ID;
        }


        public override int GetHashCode()
        {
            // The hash uses the low 32 bits of ID, which agrees with Equals since equal IDs give
            // equal hashes.
            return (int)ID;
        }


        public override string ToString()
        {
            return Name;
        }


        /// <summary>
        /// Returns a NntpProtocol.Config object containing the details of
        /// this NewsServer.
        /// </summary>
        public NntpProtocol.Config GetConfig()
        {
            NntpProtocol.Config cfg = new NntpProtocol.Config();
            // SelectAddress returns null when there are no addresses, and the Host read that
            // follows would then throw.
            NewsServerAddress adr = SelectAddress();
            cfg.Server = adr.Host;
            cfg.Port = adr.Port;
            cfg.SSL = adr.SSL;
            cfg.SSLName = adr.SSLName;
            cfg.SSLFlags = adr.SSLFlags;
            cfg.AddressID = adr.ID;
            // An upload server with no configured account gets the empty account and no login or
            // password.
            if (this.UploadServer && !AppConfig.Instance.IsAccountConfigured)
                cfg.Account = Account.EmptyAccount;
            else
            {
                cfg.Account = AccountManager.Instance.GetSuitableAccount();

                string login = cfg.Account.Login;
                // hack to allow server login even with an invalid aviatized login:
                if (login != null && !LoginAvi && login.ToLower().StartsWith("avi"))
                    login = login.Substring("avi".Length);

                // Concatenating a null prefix, postfix or login yields an empty string in its
                // place.
                cfg.Login = LoginPrefix + login + LoginPostfix;
                cfg.Password = cfg.Account.Password;
            }
            cfg.UploadNewsserver = UploadServer;
            return cfg;
        }


        /// <summary>
        /// Selects an address from this news servers address list. If there
        /// is more than one address, the addresses are pinged once and the
        /// chosen address is kept for later calls.
        /// </summary>
        private NewsServerAddress SelectAddress()
        {
            if (Addresses.Count == 0)
                return null;
            if (Addresses.Count == 1)
                return Addresses[0];
            // The address is chosen once per instance. A slow address stays chosen until the
            // object is recreated.
            lock (syncPing)
            {
                // ping between at least 2 addresses when ambiguous
                if (chosenAddress == null)
                    chosenAddress = NewsServerAddress.PingAddresses(Addresses);
                return chosenAddress;
            }
        }


        public void UpdateConnectionID()
        {
            if (this.Addresses == null || this.Addresses.Count == 0)
                this.ConnectionID = ID.ToString();
            else
            {
                NewsServerAddress address = this.Addresses[0];
                // For example, ID 5 with news.example:563 over SSL gives
                // "5|news.example|563|True". Only the first address is used.
                this.ConnectionID = ID + "|" + address.Host + "|" + address.Port + "|" + address.SSL;
            }
        }

    }

}
