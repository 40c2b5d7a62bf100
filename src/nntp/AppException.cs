/*
 * Wraps an application ErrorCode in an exception so callers can branch on the code rather than the
 * message, with a separate server message that can be attached after construction.
 */
namespace NntpApp.nntp {

	public class AppException : System.Exception {

		private ErrorCode code;
		public string ServerMessage;

		public AppException( ErrorCode code ) : base(code.Message) => this.code = code;
		public AppException( ErrorCode code, string msg ) : base(msg) => this.code = code;
		public AppException( ErrorCode code, string msg, System.Exception e ) : base(msg, e) => this.code = code;

		public ErrorCode Code => code;
		public bool IsCode( ErrorCode code) => this.code == code;
		public static bool IsCode( System.Exception e, ErrorCode code ) {
			// Any exception that is not an AppException counts as ErrInternal, so IsCode(e,
			// ErrInternal) is true for a plain exception.
			if ( !( e is AppException ) ) return code == ErrorCode.ErrInternal;
			return ((AppException)e).Code == code;
		}
		
		/// <summary>
		/// Returns this so the call can be chained onto a constructor, as in throw new
		/// AppException(code).SetServerMessage(text).
		/// </summary>
		public AppException SetServerMessage( string msg ) {
			ServerMessage = msg;
			return this;
		}
	}
}
