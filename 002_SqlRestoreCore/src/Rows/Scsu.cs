/*
 * Decodes SCSU bytes in one pass, keeping eight dynamic window offsets, the active window and a
 * mode flag. In single-byte mode a high byte maps through the active window, and tag bytes quote,
 * select or define windows. Tag 15 switches to Unicode mode, where byte pairs are big-endian
 * UTF-16 units until a select or define tag switches back.
 */
using System.Text;

namespace SqlRestore.Core.Rows;

/// <summary>
/// Decoder for the Standard Compression Scheme for Unicode (SCSU, UTS #6).
/// </summary>
public static class Scsu {
	/// <summary>
	/// Decodes a stored Unicode value: an odd length means SCSU, an even one plain UTF-16.
	/// </summary>
	public static string DecodeUnicodeValue(ReadOnlySpan<byte> b) => b.Length % 2 == 1 ? Decode(b) : Encoding.Unicode.GetString(b);

	public static string Decode(ReadOnlySpan<byte> b) {
		StringBuilder sb = new(b.Length);
		Span<int> dynamic = stackalloc int[8];
		// The windows are copied into a stack span, so each Decode call starts from the default
		// offsets.
		InitialDynamicWindows.CopyTo(dynamic);
		int window = 0;
		bool unicodeMode = false;
		for (int i = 0; i < b.Length;) {
			byte x = b[i++];

			if (unicodeMode) {
				switch (x) {
					// In Unicode mode the first byte of a pair is any byte outside 224 to 242.
					case >= 224 and <= 231: window = x - 224; unicodeMode = false; break;
					case >= 232 and <= 239: window = x - 232; dynamic[window] = WindowOffset(Next(b, ref i)); unicodeMode = false; break;
					case 240: sb.Append((char)(Next(b, ref i) << 8 | Next(b, ref i))); break;
					case 241: { byte hi = Next(b, ref i), lo = Next(b, ref i); window = hi >> 5; dynamic[window] = 0x10000 + ((hi & 0x1F) << 8 | lo) * 128; unicodeMode = false; break; }
					case 242: throw new InvalidDataException("SCSU tag 0xF2 is reserved.");
					default: sb.Append((char)(x << 8 | Next(b, ref i))); break;
				}
				continue;
			}

			if (x >= 128) Append(sb, dynamic[window] + x - 128);
			else if (x >= 32 || x == 0 || x == 9 || x == 10 || x == 13) sb.Append((char)x);
			else switch (x) {
				case 1: case 2: case 3: case 4: case 5: case 6: case 7: case 8: {
					int w = x - 1;
					byte o = Next(b, ref i);
					// An offset below 128 quotes from a static window, and a higher one quotes
					// from dynamic window w without making it active.
					Append(sb, o < 128 ? StaticWindows[w] + o : dynamic[w] + o - 128);
					break;
				}
				case 11: { byte hi = Next(b, ref i), lo = Next(b, ref i); window = hi >> 5; dynamic[window] = 0x10000 + ((hi & 0x1F) << 8 | lo) * 128; break; }
				case 14: sb.Append((char)(Next(b, ref i) << 8 | Next(b, ref i))); break;
				case 15: unicodeMode = true; break;
				case >= 16 and <= 23: window = x - 16; break;
				// Define-and-select: for example, bytes 24 and 8 set window 0 to 8 * 0x80 = 0x400,
				// so a following 0x80 decodes to U+0400.
				case >= 24 and <= 31: window = x - 24; dynamic[window] = WindowOffset(Next(b, ref i)); break;
				default: throw new InvalidDataException($"SCSU tag 0x{x:X2} is reserved.");
			}
		}
		return sb.ToString();
	}

	private static byte Next(ReadOnlySpan<byte> b, ref int i) => i < b.Length ? b[i++] : throw new InvalidDataException("The SCSU data ends inside a tag.");

	private static void Append(StringBuilder sb, int codePoint) {
		// Offsets from extended windows can reach past 0xFFFF, and those code points are appended
		// as surrogate pairs.
		if (codePoint < 0x10000) sb.Append((char)codePoint);
		else sb.Append(char.ConvertFromUtf32(codePoint));
	}

	// UTS #6, table 2.
	private static int WindowOffset(byte x) => x switch {
		<= 103 and >= 1 => x * 0x80,
		>= 104 and <= 167 => x * 0x80 + 0xAC00,
		249 => 0xC0, 250 => 0x250, 251 => 0x370, 252 => 0x530, 253 => 0x3040, 254 => 0x30A0, 255 => 0xFF60,
		_ => throw new InvalidDataException($"SCSU window specifier 0x{x:X2} is reserved.")
	};

	// UTS #6, table 1.
	private static readonly int[] StaticWindows = [0x0000, 0x0080, 0x0100, 0x0300, 0x2000, 0x2080, 0x2100, 0x3000];
	private static readonly int[] InitialDynamicWindows = [0x0080, 0x00C0, 0x0400, 0x0600, 0x0900, 0x3040, 0x30A0, 0xFF00];
}
