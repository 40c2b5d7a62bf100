using System.Text;

namespace NntpApp.nntp
{
	/// <summary>
	/// Fixed set of error kinds. The constructor is private, so the static fields below are the
	/// only instances and kinds can be compared by reference.
	/// </summary>
	public class ErrorCode
	{
	  string message;
	  private ErrorCode(string message)
	  {
	    this.message = message;
	  }
		/// <summary>
		/// Static initializers run in textual order, so this must stay above the fields that use
		/// it, or they would read it while it is still null.
		/// </summary>
		private static NntpApp.util.XResource resources = new NntpApp.util.XResource("ErrorCodes");

		/**
		 * Fehler-Code für Fehlermeldungen beim Connecten
		 */
		public static ErrorCode ErrNoConnection = new ErrorCode(resources.GetString("err_1"));
    
		/**
		 * Fehler-Code für Meldung beim Verbindungsaufbau (Server nicht erreichbar?)
		 */
		public static ErrorCode ErrLoginFailed = new ErrorCode(resources.GetString("err_2"));

		/**
		 * Fehler-Code für Fehlermeldungen wenn Artikel nicht verfügbar oder nicht downloadbar
		 */
		public static ErrorCode ErrArticleNotFound = new ErrorCode(resources.GetString("err_3"));

		/**
		 * Fehler-Code wenn die Verbindung geschlossen wurde
		 */
		public static ErrorCode ErrConnectionClosed = new ErrorCode(resources.GetString("err_4"));

		/**
		 * Fehler-Code wenn eine z.B. 400 Antwort vom Server kam
		 */
		public static ErrorCode ErrServer = new ErrorCode(resources.GetString("err_5"));

		/**
		 * Fehler-Code wenn z.B. eine Base64-Decodierung nicht funktioniert hat
		 */
		public static ErrorCode ErrDecoder = new ErrorCode(resources.GetString("err_6"));

		/**
		 * Interner Fehler-Code
		 */
		public static ErrorCode ErrInternal = new ErrorCode(resources.GetString("err_7"));

    /**
     * Fehler-Code wenn es sich um nicht verfügbare Daten handelt
     */
    public static ErrorCode ErrDownloadLimit = new ErrorCode(resources.GetString("err_8"));

    public string Message {
      get {
        return message;
      }
    }
    /// <summary>
    /// Reference comparison is enough because instances exist only as the static fields. Decoder,
    /// article, internal and download-limit errors do not count as network problems.
    /// </summary>
    public bool IsNetworkProblem()
    {
      return this == ErrNoConnection || this == ErrLoginFailed || this == ErrConnectionClosed || this == ErrServer;
    }
	}
}
