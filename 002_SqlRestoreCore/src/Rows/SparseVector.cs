using System.Buffers.Binary;

namespace SqlRestore.Core.Rows;

/// <summary>
/// A sparse vector holds the values of a row's sparse columns in one value. Its header gives the type, the column count, then each column's id and the end offset of its value.
/// </summary>
public static class SparseVector {
	/// <summary>
	/// The first ushort of a vector must equal this value, or the vector is treated as having no
	/// columns.
	/// </summary>
	public const int Type = 5;

	public static bool Looks(ReadOnlySpan<byte> v) => v.Length >= 4 && BinaryPrimitives.ReadUInt16LittleEndian(v) == Type;

	/// <summary>Maps each sparse column id to where its value lies in the vector; the top bit of an offset marks a complex column.</summary>
	public static Dictionary<int, Entry> Parse(ReadOnlySpan<byte> v) {
		// A value that isn't a sparse vector gives an empty map, not an error.
		Dictionary<int, Entry> entries = [];
		if (!Looks(v)) return entries;
		int n = BinaryPrimitives.ReadUInt16LittleEndian(v[2..]);
		// Values begin after the 4-byte header, n column ids and n end offsets; for example, 3
		// columns put the first value at 4 + 12 = 16.
		int p = 4 + 4 * n;
		if (p > v.Length) throw new InvalidDataException("The sparse vector is shorter than its header says.");
		for (int i = 0; i < n; i++) {
			int column = BinaryPrimitives.ReadUInt16LittleEndian(v[(4 + 2 * i)..]);
			ushort offset = BinaryPrimitives.ReadUInt16LittleEndian(v[(4 + 2 * n + 2 * i)..]);
			// The low 15 bits are an end offset counted from the start of the vector, and each
			// value starts where the previous one ended.
			int end = offset & 0x7FFF;
			// Ends must not go backwards, so a zero-length value is allowed but an overlap is not.
			if (end < p || end > v.Length) throw new InvalidDataException($"Sparse column {column} lies outside the sparse vector.");
			// A repeated column id keeps only its last entry.
			entries[column] = new Entry(p, end, (offset & 0x8000) != 0);
			p = end;
		}
		return entries;
	}

	public readonly record struct Entry(int Start, int End, bool Complex);
}
