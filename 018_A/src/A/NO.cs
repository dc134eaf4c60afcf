using System.IO;

namespace A
{
	/// <summary>The obfuscator's resource decoder: the stream's bytes, unchanged, or an empty array when there is no stream.</summary>
	internal static class NO
	{
		internal static byte[] A(long key, Stream stream)
		{
			if (stream == null)
				return new byte[0];
			using (var bytes = new MemoryStream())
			{
				stream.CopyTo(bytes);
				return bytes.ToArray();
			}
		}
	}
}
