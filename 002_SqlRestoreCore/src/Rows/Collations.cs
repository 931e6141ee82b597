using System.Text;

namespace SqlRestore.Core.Rows;

/// <summary>
/// The code pages SQL Server stores character data in, looked up from a collation id.
/// </summary>
public static class Collations
{
    /// <summary>
    /// The collation names in <c>collations.txt</c>, by collation id.
    /// </summary>
    private static Dictionary<int, string>? _names;

    /// <summary>
    /// The SQL Server name of a collation, as in <c>SQL_Latin1_General_CP1_CI_AS</c>.
    /// </summary>
    public static string Name(int collationId)
    {
        // The table is loaded once, on first use; two threads arriving together may both load it,
        // and the last assignment wins with identical contents.
        if (_names == null)
        {
            var names = new Dictionary<int, string>();
            using (var stream = typeof(Collations).Assembly.GetManifestResourceStream("collations.txt"))
            using (var reader = new StreamReader(stream!))
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines starting with '#' are comments in the resource file.
                    if (line.StartsWith('#'))
                    {
                        continue;
                    }

                    // A usable line has exactly three '|'-separated fields: the name first, the
                    // numeric id second; any other shape is skipped.
                    string[] parts = line.Split('|');
                    if (parts.Length == 3 && int.TryParse(parts[1], out int id))
                    {
                        // On a repeated id the first name in the file is kept.
                        names.TryAdd(id, parts[0]);
                    }
                }

                // Published only once fully built, so a concurrent reader never sees a half-filled
                // dictionary.
                _names = names;
            }
        }

        // An id not in the file gives null.
        return _names.GetValueOrDefault(collationId);
    }

    // The Windows collations' code pages, by the low seven bits of the collation id.
    private static readonly Dictionary<int, int> WindowsLanguageCodePage = new()
    {
        [1] = 1256, [2] = 1256, [3] = 950, [4] = 1250, [5] = 1252, [6] = 1251, [7] = 1253,
        [8] = 1252, [9] = 1252, [10] = 1252, [11] = 1252, [12] = 1255, [13] = 1250, [14] = 1252,
        [15] = 1252, [16] = 0x3A4, [17] = 949, [18] = 0, [19] = 1250, [20] = 1250, [21] = 1251,
        [22] = 1250, [23] = 1250, [24] = 1250, [25] = 874, [26] = 1254, [27] = 1251, [28] = 1250,
        [29] = 1257, [30] = 1257, [31] = 1257, [32] = 1258, [36] = 936, [37] = 1256, [38] = 1252,
        [40] = 1252, [41] = 1252, [42] = 1250, [43] = 0x3A4, [45] = 1252, [46] = 936, [47] = 950,
        [48] = 0x3A4, [49] = 936, [50] = 936, [51] = 950, [52] = 950, [53] = 0, [55] = 1251,
        [56] = 1254, [57] = 1251, [58] = 1251, [59] = 0, [60] = 0, [62] = 950, [63] = 1252,
        [64] = 949, [65] = 950, [66] = 950, [67] = 936, [68] = 936, [69] = 950, [70] = 950,
        [71] = 1252, [72] = 0x3A4, [73] = 0x3A4, [74] = 1252, [75] = 1252, [76] = 1250,
        [77] = 1251, [78] = 1250, [79] = 1251, [80] = 1256, [81] = 1256, [82] = 1252, [83] = 1252,
        [84] = 1251, [85] = 0, [86] = 1252, [87] = 1252, [88] = 1250, [89] = 0, [90] = 0, [91] = 0,
        [92] = 0, [93] = 1252, [94] = 0, [95] = 0, [96] = 1252, [97] = 1252, [98] = 0, [99] = 1254, [100] = 1251
    };

    // The SQL sort-order collations' code pages, by the sort id in the collation id's top byte.
    private static readonly Dictionary<int, int> SqlSortOrderCodePage = new()
    {
        [30] = 437, [31] = 437, [32] = 437, [33] = 437, [34] = 437,
        [40] = 850, [41] = 850, [42] = 850, [43] = 850, [44] = 850, [49] = 850,
        [51] = 1252, [52] = 1252, [53] = 1252, [54] = 1252, [55] = 850, [56] = 850, [57] = 850,
        [58] = 850, [59] = 850, [60] = 850, [61] = 850,
        [81] = 1250, [82] = 1250, [83] = 1250, [84] = 1250, [85] = 1250, [86] = 1250, [87] = 1250,
        [88] = 1250, [89] = 1250, [90] = 1250, [91] = 1250, [92] = 1250, [93] = 1250, [94] = 1250,
        [95] = 1250, [96] = 1250,
        [105] = 1251, [106] = 1251, [107] = 1251, [108] = 1251,
        [113] = 1253, [114] = 1253, [120] = 1253, [122] = 1253, [124] = 1253,
        [129] = 1254, [130] = 1254,
        [137] = 1255, [138] = 1255,
        [145] = 1256, [146] = 1256,
        [153] = 1257, [154] = 1257, [155] = 1257, [156] = 1257, [157] = 1257, [158] = 1257,
        [159] = 1257, [160] = 1257,
        [183] = 1252, [184] = 1252, [185] = 1252, [186] = 1252,
        [210] = 1252, [211] = 1252, [212] = 1252, [213] = 1252, [214] = 1252, [215] = 1252,
        [216] = 1252, [217] = 1252, [218] = 1252, [219] = 1252
    };

    private static readonly Dictionary<int, Encoding> Cache = new();

    static Collations()
    {
        // .NET ships only a few code pages by default. Register the rest so that text decodes
        // rather than falling back to Latin-1.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The Windows Code Page a collation's <see cref="GetEncoding">string encoding</see> uses.
    /// </summary>
    public static int CodePage(int collationId)
    {
        // A nonzero top byte means a SQL sort-order collation, which takes precedence over the
        // UTF-8 bit and the language bits.
        int sortOrder = (collationId >> 24) & 0xFF;
        if (sortOrder != 0)
        {
            // An unknown sort id falls back to 1252.
            return SqlSortOrderCodePage.GetValueOrDefault(sortOrder, 1252);
        }

        // Bit 7 marks a UTF-8 collation.
        if ((collationId & (1 << 7)) != 0)
        {
            return 65001;
        }

        // An unknown language id falls back to 1252; a mapped value of 0 is handled by
        // GetEncoding.
        return WindowsLanguageCodePage.GetValueOrDefault(collationId & 0x7F, 1252);
    }

    /// <summary>
    /// The encoding that a character column under this collation stores its text in.
    /// </summary>
    public static Encoding GetEncoding(int collationId)
    {
        int codePage = CodePage(collationId);
        // A code page of 0 from the tables is read as 1252.
        if (codePage == 0)
        {
            codePage = 1252;
        }

        // The cache is shared across threads, so lookups and inserts are made under one lock.
        lock (Cache)
        {
            if (!Cache.TryGetValue(codePage, out var encoding))
            {
                try
                {
                    // A code page the runtime cannot supply, even with the registered provider,
                    // falls back to Latin-1 and is cached that way, so the failure is paid only
                    // once.
                    encoding = Encoding.GetEncoding(codePage);
                }
                catch (Exception)
                {
                    encoding = Encoding.Latin1;
                }

                Cache[codePage] = encoding;
            }

            return encoding;
        }
    }
}
