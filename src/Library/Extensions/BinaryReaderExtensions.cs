using System.Linq;
using System.Text;
using System.IO;

namespace FSEventsApp.Library.Extensions
{
	public static class BinaryReaderExtensions
	{
		/// <summary>
		/// Reads two bytes per UTF-16 code unit until a NUL, so both halves of a surrogate pair are
		/// kept. If the stream ends first, indexing the short result throws.
		/// </summary>
		public static string ReadStringUTF16NullTerminated(this BinaryReader reader)
		{
			var sb = new StringBuilder();

			while (true)
			{
				byte[] bytes = reader.ReadBytes(2);

				char character = (char)(bytes[0] | bytes[1] << 8);
				if (character == 0) break;
				sb.Append(character);
			}

			return sb.ToString();
		}
	}
}
