namespace NntpApp.par
{
	public delegate void ProgressStatusChanged(string title, int percent);

	/// <summary>
	/// Title and percentage of a running par operation; every assignment of either value raises
	/// Changed with both current values.
	/// </summary>
	public class ProgressStatus
	{
		private string title = string.Empty;
		private int percent;

		public event ProgressStatusChanged Changed;

		public string Title
		{
			get { return title; }
			set { title = value; FireChanged(); }
		}

		public int Percent
		{
			get { return percent; }
			set { percent = value; FireChanged(); }
		}

		private void FireChanged()
		{
			ProgressStatusChanged handler = Changed;
			if (handler != null) handler(title, percent);
		}
	}
}
