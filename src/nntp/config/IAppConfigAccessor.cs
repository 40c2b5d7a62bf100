namespace NntpApp.nntp.config
{
	/// <summary>
	/// Backing store of AppConfig: string values by key.
	/// </summary>
	public interface IAppConfigAccessor
	{
		void Load();

		/// <summary>
		/// null if the key is unknown.
		/// </summary>
		string GetString(string key);

		/// <summary>
		/// A null value removes the key.
		/// </summary>
		void Set(string key, string value);

		void Save();
	}
}
