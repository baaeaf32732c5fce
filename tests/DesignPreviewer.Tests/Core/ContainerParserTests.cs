/*
 * Builds small container files byte by byte and checks that each parser returns the embedded
 * preview unchanged. The containers are CorelDRAW as RIFF or ZIP, Affinity, Blender stored plain,
 * gzip or zstd, and Clip with an SQLite chunk. Png makes a real image through PngWriter. Two tests
 * exercise lower layers directly: ZstdDecoder on a cut-off frame and SqliteReader on a rowid
 * column.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using DesignPreviewer.Core;
using DesignPreviewer.Core.Compression;
using DesignPreviewer.Core.Parsers;
using Microsoft.Data.Sqlite;

namespace DesignPreviewer.Tests;

public class ContainerParserTests
{
    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
    static byte[] Le32(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); return b; }
    static byte[] Be64(long v) { var b = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, v); return b; }
    static byte[] Png(int w, int h) => PngWriter.FromRgba(w, h, RandomBytes(w * h * 4));
    /// <summary>
    /// Seeded with 1, so each call of a given length returns the same bytes and every run builds
    /// identical files.
    /// </summary>
    static byte[] RandomBytes(int n) { var b = new byte[n]; new Random(1).NextBytes(b); return b; }

    [Fact]
    public void Cdr_RiffDisp_ZipEntry_OrNotCdr()
    {
        var bmp = BmpWriter.FromRgb24TopDown(3, 2, new byte[18]);
        // The DISP data is 4 bytes, then the BMP without its 14-byte file header; because the
        // result must equal the whole bmp, the parser has to rebuild that header.
        var disp = Cat(new byte[4], bmp[14..]);
        // The RIFF size is the 12 bytes of form type, chunk id and chunk size plus the data. The
        // 3x2 BMP is 78 bytes (54 of header and two rows of 9 padded to 12), so disp is 4 + 64 =
        // 68 and the size is 80.
        var riff = Cat(Ascii("RIFF"), Le32(12 + disp.Length), Ascii("CDR9"), Ascii("DISP"), Le32(disp.Length), disp);
        Assert.Equal(bmp, CdrParser.ExtractThumbnail(new MemoryStream(riff))!.ImageData);

        var zip = new MemoryStream();
        // leaveOpen keeps zip readable after the archive is disposed; disposal is when the archive
        // finishes writing, so ToArray comes only after the block.
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            // An empty riffData.cdr entry sits beside the thumbnail; only the thumbnail's bytes
            // are expected back.
            a.CreateEntry("content/riffData.cdr");
            using var s = a.CreateEntry("metadata/thumbnails/thumbnail.bmp").Open();
            s.Write(bmp);
        }
        Assert.Equal(bmp, CdrParser.ExtractThumbnail(new MemoryStream(zip.ToArray()))!.ImageData);
        // Seven junk bytes come before the archive, and the offset 7 tells ZipPreviewParser where
        // the archive starts.
        Assert.Equal(bmp, ZipPreviewParser.Extract(new MemoryStream(Cat(new byte[7], zip.ToArray())), 7));

        var ex = Assert.Throws<InvalidDataException>(() => CdrParser.ExtractThumbnail(new MemoryStream(Ascii("GIF89a-not-cdr"))));
        Assert.Equal(Strings.NotCdr, ex.Message);
    }

    [Fact]
    public void Affinity_PngAfterThmb()
    {
        var png = Png(2, 2);
        // The file holds four signature bytes, a Thmb marker, ten filler bytes, the PNG and then
        // trailing text; the result must end where the PNG ends.
        var file = Cat([0x00, 0xFF, 0x4B, 0x41], Ascii("xxThmb"), new byte[10], png, Ascii("tail"));
        Assert.Equal(png, AffinityParser.ExtractThumbnail(new MemoryStream(file)));
    }

    /// <summary>A .blend: header, a REND block, then a TEST block with a 3x2 image stored bottom-up.</summary>
    static byte[] Blend(byte[] rend)
    {
        // Each block has a 24-byte header: a 4-byte code, a 32-bit little-endian length and 16
        // zero bytes.
        byte[] Block(string code, byte[] data) => Cat(Ascii(code), Le32(data.Length), new byte[16], data);
        var rows = Cat(Enumerable.Repeat((byte)0x10, 12).ToArray(), Enumerable.Repeat((byte)0x20, 12).ToArray());
        return Cat(Ascii("BLENDER-v300"), Block("REND", rend), Block("TEST", Cat(Le32(3), Le32(2), rows)), Block("ENDB", []));
    }

    [Theory]
    [InlineData("plain", 16)]
    [InlineData("gzip", 16)]
    [InlineData("zstd", 16)]
    [InlineData("zstd", 300_000)] // past the first window: the cut-off frame leads to the larger pass
    public void Blend_ThumbnailAsPng(string kind, int rendSize)
    {
        var raw = Blend(RandomBytes(rendSize));
        var file = kind switch
        {
            "gzip" => Gzip(raw),
            "zstd" => new ZstdSharp.Compressor().Wrap(raw).ToArray(),
            _ => raw,
        };
        var png = BlendParser.ExtractThumbnail(new MemoryStream(file))!;

        Assert.Equal(3, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(2, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        // IDAT starts at 33: filter byte, then the top row, which is the last source row.
        var pixels = new MemoryStream();
        // The IDAT data starts at 41, after the 4-byte length at 33 and the 4-byte chunk type.
        new ZLibStream(new MemoryStream(png, 41, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(33))), CompressionMode.Decompress).CopyTo(pixels);
        Assert.Equal(Cat([0], Enumerable.Repeat((byte)0x20, 12).ToArray(), [0], Enumerable.Repeat((byte)0x10, 12).ToArray()), pixels.ToArray());
    }

    [Fact]
    public void Zstd_CutOffFrame_GivesWhatWasDecoded()
    {
        var raw = RandomBytes(300_000);
        // Only the first 200 000 compressed bytes are kept. Random data hardly compresses, so they
        // decode to fewer than 200 000 bytes, and what comes back must be an exact prefix of raw.
        var part = ZstdDecoder.Decompress(new ZstdSharp.Compressor().Wrap(raw)[..200_000].ToArray(), 400_000);
        Assert.InRange(part.Length, 1, 199_999);
        Assert.Equal(raw[..part.Length], part);
    }

    static byte[] Gzip(byte[] raw)
    {
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(raw);
        return ms.ToArray();
    }

    /// <summary>A .clip file: header, a Head chunk, the SQLite chunk and the footer chunk.</summary>
    static byte[] Clip(params (long W, long H, byte[] Image)[] rows)
    {
        var path = Path.GetTempFileName();
        // With Pooling=False the file is released when the connection is disposed, so it can be
        // read and deleted right after.
        using (var db = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            db.Open();
            var cmd = db.CreateCommand();
            // Declaring _PW_ID as INTEGER PRIMARY KEY makes it SQLite's rowid; the last test reads
            // it through that alias.
            cmd.CommandText = "CREATE TABLE CanvasPreview(_PW_ID INTEGER PRIMARY KEY, CanvasWidth INTEGER, CanvasHeight INTEGER, ImageData BLOB, UNIQUE (CanvasWidth, CanvasHeight))";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "INSERT INTO CanvasPreview(CanvasWidth, CanvasHeight, ImageData) VALUES ($w, $h, $d)";
            foreach (var (w, h, image) in rows)
            {
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("$w", w);
                cmd.Parameters.AddWithValue("$h", h);
                cmd.Parameters.AddWithValue("$d", image);
                cmd.ExecuteNonQuery();
            }
        }
        var sqlite = File.ReadAllBytes(path);
        File.Delete(path);
        byte[] Chunk(string type, byte[] data) => Cat(Ascii("CHNK" + type), Be64(data.Length), data);
        // The SQLi data starts at 96. Before it come 8 signature bytes, 16 zero bytes, the Head
        // chunk (a 16-byte header and 40 bytes) and the SQLi chunk's own 16-byte header.
        return Cat(Ascii("CSFCHUNK"), new byte[16], Chunk("Head", new byte[40]), Chunk("SQLi", sqlite), Chunk("Foot", []));
    }

    [Theory]
    [InlineData(1, 1)]
    [InlineData(200, 100)] // the preview blob spills onto overflow pages
    public void Clip_CanvasPreview(int w, int h)
    {
        var png = Png(w, h);
        // There are three rows, and the expected result is the 2000x1500 row's image, not the
        // image of the largest or the smallest canvas.
        var file = Clip((8000, 6000, Png(1, 1)), (2000, 1500, png), (20, 15, Png(1, 1)));
        Assert.Equal(png, ClipParser.ExtractPreview(new MemoryStream(file)));
    }

    [Fact]
    public void Sqlite_IntegerPrimaryKey_ReadsAsTheRowid()
    {
        // The SQLi chunk's data starts at 96; the 16-byte footer chunk follows it.
        var file = Clip((1, 1, [1]), (2, 2, [2]));
        // The length leaves out the 96 leading bytes and the 16-byte footer chunk, so SqliteReader
        // gets only the database bytes.
        var reader = SqliteReader.Open(new MemoryStream(file), 96, file.Length - 112)!;
        Assert.Equal([1L, 2L], reader.ReadTable("CanvasPreview", ["_PW_ID"])!.Select(row => (long)row["_PW_ID"]!));
    }
}
