using System.IO;

namespace NntpApp.util
{
	/// <summary>
	/// Object that SerializeUtil stores in a binary file. The version written by Save is handed to
	/// Deserialize on load; SerializeClear resets the object after a failed load.
	/// </summary>
	public interface ISerializeObject
	{
		void Serialize(BinaryWriter w);

		void Deserialize(BinaryReader r, int version);

		int SerializeVersion();

		void SerializeClear();
	}
}
