/*
 * Decodes one columnstore column segment blob into per-row values when the segment is built, so
 * later calls only index arrays. The constructor unwraps the blob, checks the 48-byte header and
 * picks a parser by the catalog encoding type. Encoding type 5 must have layout 7 and is parsed by
 * ParseStrings into a byte buffer with a start and length per row. Any other type must have layout
 * 3 and is parsed by ParseIds into Ids and IdBase. Any count or offset that does not add up throws
 * InvalidDataException through Bad.
 */
using System.Buffers.Binary;
using System.IO;
using SqlRestore.Core.Catalog;

namespace SqlRestore.Core.Rows.Columnstore;

/// <summary>
/// One column segment of a columnstore row group: a numeric segment expanded from its runs to one id per row, or a string segment split into one value per row.
/// </summary>
internal sealed class ColumnSegment {
	/// <summary>
	/// The catalog row for this segment: its RowCount sizes every per-row array, and its
	/// EncodingType picks the parser and the run cell width.
	/// </summary>
	public SysCsColSegment Meta { get; }
	/// <summary>
	/// The string segment's values, concatenated; a row's value lies at its start and length, and a negative length marks a NULL.
	/// </summary>
	private readonly byte[] _data;
	/// <summary>
	/// Per segment row, the start in _data and the length, both -1 for a NULL row; only string
	/// segments fill these, and only numeric ones fill Ids.
	/// </summary>
	private readonly int[] _starts, _lengths;

	/// <summary>The number of rows in the segment.</summary>
	public int Rows => Meta.RowCount;
	/// <summary>The numeric segment's id of each row.</summary>
	public long[] Ids { get; }
	public long IdBase { get; private set; }

	public ColumnSegment(SysCsColSegment meta, byte[] blob) {
		Meta = meta;
		blob = ColumnstoreBlob.Unwrap(blob, meta.Version, $"segment of column {meta.ColumnId} in row group {meta.SegmentId}");
		int p = 0;
		if (blob.Length < p + 48) throw Bad("is shorter than its header");
		int layoutType = I32(blob, p + 16);
		if (meta.EncodingType == 5) {
			if (layoutType != 7) throw Bad($"has layout {layoutType} where a string segment was expected");
			(_data, _starts, _lengths) = ParseStrings(blob, p);
		} else {
			if (layoutType != 3) throw Bad($"has layout {layoutType} where a numeric segment was expected");
			Ids = ParseIds(blob, p);
		}
	}

	private System.IO.InvalidDataException Bad(string what) =>
		new($"Columnstore segment of column {Meta.ColumnId} in row group {Meta.SegmentId} {what}.");

