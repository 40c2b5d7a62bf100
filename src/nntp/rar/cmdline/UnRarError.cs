/*
 * Exception that carries an UnRarErrorCode; the code is appended to the message and put in front
 * again by ToString.
 */
using System;
using NntpApp.util;

namespace NntpApp.nntp.rar.cmdline {
	public class UnRarError : Exception {

		public UnRarErrorCode ErrorCode;

		public UnRarError (UnRarErrorCode errorCode) : this (errorCode, "Unrar Error") {
		}


		public UnRarError (UnRarErrorCode errorCode, string msg) : base (msg + " (" + errorCode + ")") {
			this.ErrorCode = errorCode;
		}

		public override string ToString () {
			return this.ErrorCode + ": " + base.ToString ();
		}
	}
}
