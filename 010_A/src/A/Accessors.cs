using System.IO;

namespace A
{
	/// <summary>
	/// The obfuscator's string accessor of this assembly. The strings are not decoded: each index
	/// gives an opaque key made of the class name and the index.
	/// </summary>
	internal static class RE
	{
		internal static string A(int index)
		{
			return "RE." + index;
		}
	}

	/// <summary>The obfuscator's resource decoder: the stream's bytes, unchanged, or an empty array when there is no stream.</summary>
	internal static class QE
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
