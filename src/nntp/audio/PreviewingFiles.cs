/*
 * Counts active file previews across threads; when the count returns to zero, the auto-download
 * manager is notified after the lock is released.
 */
using NntpApp.nntp.autodl;

namespace NntpApp.nntp.audio {
	public class PreviewingFiles {

		private PreviewingFiles() {}
		
		public static PreviewingFiles Instance = new PreviewingFiles();
		
		private int count;

		public bool IsPreview() {
			lock( this ) {
				return count > 0;
			}
		}
		
		public void Enter() {
			lock( this ) {
				count++;
			}
		}
		
		public void Leave() {
			bool stop = false;
			
			lock( this ) {
				count--;
				// Extra Leave calls are clamped at zero rather than going negative.
				if ( count < 0 ) count = 0;
				
				// Notify autodl manager?
				if ( count == 0 ) stop = true;
			}
			
			if ( stop ) AutoDownloadManager.Instance.Notify();
		}
	}
}
