namespace Belverel.ZipLib.Checksums
{
	/// <summary>
	/// A running checksum over bytes fed in through Update.
	/// </summary>
	public interface IChecksum
	{
		long Value { get; }

		void Reset();

		void Update(int bval);

		void Update(byte[] buffer);

		void Update(byte[] buf, int off, int len);
	}
}
