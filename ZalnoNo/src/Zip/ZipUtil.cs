/*
 * CRC-32 helpers for zip data, built on one 256-entry table computed once, plus the string and
 * byte conversions used for names and comments.
 */
using System;
using System.IO;
using System.Text;

namespace ZalnoNo.Zip
{
	internal static class ZipUtil
	{
		private static readonly uint[] CrcTable = MakeCRCTable ();

		private static uint[] MakeCRCTable ()
		{
			uint[] crcTable = new uint[256];

			int[] terms = { 0, 1, 2, 4, 5, 7, 8, 10, 11, 12, 16, 22, 23, 26 };

			uint polynomial = 0;

			// Each term sets bit 31 minus that term, giving the polynomial in reversed bit order
			// for right-shifting.
			for (int j = 0; j < terms.Length; j++) {
				polynomial |= 1u << (31 - terms[j]);
			}

			for (int n = 0; n < 256; n++) {
				uint crc = (uint)n;
				for (int k = 0; k < 8; ++k) {
					if ((crc & 1) != 0) {
						crc = polynomial ^ (crc >> 1);
					} else {
						crc >>= 1;
					}
				}
				crcTable[n] = crc;
			}

			return crcTable;
		}

		public static UInt32 Crc32 (UInt32 crc, byte[] buf, int offset, int length)
		{
			// Inverting before and after lets calls chain: pass the previous result as crc,
			// starting from 0.
			crc ^= 0xFFFFFFFF;

			for (int i = 0; i < length; i++) {
				crc = CrcTable[(crc ^ buf[offset + i]) & 0xFF] ^ (crc >> 8);
			}

			return crc ^ 0xFFFFFFFF;
		}

		/// <summary>
		/// A single table step with no inversion. Only the low byte of c matters.
		/// </summary>
		public static UInt32 Crc32 (UInt32 crc, UInt32 c)
		{
			return CrcTable[(crc ^ c) & 0xFF] ^ (crc >> 8);
		}

		public static UInt32 Crc32 (UInt32 crc, Stream stream)
		{
			// Covers the data from the current position to the end, then seeks back, so the stream
			// must be seekable.
			long original = stream.Position;

			byte[] buf = new byte[8192];
			while (true) {
				int length = stream.Read (buf, 0, buf.Length);
				if (length == 0) {
					break;
				} else {
					crc = ZipUtil.Crc32 (crc, buf, 0, length);
				}
			}

			stream.Position = original;
			return crc;
		}

		public static byte[] ToAscii (string s)
		{
			if (String.IsNullOrEmpty (s)) {
				return new byte[0];
			}
			// Characters outside ASCII become '?'.
			return Encoding.ASCII.GetBytes (s);
		}

		public static string ToUnicode (byte[] bytes)
		{
			if (bytes == null) {
				return String.Empty;
			}
			return Encoding.UTF8.GetString (bytes);
		}
	}
}
