/*
 * Wraps one fixed-size binary tray entry block: a display name is read from its start, and the
 * Mode property reads and writes a mode byte at offset 0x210 in place, so changes land in the
 * shared BlockData array.
 */
using System.Linq;
using System.Text;

namespace GuiV3.Utils
{
	public class NotifyIconData
	{
		// Usefull offset value in block
		private const int ModeOffset = 0x210;

		// binary data
		public byte[] BlockData { get; protected set; }
		// Name
		public string Name { get; protected set; }
		// Modes property. Read/write from/to readed block
		public Modes Mode {
			get { return (Modes)BlockData[ModeOffset]; }
			set { BlockData[ModeOffset] = (byte)value; }
		}

		// Constructor
		public NotifyIconData(byte[] blockData) {
			BlockData = blockData;
			// Decodes the first 0x210 bytes as UTF-16, cuts at the first zero character, then
			// passes the result through transform.
			Name = transform(new string( Encoding.Unicode.GetString(BlockData.Take(ModeOffset).ToArray()).TakeWhile(c => c != (char)0x0).ToArray()));
		}

		// Card mode enum
		public enum Modes {
			OnlyShowNotifications = 0,
			HideIconAndNotifications = 1,
			ShowIconAndNotifications = 2
		}

		/// <summary>
		/// Rotates ASCII letters by 13 and keeps their case, e.g. 'a' becomes 'n' and 'N' becomes
		/// 'A'; all other characters pass unchanged.
		/// </summary>
		private static string transform(string value) {
			return new string(value.ToCharArray().Select(c =>
			                                             	(char)
			                                             	(('a' <= c && c <= 'z') ? ((c > 'm') ? (c - 13) : (c + 13)) :
			                                             	 (('A' <= c && c <= 'Z') ? ((c > 'M') ? (c - 13) : (c + 13)) : (c)))).ToArray());
		}

		public override string ToString() {
			return Name + ": " + Mode;
		}
	}
}