	/// <summary>
	/// The header holds the value count at 20, the id width in bits at 34, the packed word count at
	/// 36 and the base at 40. The run list starts after the header and valuesCount 8-byte cells and
	/// ends at an all-zero unpacked cell, and the packed 64-bit words follow it.
	/// </summary>
	private long[] ParseIds(byte[] blob, int p) {
		int valuesCount = I32(blob, p + 20);
		int idWidthBits = BinaryPrimitives.ReadUInt16LittleEndian(blob.AsSpan(p + 34));
		int bytesPacked = I32(blob, p + 36);
		long idBase = IdBase = BinaryPrimitives.ReadInt64LittleEndian(blob.AsSpan(p + 40));
		int at = p + 48 + 8 * valuesCount;
		if (idWidthBits > 64 || valuesCount < 0 || at > blob.Length) throw Bad("has a damaged header");
		long[] ids = new long[this.Rows];
		int filled = 0;
		// Encoding type 4 uses 16-byte cells: a 64-bit start, the count at 8 and a packed flag at
		// 12. Other types use 8-byte cells: a 32-bit start and the count at 4, and a negative
		// start marks a packed run.
		int cellWidth = Meta.EncodingType == 4 ? 16 : 8;
		var runs = new List<(long Start, int Count, bool HasPacked)>();
		while (true) {
			if (at + cellWidth > blob.Length) throw Bad("has a run list without an end");
			long start = cellWidth == 16
				? BinaryPrimitives.ReadInt64LittleEndian(blob.AsSpan(at))
				: I32(blob, at);
			int count = I32(blob, at + cellWidth - (cellWidth == 16 ? 8 : 4));
			bool hasPacked = cellWidth == 16 ? BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(at + 12)) != 0 : start < 0;
			at += cellWidth;
			if (start == 0 && count == 0 && !hasPacked) break;
			if (count < 0 || filled + count > this.Rows) throw Bad($"has runs for more than its {this.Rows} rows");
			runs.Add((start, count, hasPacked));
			filled += count;
		}
		if (filled != this.Rows) throw Bad($"has runs for {filled} of its {this.Rows} rows");
		if (at + bytesPacked * 8L > blob.Length) throw Bad("is shorter than its packed ids");
		// Ids are packed low bits first, perWord to a word. With a width of 10, mask is 1023 and
		// perWord is 6, so slot 2 is bits 20 to 29; IdBase is added only to these packed ids.
		long mask = idWidthBits == 64 ? -1 : (1L << idWidthBits) - 1;
		int perWord = idWidthBits == 0 ? 0 : 64 / idWidthBits;
		// word and slot are not reset between runs, so each packed run continues where the
		// previous one stopped.
		int word = 0, slot = 0;
		filled = 0;
		foreach (var (start, count, hasPacked) in runs) {
			if (!hasPacked) {
				// A plain run is a constant, not bits per row under a base offset.
				Array.Fill(ids, start, filled, count);
				filled += count;
				continue;
			}
			if (perWord == 0) throw Bad("packs ids in 0 bits");
			for (int i = 0; i < count; i++) {
				if (word >= bytesPacked) throw Bad("has fewer packed ids than its runs say");
				long raw = BinaryPrimitives.ReadInt64LittleEndian(blob.AsSpan(at + 8 * word));
				ids[filled++] = (idWidthBits == 64 ? raw : (raw >> (slot * idWidthBits)) & mask) + idBase;
				if (++slot == perWord) { slot = 0; word++; }
			}
		}
		return ids;
	}

	/// <summary>
	/// Reads a string segment's blocks, stored plain or Xpress Huffman compressed, and maps its runs onto the segment's rows.
	/// </summary>
	private (byte[] Data, int[] Starts, int[] Lengths) ParseStrings(byte[] blob, int p) {
		// The value at 20 counts 8-byte cells after offset 38, then come runs 8-byte run cells.
		// The header cell after them has the block-row count at 16, the block count at 32 and,
		// from 36, a size per block; the blocks follow that table.
		int idWidthBits = I32(blob, p + 20);
		int runs = I32(blob, p + 28) - 2;
		int runCells = p + 38 + 8 * idWidthBits;
		int headerCell = runCells + 8 * runs;
		if (idWidthBits < 0 || runs < 0 || headerCell + 36 > blob.Length) throw Bad("has a damaged header");
		int rows = I32(blob, headerCell + 16);
		int blocks = I32(blob, headerCell + 32);
		int block = headerCell + 36 + 4 * blocks;
		if (blocks < 0 || rows < 0 || block > blob.Length) throw Bad("has a damaged block list");
		var data = new MemoryStream();
		var starts = new int[rows]; var lengths = new int[rows];
		var blockRows = new int[blocks + 1];
		int filled = 0;
		for (int blockIndex = 0; blockIndex < blocks; blockIndex++) {
			blockRows[blockIndex] = filled;
			int blockBytes = I32(blob, headerCell + 36 + 4 * blockIndex);
			if (blockBytes < 12 || block + blockBytes > blob.Length)
				throw Bad($"has block {blockIndex} of {blockBytes} bytes beyond its end");
			// A block has flags at 4, a row length at 6 and its row count at 8. Content starts at
			// 12 when the flags are 0, or at 14 as a compressed chunk when they are 1.
			int flags = BinaryPrimitives.ReadUInt16LittleEndian(blob.AsSpan(block + 4));
			int decodedLength = BinaryPrimitives.ReadUInt16LittleEndian(blob.AsSpan(block + 6));
			int rowsInBlock = I32(blob, block + 8);
			ReadOnlySpan<byte> content;
			if (flags == 0) content = blob.AsSpan(block + 12, blockBytes - 12);
			else if (flags == 1) content = SqlRestore.Core.Compression.XpressHuffman.DecompressChunk(blob.AsSpan(block + 14, blockBytes - 14));
			else throw Bad($"has block {blockIndex} with unknown flags {flags}");
			if (rowsInBlock < 0 || filled + rowsInBlock > rows) throw Bad($"has block {blockIndex} with {rowsInBlock} rows beyond its {rows}");
			int at = (int)data.Length;
			if (decodedLength != 65535) {
				if (content.Length < rowsInBlock * decodedLength) throw Bad($"has block {blockIndex} shorter than its {rowsInBlock} rows of {decodedLength} bytes");
				for (int i = 0; i < rowsInBlock; i++) { starts[filled + i] = at + i * decodedLength; lengths[filled + i] = decodedLength; }
				data.Write(content[..(rowsInBlock * decodedLength)]);
			} else {
				// With no fixed length, the content ends with one 2-byte offset per row, last row
				// first, so rows are walked backwards and each ends where the next non-NULL row
				// starts. With chars 10 and offsets 6, 0, row 1 is bytes 6 to 9 and row 0 is bytes
				// 0 to 5.
				if (content.Length < 2 * rowsInBlock) throw Bad($"has block {blockIndex} shorter than its {rowsInBlock} offsets");
				int chars = content.Length - 2 * rowsInBlock;
				int last = chars;
				for (int i = rowsInBlock - 1; i >= 0; i--) {
					int offset = BinaryPrimitives.ReadUInt16LittleEndian(content[(chars + 2 * (rowsInBlock - 1 - i))..]);
					if (offset == 65534) { starts[filled + i] = -1; lengths[filled + i] = -1; }
					else if (offset > last) throw Bad($"has block {blockIndex} with a row starting at {offset} after its end {last}");
					else { starts[filled + i] = at + offset; lengths[filled + i] = last - offset; last = offset; }
				}
				data.Write(content[..chars]);
			}
			filled += rowsInBlock;
			block += blockBytes;
		}
		if (filled != rows) throw Bad($"has blocks for {filled} of its {rows} block rows");
		blockRows[blocks] = filled;
		var rowStart = new int[this.Rows];
		var rowLength = new int[this.Rows];
		int outRuns = 0, seen = 0;
		// The final run ends at the last block row and reads its count from the header cell.
		for (int run = 0; run <= runs; run++) {
			int runIds = I32(blob, run < runs ? runCells + 8 * run : headerCell);
			int end = rows;
			if (run < runs) {
				int last = I32(blob, runCells + 8 * run + 4);
				int lastBlock = last & 0x7FFF;
				if (lastBlock > blocks) throw Bad($"has a run ending in block {lastBlock} of {blocks}");
				// The block is bits 0 to 14, and the row within it is bits 16 to 29 shifted left
				// once with bit 15 as its low bit. For 0x00038002 that is block 2, row 7.
				end = blockRows[lastBlock] + ((last >> 16 & 0x3FFF) << 1 | last >> 15 & 1);
			}
			int runRows = end - seen;
			// A run maps one block row to each segment row, repeats a single block row runIds
			// times, or is empty.
			if (runIds < 0 || outRuns + runIds > this.Rows || end > rows || (runRows != runIds && runRows != 1 && (runIds != 0 || runRows != 0))) throw Bad($"has a run of {runIds} rows over {runRows} block rows");
			for (int i = 0; i < runIds; i++) {
				int blockRow = runRows == 1 ? seen : seen + i;
				rowStart[outRuns + i] = starts[blockRow];
				rowLength[outRuns + i] = lengths[blockRow];
			}
			outRuns += runIds;
			seen = end;
		}
		if (outRuns != this.Rows || seen != rows) throw Bad($"has runs for {outRuns} of its {this.Rows} rows and {seen} of {rows} block rows");
		return (data.ToArray(), rowStart, rowLength);
	}

	/// <summary>One row's value. Empty when the row is NULL.</summary>
	public ReadOnlySpan<byte> StringAt(int row) => _lengths[row] < 0 ? default : _data.AsSpan(_starts[row], _lengths[row]);
	/// <summary>
	/// StringAt returns an empty span for both NULL and an empty string, so only this method tells
	/// them apart.
	/// </summary>
	public bool IsNullString(int row) => _lengths[row] < 0;

	private static int I32(byte[] b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at));
}
