/*
 * Runs the CLI's entry point end to end inside a fresh temporary working folder. With no
 * arguments, Main builds tunnels.tic from cart files under assets and Lua files under code; with a
 * cart path, it prints that cart's chunk layout. The helpers write and read carts as back-to-back
 * chunks, so each test can create its input files, run Main with console output captured, then
 * parse the result. The last test checks chunk encoding directly, without Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ticifyCLI.tic80;
using Xunit;

namespace ticifyCLI.Tests
{
    // Main uses the current directory and Console, which are process-wide: every test that calls it stays in this class.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// This is captured before the constructor switches folders, so Dispose can restore it.
        /// xUnit makes a new instance for each test, so each test gets its own random folder.
        /// </summary>
        readonly string previousFolder = Directory.GetCurrentDirectory();
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "assets"));
            Directory.CreateDirectory(Path.Combine(folder, "code"));
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(folder, true);
        }

        static string RunMain(params string[] args)
        {
            var previousOut = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The args array is wrapped in an object[] so reflection passes it as Main's
                // single string[] parameter instead of spreading it into separate arguments.
                typeof(Chunk).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring in finally means later tests don't write into this test's writer, even
                // when Main throws.
                Console.SetOut(previousOut);
            }
            return output.ToString();
        }

        static void WriteCart(string path, params Chunk[] chunks)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                foreach (var chunk in chunks)
                {
                    chunk.Write(writer);
                }
            }
        }

        static List<Chunk> ReadCart(string path)
        {
            var chunks = new List<Chunk>();
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // Each Chunk constructor consumes one whole chunk, so looping until the stream
                // ends yields every chunk in file order.
                while (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    chunks.Add(new Chunk(reader));
                }
            }
            return chunks;
        }

        static Chunk NewChunk(ChunkBank bank, ChunkType type, int size)
        {
            return new Chunk(bank, type, new byte[size]);
        }

        [Fact]
        public void BuildTakesSoundFromMusicAndGraphicsFromBankFilesAndJoinsCode()
        {
            // Only the sound chunks from music.tic should survive; its TILES chunk gives way to
            // the bank file's.
            WriteCart("assets/music.tic",
                NewChunk(ChunkBank.BANK0, ChunkType.SAMPLES, 2),
                NewChunk(ChunkBank.BANK0, ChunkType.WAVEFORM, 2),
                NewChunk(ChunkBank.BANK0, ChunkType.MUSIC, 2),
                NewChunk(ChunkBank.BANK0, ChunkType.PATTERNS, 2),
                NewChunk(ChunkBank.BANK0, ChunkType.TILES, 2));
            // The 3 in the file name sets the bank of the graphics chunks, and this file's
            // COVER_DEP and CODE chunks must not reach the output.
            WriteCart("assets/spritebank3.tic",
                NewChunk(ChunkBank.BANK0, ChunkType.TILES, 3),
                NewChunk(ChunkBank.BANK0, ChunkType.SPRITES, 3),
                NewChunk(ChunkBank.BANK0, ChunkType.COVER_DEP, 3),
                NewChunk(ChunkBank.BANK0, ChunkType.CODE, 3));
            File.WriteAllText("code/a.lua", "print(1)\n");
            File.WriteAllText("code/b.lua", "print(2)\n");

            RunMain();

            var chunks = ReadCart("tunnels.tic");
            var expected = new[]
            {
                "CODE - BANK0", "MUSIC - BANK0", "PATTERNS - BANK0", "SAMPLES - BANK0",
                "SPRITES - BANK3", "TILES - BANK3", "WAVEFORM - BANK0"
            };
            // Sorting ordinally makes the check ignore the order in which chunks are written.
            Assert.Equal(expected, chunks.Select(c => $"{c.Type} - {c.Bank}").OrderBy(s => s, StringComparer.Ordinal));
            var code = Encoding.ASCII.GetString(chunks.Single(c => c.Type == ChunkType.CODE).Data);
            Assert.Contains("print(1)\n", code);
            Assert.Contains("print(2)\n", code);
            // Two 9-character files give 18, so nothing is inserted between them and the bank
            // file's 3-byte CODE chunk is not used.
            Assert.Equal(18, code.Length);
        }

        [Fact]
        public void BuildCutsCodeOver64KiBIntoChunksFromTheHighestBankDown()
        {
            File.WriteAllText("code/a.lua", new string('a', 70000));

            RunMain();

            var chunks = ReadCart("tunnels.tic");
            // The 70000 bytes split into 65536 for BANK1, written first, and the remaining 4464
            // for BANK0. With no asset files present, only CODE chunks appear.
            Assert.Equal(new[] { ChunkBank.BANK1, ChunkBank.BANK0 }, chunks.Select(c => c.Bank));
            Assert.All(chunks, c => Assert.Equal(ChunkType.CODE, c.Type));
            Assert.Equal(new[] { 65536, 70000 - 65536 }, chunks.Select(c => c.Data.Length));
        }

        [Fact]
        public void BuildWritesCodeOfExactly64KiBAsOneChunk()
        {
            // This is the boundary case: 64 KiB still fits one chunk, so no second bank is used.
            File.WriteAllText("code/a.lua", new string('a', 65536));

            RunMain();

            var chunk = Assert.Single(ReadCart("tunnels.tic"));
            Assert.Equal(ChunkBank.BANK0, chunk.Bank);
            Assert.Equal(ChunkType.CODE, chunk.Type);
            Assert.Equal(65536, chunk.Data.Length);
        }

        [Fact]
        public void InspectPrintsPositionsThenTypeAndBankOfEachChunk()
        {
            WriteCart("cart.tic",
                NewChunk(ChunkBank.BANK0, ChunkType.TILES, 3),
                NewChunk(ChunkBank.BANK2, ChunkType.SPRITES, 5));

            var lines = RunMain("cart.tic").Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

            // Positions are stream offsets after each chunk, each with a 4-byte header: 4 + 3 = 7,
            // then 7 + 4 + 5 = 16.
            Assert.Equal(new[] { "7", "16", "TILES - BANK0", "SPRITES - BANK2" }, lines);
        }

        [Fact]
        public void ChunkSizeRules()
        {
            var stream = new MemoryStream();
            NewChunk(ChunkBank.BANK1, ChunkType.CODE, 65536).Write(new BinaryWriter(stream));
            var bytes = stream.ToArray();
            // The last three header bytes are zero for 65536 bytes of CODE, yet reading it back
            // still gives 65536 data bytes.
            Assert.Equal(new byte[] { 0x25, 0, 0, 0 }, bytes.Take(4));
            Assert.Equal(65536, new Chunk(new BinaryReader(new MemoryStream(bytes))).Data.Length);

            // Only CODE may hold 65536 bytes, and no chunk may hold more.
            Assert.Throws<ArgumentOutOfRangeException>(() => NewChunk(ChunkBank.BANK0, ChunkType.TILES, 65536));
            Assert.Throws<ArgumentOutOfRangeException>(() => NewChunk(ChunkBank.BANK0, ChunkType.CODE, 65537));
        }
    }
}
