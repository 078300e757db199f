/*
 * Builds a TIC-80 cartridge, or dumps the chunk list of an existing one. With exactly one argument
 * it reads that file chunk by chunk to the end, printing the stream position after each chunk and
 * then every chunk's type and bank. Otherwise it joins all Lua files in the code folder and keeps
 * selected chunks from the .tic files in the assets folder. It writes those kept chunks to
 * tunnels.tic first and then the code, split into CODE chunks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ticifyCLI.tic80;

namespace ticifyCLI
{
    public static class Extensions
    {
        /// <summary>
        /// Yields (Length + size - 1) / size groups, which is the ceiling of Length / size. For
        /// example, 70000 bytes with size 65536 gives 2 groups of 65536 and 4464 bytes, and an
        /// empty array gives no groups.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Split<T>(this T[] arr, int size)
        {
            for (var i = 0; i < (arr.Length + size - 1) / size; i++)
            {
                yield return arr.Skip(i * size).Take(size);
            }
        }
    }
    class Program
    {
        const string assetsFolder   = "assets";
        const string codeFolder     = "code";
        static void Main(string[] args)
        {
            if (args.Count() == 1)
            {
                using (var binaryReader = new BinaryReader(File.OpenRead(args[0])))
                {
                    var chunks = new List<Chunk>();
                    // Each Chunk consumes its 4-byte header plus its payload, so the loop stops
                    // once the reader lands exactly on the end of the stream.
                    while (binaryReader.BaseStream.Position != binaryReader.BaseStream.Length)
                    {
                        Chunk chunk = new Chunk(binaryReader);
                        Console.WriteLine(binaryReader.BaseStream.Position);
                        chunks.Add(chunk);
                    }
                    foreach (var chunk in chunks)
                    {
                        Console.WriteLine(string.Format("{0} - {1}", chunk.Type, chunk.Bank));
                    }
                }
            }

            else
            {
                var binFiles = Directory.GetFiles(assetsFolder, "*.tic");
                var codeFiles = Directory.GetFiles(codeFolder, "*.lua");

                var mergeString = string.Empty;

                foreach (var code in codeFiles)
                {
                    // Files are concatenated in the order Directory.GetFiles returns them, with no
                    // separator between them.
                    mergeString += File.ReadAllText(code);
                }

                // Encoding.ASCII replaces any non-ASCII character with '?'.
                var codeBytes = Encoding.ASCII.GetBytes(mergeString);

                // Each piece holds at most TIC_BANK_SIZE bytes, which the Chunk constructor
                // accepts for CODE.
                var split = codeBytes.Split((int)Chunk.TIC_BANK_SIZE);

                // OpenWrite does not truncate an existing file, so deleting it first keeps stale
                // trailing bytes out of a shorter output.
                if (File.Exists("tunnels.tic")) File.Delete("tunnels.tic");
                using (var binaryWriter = new BinaryWriter(File.OpenWrite("tunnels.tic")))
                {
                    var chunks = new List<Chunk>();
                    foreach (var bin in binFiles)
                    {
                        using (var binaryReader = new BinaryReader(File.OpenRead(bin)))
                        {

                            var fileName = Path.GetFileName(bin);

                            // MUSIC.TIC - bank doesn't matter for music chunks or patterns chunks
                            if (fileName.Equals("music.tic"))
                            {
                                while (binaryReader.BaseStream.Position != binaryReader.BaseStream.Length)
                                {
                                    Chunk chunk = new Chunk(binaryReader);
                                    // Only these types are kept from music.tic, and their banks
                                    // stay as read from the file; every other type is dropped.
                                    switch (chunk.Type)
                                    {
                                        case ChunkType.SAMPLES:
                                        case ChunkType.WAVEFORM:
                                        case ChunkType.MUSIC:
                                        case ChunkType.PATTERNS:
                                        case ChunkType.DEFAULT:
                                            chunks.Add(chunk);
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                // Takes the file name's eleventh character and passes it to
                                // Convert.ToInt32, which yields the character's code. A name
                                // shorter than 11 characters throws IndexOutOfRangeException.
                                var bank = Convert.ToInt32(fileName[10]);
                                Console.WriteLine(bank);
                                while (binaryReader.BaseStream.Position != binaryReader.BaseStream.Length)
                                {
                                    // The initializer runs after the constructor has read the
                                    // header, so the bank from the file name replaces the bank
                                    // stored in the file.
                                    Chunk chunk = new Chunk(binaryReader)
                                    {
                                        Bank = (ChunkBank)bank
                                    };
                                    // Types not listed here, such as SCREEN or BINARY, match no
                                    // case and are silently dropped.
                                    switch (chunk.Type)
                                    {
                                        case ChunkType.TILES:
                                        case ChunkType.SPRITES:
                                        case ChunkType.MAP:
                                        // FLAGS chunks shouldn't need to exist bc they're part of SPRITE chunks. 
                                        case ChunkType.FLAGS:
                                        case ChunkType.PALETTE:
                                        case ChunkType.DEFAULT:
                                            chunks.Add(chunk);
                                            break;
                                        // COVER_DEPs are deprecated and skipped
                                        case ChunkType.COVER_DEP:
                                            break;
                                        // Code chunks come from the code folder and get written after this loop
                                        case ChunkType.CODE:
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    // Write out all non-code chunks
                    foreach (var chunk in chunks)
                    {
                        // All asset chunks are written in the order they were collected, before
                        // any code chunk.
                        chunk.Write(binaryWriter);
                    }

                    // Banks are assigned in descending order. With 3 pieces, the first piece
                    // written gets bank 2, the next bank 1 and the last bank 0.
                    var lastChunk = split.Count() - 1;
                    for (int i=0; i < split.Count(); i++)
                    {
                        var chunk = split.ElementAt(i);
                        var codeChunk = new Chunk(
                            (ChunkBank)lastChunk--,
                            ChunkType.CODE,
                            chunk.ToArray()
                        );
                        codeChunk.Write(binaryWriter);
                    }
                }
            }


        }
    }
}
