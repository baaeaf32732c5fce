/*
 * Opens a byte range of a stream as an SQLite version 3 database after checking its 100-byte
 * header, then answers one kind of query. It finds a table's root page by scanning the schema
 * b-tree on page 1, learns the column order from the stored CREATE TABLE text, and walks that
 * table's b-tree depth first to return the requested columns of each row. Every page read,
 * including overflow pages, goes through one path that checks the page number and charges the
 * shared _bytesRead budget. BLOB values become BlobRef objects that are read later through the
 * same reader. Structural problems raise a private exception that the public members turn into
 * null.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace DesignPreviewer.Core.Parsers;

/// <summary>
/// SQLite 文件格式 3 的极简只读解析器——只做"按表名读指定列的全部行"这一件事。
///
/// 只实现表 b-tree 遍历（内部页 + 叶子页）、记录解码与溢出页链读取；
/// 不支持索引、WITHOUT ROWID 与虚拟表。遇到不支持或损坏的结构时静默返回 null。
/// </summary>
public sealed class SqliteReader
{
    /// <summary>
    /// Shared by every read. Each read seeks to an absolute position first, so the stream position
    /// is never relied on between calls.
    /// </summary>
    private readonly Stream _stream;
    /// <summary>
    /// Start of the database inside the stream. Page offsets stay relative to it and are added only
    /// in ReadExactlyAt.
    /// </summary>
    private readonly long _dbOffset;
    private readonly long _dbLength;
    private readonly int _pageSize;
    /// <summary>
    /// Page size minus the reserved bytes at the end of each page. It drives cell bounds, local
    /// payload thresholds and overflow page capacity.
    /// </summary>
    private readonly int _usableSize;
    private readonly long _pageCount;

    /// <summary>读取的总字节数上限（防恶意库）。</summary>
    private const long MaxTotalBytes = 96L << 20;

    /// <summary>b-tree 遍历中待访问页数的上限（仅防恶意库）。</summary>
    private const int MaxPendingPages = 10_000;

    /// <summary>
    /// Running total charged by PageOffset and never reset, so the 96 MiB budget
    /// (100,663,296 bytes) covers the reader's whole life, including later BlobRef reads.
    /// </summary>
    private long _bytesRead;

    private SqliteReader(Stream stream, long dbOffset, long dbLength, int pageSize, int usableSize)
    {
        _stream = stream;
        _dbOffset = dbOffset;
        _dbLength = dbLength;
        _pageSize = pageSize;
        _usableSize = usableSize;
        // Truncating division: a 10,000-byte region with 4096-byte pages gives 2 pages, and the
        // trailing partial page can never be addressed.
        _pageCount = dbLength / pageSize;
    }

    /// <summary>
    /// 在 stream 的 [offset, offset + length) 区间内构造一个只读 SQLite 文件视图。
    /// 返回 null 表示该区域不是合法/支持的 SQLite 文件（魔数不符、非法页长等）。
    /// </summary>
    public static SqliteReader? Open(Stream stream, long offset, long length)
    {
        // The file header alone is 100 bytes, so a shorter region cannot be a database.
        if (length < 100)
        {
            return null;
        }

        byte[] header = new byte[100];
        stream.Seek(offset, SeekOrigin.Begin);
        if (!ReadExactly(stream, header))
        {
            return null;
        }

        if (!header.AsSpan(0, 16).SequenceEqual("SQLite format 3\0"u8))
        {
            return null;
        }

        // The page size is stored big-endian at offset 16. The value 1 stands for 65536, which
        // does not fit in 16 bits.
        int pageSize = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(16, 2));
        if (pageSize == 1)
        {
            pageSize = 65536;
        }

        // Power-of-two test: 4096 & 4095 is 0 and passes, while 3000 & 2999 is nonzero and is
        // rejected. Zero fails the lower bound.
        if (pageSize < 512 || (pageSize & (pageSize - 1)) != 0)
        {
            return null;
        }

        // Byte 20 holds the reserved bytes per page. For example, a 512-byte page with 40 reserved
        // gives 472 usable bytes and is rejected.
        int reserved = header[20];
        int usableSize = pageSize - reserved;
        if (usableSize < 480)
        {
            return null;
        }

        return new SqliteReader(stream, offset, length, pageSize, usableSize);
    }

    /// <summary>
    /// 按表名定位其 rootpage，然后遍历叶子页返回指定列的全部行。
    /// 返回 null 表示表不存在或库结构不被支持；返回的列表可能为空。
    /// </summary>
    public List<Dictionary<string, object?>>? ReadTable(string table, IReadOnlyCollection<string> columns)
    {
        // Only SqliteFormatException is caught; exceptions thrown by the stream itself propagate
        // to the caller.
        try
        {
            // sqlite_schema 永远位于 rootpage 1，列为 (type, name, tbl_name, rootpage, sql)。
            long rootPage = 0;
            string? createSql = null;
            // Schema rows are decoded in full. Only the first row whose name matches
            // case-insensitively is used, so a request for "Items" finds "items".
            foreach (var row in WalkTable(1))
            {
                if (row.Count < 5 || row[0] is not string type || type != SqlKeywords.TableType)
                {
                    continue;
                }

                if (row[1] is string name && string.Equals(name, table, StringComparison.OrdinalIgnoreCase))
                {
                    // A rootpage value that is not an integer becomes 0 and is rejected below.
                    rootPage = row[3] is long rp ? rp : 0;
                    createSql = row[4] as string;
                    break;
                }
            }

            if (rootPage <= 0 || createSql == null)
            {
                return null;
            }

            // CREATE TABLE 中普通列的顺序决定记录中的存储顺序。
            var columnOrder = ParseCreateTable(createSql, out int rowIdColumn);
            if (columnOrder == null)
            {
                return null;
            }

            var rows = new List<Dictionary<string, object?>>();
            // WalkTable yields lazily in left-to-right b-tree order, so pages are read only as
            // this loop pulls rows.
            foreach (var row in WalkTable(rootPage, rowIdColumn))
            {
                var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                // Record value i pairs with parsed column i. A record holding fewer values than
                // the column list simply leaves the later columns out of its dictionary, and
                // requested names the table lacks never appear.
                for (int i = 0; i < columnOrder.Count && i < row.Count; i++)
                {
                    // Linear, case-insensitive search of the requested collection, repeated for
                    // every column of every row.
                    if (columns.Contains(columnOrder[i], StringComparer.OrdinalIgnoreCase))
                    {
                        dict[columnOrder[i]] = row[i];
                    }
                }

                rows.Add(dict);
                // Breaking out of the foreach disposes the iterator, so no further pages are read
                // once 1000 rows are collected.
                if (rows.Count >= 1000)
                {
                    break;
                }
            }

            return rows;
        }
        catch (SqliteFormatException)
        {
            // Corruption found midway discards any rows already collected; the caller gets null,
            // not a partial list.
            return null;
        }
    }

    /// <summary>DFS 遍历表 b-tree 的所有叶子页记录；结果为解码后的完整 cell 列列表。</summary>
    private IEnumerable<List<object?>> WalkTable(long rootPage, int rowIdColumn = -1)
    {
        // visited 防止页链成环导致的无限遍历；同一页被第二次访问即视为损坏。
        var visited = new HashSet<long>();
        // Explicit stack instead of recursion, so deep or hostile trees cannot overflow the call
        // stack.
        var stack = new Stack<long>();
        stack.Push(rootPage);
        while (stack.Count > 0)
        {
            long page = stack.Pop();
            if (!visited.Add(page))
            {
                throw new SqliteFormatException();
            }

            byte[] pageData = ReadPage(page);
            // Page 1 begins with the 100-byte file header, so its b-tree header starts after it.
            int headerOffset = page == 1 ? 100 : 0;
            byte pageType = pageData[headerOffset];
            int cellCount = BinaryPrimitives.ReadUInt16BigEndian(pageData.AsSpan(headerOffset + 3, 2));

            // Type 13 is a leaf table page. Its header is 8 bytes, so the cell pointer array
            // starts at +8.
            if (pageType == 13)
            {
                for (int i = 0; i < cellCount; i++)
                {
                    int cellPtr = CellPointer(pageData, headerOffset + 8, i);
                    yield return ParseLeafCell(pageData, cellPtr, rowIdColumn);
                }
            }
            else if (pageType == 5)
            {
                uint rightChild = BinaryPrimitives.ReadUInt32BigEndian(pageData.AsSpan(headerOffset + 8, 4));
                var children = new List<long>(cellCount + 1);
                for (int i = 0; i < cellCount; i++)
                {
                    int cellPtr = CellPointer(pageData, headerOffset + 12, i);
                    // Each interior cell starts with a 4-byte left child page number. The integer
                    // key that follows is not needed for a full scan.
                    children.Add(BinaryPrimitives.ReadUInt32BigEndian(pageData.AsSpan(cellPtr, 4)));
                }

                children.Add(rightChild);
                // Caps pending pages at MaxPendingPages (10,000) before any of these children are pushed.
                if (stack.Count + children.Count > MaxPendingPages)
                {
                    throw new SqliteFormatException();
                }

                // Pushing in reverse makes the left-most child pop first, which keeps rows in key
                // order.
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(children[i]);
                }
            }
            else
            {
                // Any other page type, such as an index page or garbage, ends the walk with an
                // error.
                throw new SqliteFormatException();
            }
        }
    }

    /// <summary>读取 cell 指针数组中第 <paramref name="index"/> 项，并校验其落在页内。</summary>
    private int CellPointer(byte[] pageData, int arrayOffset, int index)
    {
        // Entries are 2 bytes each: index 3 with the array at 8 reads position 14.
        int pos = arrayOffset + index * 2;
        if (pos + 2 > pageData.Length)
        {
            throw new SqliteFormatException();
        }

        int cellPtr = BinaryPrimitives.ReadUInt16BigEndian(pageData.AsSpan(pos, 2));
        // Offsets below 8 would point into the page header, and the upper bound keeps at least
        // four bytes before the usable end.
        if (cellPtr < 8 || cellPtr + 4 > _usableSize)
        {
            throw new SqliteFormatException();
        }

        return cellPtr;
    }

    /// <summary>
    /// 叶子表 cell 的完整负载可能超出 max_local（cell 内能留下的最大字节数），
    /// 此时多出的部分存放在溢出页链中。记录的 serial 类型仍是列式存储，需按需拼接。
    /// </summary>
    /// <remarks>
    /// BLOB 列不做物化：以 <see cref="BlobRef"/> 保留指针，只在真正需要时才读出。
    /// </remarks>
    private List<object?> ParseLeafCell(byte[] pageData, int cellPtr, int rowIdColumn)
    {
        int p = cellPtr;
        // Reads the payload length, then the rowid, which is returned only as the value of the
        // column at rowIdColumn.
        long payloadLength = ReadVarInt(pageData, ref p);
        long rowId = ReadVarInt(pageData, ref p);
        if (payloadLength < 0 || payloadLength > int.MaxValue)
        {
            throw new SqliteFormatException();
        }

        // With U=4096, maxLocal is 4061 and minLocal is 4084*32/255-23 = 489. A 5000-byte payload
        // gives surplus 489+(4511 % 4092) = 908, so 908 bytes stay local and the remaining 4092
        // exactly fill one overflow page.
        int maxLocal = _usableSize - 35;
        long local;
        if (payloadLength <= maxLocal)
        {
            local = payloadLength;
        }
        else
        {
            int minLocal = ((_usableSize - 12) * 32 / 255) - 23;
            long surplus = minLocal + ((payloadLength - minLocal) % (_usableSize - 4));
            local = surplus <= maxLocal ? surplus : minLocal;
        }

        if (p + local > pageData.Length)
        {
            throw new SqliteFormatException();
        }

        var localPayload = pageData.AsSpan(p, (int)local).ToArray();
        uint firstOverflow = 0;
        if (local < payloadLength)
        {
            // The first overflow page number follows the local bytes directly.
            if (p + local + 4 > pageData.Length)
            {
                throw new SqliteFormatException();
            }

            firstOverflow = BinaryPrimitives.ReadUInt32BigEndian(pageData.AsSpan(p + (int)local, 4));
        }

        var values = ParseRecord(localPayload, payloadLength, firstOverflow);
        // An INTEGER PRIMARY KEY column is an alias of the rowid, and its record holds NULL.
        if (rowIdColumn >= 0 && rowIdColumn < values.Count && values[rowIdColumn] == null)
        {
            values[rowIdColumn] = rowId;
        }

        return values;
    }

    private List<object?> ParseRecord(byte[] localPayload, long recordLength, uint firstOverflow)
    {
        int pos = 0;
        // The header length counts its own varint, so serial types begin at the current pos.
        long headerLength = ReadVarInt(localPayload, ref pos);
        if (headerLength > recordLength || headerLength > 65536)
        {
            throw new SqliteFormatException();
        }

        // A header spilling past the local bytes is rebuilt from record offset 0, so pos stays
        // valid as an index into fullHeader.
        byte[] fullHeader = headerLength <= localPayload.Length
            ? localPayload
            : ReadOverflow(localPayload, firstOverflow, 0, headerLength);

        var serialTypes = new List<long>();
        // Caps the number of columns at 2,000 so a huge header cannot produce unbounded lists.
        while (pos < headerLength)
        {
            serialTypes.Add(ReadVarInt(fullHeader, ref pos));
            if (serialTypes.Count > 2_000)
            {
                throw new SqliteFormatException();
            }
        }

        var values = new List<object?>(serialTypes.Count);
        // Values are stored back to back immediately after the header.
        long offset = headerLength;
        foreach (long st in serialTypes)
        {
            long size = GetSerialSize(st);
            if (offset + size > recordLength)
            {
                throw new SqliteFormatException();
            }

            // BLOB 列只保存指针，按需读取，避免大体积列被逐条拷贝。
            object? value;
            // Even serial types from 12 up are BLOBs of (st-12)/2 bytes; for example, type 18 is 3
            // bytes.
            if (st >= 12 && st % 2 == 0)
            {
                value = new BlobRef(this, localPayload, size, offset, firstOverflow);
            }
            else if (st == 0)
            {
                value = null; // NULL
            }
            else
            {
                if (size > 1024 * 1024) // 非 BLOB 列上限 1MB，仍是有界拷贝
                {
                    throw new SqliteFormatException();
                }

                // Takes the bytes straight from the local copy when they are entirely local;
                // otherwise ReadOverflow combines any local part with overflow pages.
                byte[] raw = offset + size <= localPayload.Length
                    ? localPayload.AsSpan((int)offset, (int)size).ToArray()
                    : ReadOverflow(localPayload, firstOverflow, offset, size);
                value = DecodeSerial(st, raw);
            }

            values.Add(value);
            // Advances by the size, which is 0 for NULL and for types 8 and 9.
            offset += size;
        }

        return values;
    }

    private static object? DecodeSerial(long serialType, byte[] bytes)
    {
        // Type 3 is a 24-bit signed value: bytes FF FF FE give (-1 << 16) | 0xFFFE = -2. Text (odd
        // types from 13) is always decoded as UTF-8; types 10 and 11 yield null here.
        return serialType switch
        {
            0 => null,
            1 => (long)(sbyte)bytes[0],
            2 => (long)((short)BinaryPrimitives.ReadUInt16BigEndian(bytes)),
            3 => ((long)(sbyte)bytes[0] << 16) | BinaryPrimitives.ReadUInt16BigEndian(bytes[1..]),
            4 => (long)BinaryPrimitives.ReadInt32BigEndian(bytes),
            5 => ReadSignedInt48(bytes),
            6 => BinaryPrimitives.ReadInt64BigEndian(bytes),
            7 => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(bytes)),
            8 => 0L, // INTEGER 的常量 0（serial type 8），而非布尔值
            9 => 1L, // INTEGER 的常量 1（serial type 9）
            _ when serialType >= 13 && serialType % 2 == 1 => Encoding.UTF8.GetString(bytes),
            _ => null,
        };
    }

    private static long ReadSignedInt48(byte[] bytes)
    {
        // Sign-extends the first byte, then shifts in the other five. All six bytes FF give -1.
        long value = (sbyte)bytes[0];
        for (int i = 1; i < bytes.Length; i++)
        {
            value = (value << 8) | bytes[i];
        }

        return value;
    }

    private static long GetSerialSize(long serialType)
    {
        // Text of type 23 is (23-13)/2 = 5 bytes. Types 10, 11 and negatives reach the last arm
        // and throw.
        return serialType switch
        {
            0 or 8 or 9 => 0,
            1 => 1,
            2 => 2,
            3 => 3,
            4 => 4,
            5 => 6,
            6 or 7 => 8,
            >= 12 when serialType % 2 == 0 => (serialType - 12) / 2,
            >= 13 => (serialType - 13) / 2,
            _ => throw new SqliteFormatException(),
        };
    }

    /// <summary>
    /// 从记录内偏移 <paramref name="recordStart"/> 起读取 <paramref name="length"/> 字节。
    /// 落在 <paramref name="local"/> 内的部分直接拷贝，其余部分沿
    /// <paramref name="firstOverflow"/> 开始的溢出页链读取。
    /// </summary>
    private byte[] ReadOverflow(byte[] local, uint firstOverflow, long recordStart, long length)
    {
        if (length > int.MaxValue)
        {
            throw new SqliteFormatException();
        }

        // The whole result is allocated up front. recordStart is an offset within the record, not
        // within the page.
        var result = new byte[length];
        int copied = 0;

        if (recordStart < local.Length)
        {
            int take = (int)Math.Min(length, local.Length - recordStart);
            Array.Copy(local, recordStart, result, 0, take);
            copied = take;
        }

        if (copied == length)
        {
            return result;
        }

        // consumed is the record offset where the current overflow page's data begins. Each page
        // carries U-4 data bytes after its 4-byte next pointer.
        long consumed = local.Length;
        uint next = firstOverflow;
        int perPageCapacity = _usableSize - 4;
        // 溢出页链同样须防环。
        var visitedPages = new HashSet<uint>();

        while (copied < length)
        {
            // Throws if the chain ends before enough bytes are gathered, or if a page is
            // revisited.
            if (next == 0 || !visitedPages.Add(next))
            {
                throw new SqliteFormatException();
            }

            long pageEnd = consumed + perPageCapacity;
            long wanted = recordStart + copied;
            // With U=4096 and 908 local bytes, offset 6000 skips the first page (908..4999) and
            // reads the second at inPage 1000.
            if (wanted < pageEnd)
            {
                byte[] page = ReadPage(next);
                int inPage = (int)(wanted - consumed);
                int take = (int)Math.Min(length - copied, perPageCapacity - inPage);
                Array.Copy(page, 4 + inPage, result, copied, take);
                copied += take;
                next = BinaryPrimitives.ReadUInt32BigEndian(page.AsSpan(0, 4));
            }
            else
            {
                // 所需位置不在本页时整页跳过：只读取 4 字节的下一页指针，避免整页分配。
                var nextPtr = new byte[4];
                // This still goes through PageOffset, so a skipped page is charged a full
                // page against the byte budget.
                ReadExactlyAt(PageOffset(next), nextPtr);
                next = BinaryPrimitives.ReadUInt32BigEndian(nextPtr);
            }

            consumed = pageEnd;
        }

        return result;
    }

    /// <summary>
    /// 按页号计算数据库内字节偏移（SQLite 页号从 1 开始），并累计读取量。
    /// </summary>
    private long PageOffset(long pageNumber)
    {
        // Page numbers are 1-based and must lie within the region's whole pages.
        if (pageNumber < 1 || pageNumber > _pageCount)
        {
            throw new SqliteFormatException();
        }

        // 累计读取量上限（防恶意库）。
        _bytesRead += _pageSize;
        if (_bytesRead > MaxTotalBytes)
        {
            throw new SqliteFormatException();
        }

        // For example, page 3 with 4096-byte pages starts at 8192.
        return (pageNumber - 1) * _pageSize;
    }

    private byte[] ReadPage(long pageNumber)
    {
        // A fresh buffer is used for every page with no cache, so revisited pages are read again
        // and charged again.
        var page = new byte[_pageSize];
        ReadExactlyAt(PageOffset(pageNumber), page);
        return page;
    }

    private void ReadExactlyAt(long relativeOffset, byte[] buffer)
    {
        // Keeps every read inside [0, _dbLength) of the database region.
        if (relativeOffset + buffer.Length > _dbLength)
        {
            throw new SqliteFormatException();
        }

        _stream.Seek(_dbOffset + relativeOffset, SeekOrigin.Begin);
        if (!ReadExactly(_stream, buffer))
        {
            throw new SqliteFormatException();
        }
    }

    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            // Read may return fewer bytes than asked, so this loops. A return of 0 means end of
            // stream and yields false.
            int read = stream.Read(buffer, total, buffer.Length - total);
            if (read <= 0)
            {
                return false;
            }

            total += read;
        }

        return true;
    }

    /// <summary>SQLite 变长整数：7 bit/字节 + 首字节最大位，最多 9 字节。</summary>
    private static long ReadVarInt(byte[] data, ref int pos)
    {
        long value = 0;
        // Bytes 0x81 0x00 give (1 << 7) | 0 = 128. Eight 7-bit groups plus a full ninth byte make
        // 64 bits.
        for (int i = 0; i < 9; i++)
        {
            if (pos >= data.Length)
            {
                throw new SqliteFormatException();
            }

            byte b = data[pos++];
            if (i == 8)
            {
                return (value << 8) | b; // 第 9 字节贡献完整 8 位
            }

            value = (value << 7) | (b & 0x7F);
            if ((b & 0x80) == 0)
            {
                return value;
            }
        }

        return value;
    }

    // ------------------------------------------------------------------
    // CREATE TABLE 解析
    // ------------------------------------------------------------------

    /// <summary>
    /// 从 CREATE TABLE 语句提取普通列名（跳过约束行）。括号内的逗号不作为分隔符；
    /// 以约束关键字开头的定义不视为列。
    /// </summary>
    /// <param name="rowIdColumn">The index of the column declared INTEGER PRIMARY KEY, or -1.</param>
    internal static List<string>? ParseCreateTable(string sql, out int rowIdColumn)
    {
        rowIdColumn = -1;
        // The first '(' and the last ')' bound the column list, so text after the final
        // parenthesis is ignored.
        int open = sql.IndexOf('(');
        int close = sql.LastIndexOf(')');
        if (open < 0 || close <= open)
        {
            return null;
        }

        var columns = new List<string>();
        int depth = 0;
        var cell = new StringBuilder();
        var body = sql.AsSpan(open + 1, close - open - 1);
        // Tracking depth keeps commas inside parentheses from splitting. For example, "t(a
        // INTEGER, b DECIMAL(10,2), c)" yields a, b, c.
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            if (c == '(')
            {
                depth++;
            }

            if (c == ')')
            {
                depth--;
            }

            if (c == ',' && depth == 0)
            {
                AddColumnCell(cell.ToString(), columns, ref rowIdColumn);
                cell.Clear();
            }
            else
            {
                cell.Append(c);
            }
        }

        // The text after the last top-level comma is the final definition.
        AddColumnCell(cell.ToString(), columns, ref rowIdColumn);
        return columns;
    }

    private static void AddColumnCell(string cell, List<string> list, ref int rowIdColumn)
    {
        string trimmed = cell.Trim();
        if (trimmed.Length == 0)
        {
            return;
        }

        // A null separator array splits on whitespace into at most two parts; the first part is
        // the column name.
        string first = trimmed.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries)[0];
        string upper = first.ToUpperInvariant();
        // The first word is compared case-insensitively against the table-constraint keywords of
        // SqlKeywords, and matching definitions add no column.
        if (upper is SqlKeywords.Constraint or SqlKeywords.Primary or SqlKeywords.Unique or SqlKeywords.Check or SqlKeywords.Foreign)
        {
            return; // a table constraint
        }

        // "id INTEGER PRIMARY KEY" makes id the rowid's alias.
        string[] words = trimmed.ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 2 && words[1] == "INTEGER" && Array.IndexOf(words, SqlKeywords.Primary) > 1)
        {
            rowIdColumn = list.Count;
        }

        // Trims quoting characters from both ends: "Name" and [Name] both become Name.
        list.Add(first.Trim('"', '`', '[', ']', '\'')); // 列名（去掉引号，归一化为裸名）
    }

    /// <summary>
    /// 表记录中的 BLOB 值：只记录本地存储的开头部分 + 溢出链位置，不复制数据。
    /// 调用方可通过 <see cref="Read"/> 物化。
    /// </summary>
    public sealed record BlobRef(SqliteReader Reader, byte[] Local, long Total, long PayloadOffset, uint FirstOverflow)
    {
        /// <summary>
        /// Gives the size without touching the stream.
        /// </summary>
        public long Length => Total;

        /// <summary>返回该 BLOB 的全部字节；若超出 <paramref name="limit"/> 或读取失败返回 null。</summary>
        public byte[]? Read(long limit)
        {
            // The limit is checked first, so an oversized BLOB never causes a read.
            if (Total > limit)
            {
                return null;
            }

            try
            {
                // Reads through the owning reader, sharing its stream and its lifetime byte
                // budget; any format error returns null.
                return Reader.ReadOverflow(Local, FirstOverflow, PayloadOffset, Total);
            }
            catch (SqliteFormatException)
            {
                return null;
            }
        }
    }

    /// <summary>SQLite 结构异常（非法页、防恶意库的循环检测），由调用方静默降级。</summary>
    private sealed class SqliteFormatException : Exception;
}
