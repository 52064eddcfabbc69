using System.Linq;
using System.Text;
using System.IO;

namespace FSEventsApp.Library.Extensions
{
	public static class BinaryReaderExtensions
	{
		/// <summary>
		/// Reads two bytes per character until a NUL. If the stream ends first, First() throws on
		/// the empty result.
		/// </summary>
		public static string ReadStringUTF16NullTerminated(this BinaryReader stream)
		{
			var sb = new StringBuilder();

			while (true)
			{
				byte[] bytes = stream.ReadBytes(2);

				char character = Encoding.Unicode.GetChars(bytes).First();
				if (character == 0) break;
				sb.Append(character);
			}

			return sb.ToString();
		}
	}
}
