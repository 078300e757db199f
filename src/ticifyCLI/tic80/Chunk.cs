using System;
using System.IO;

namespace ticifyCLI.tic80
{
    /// <summary>
    /// Three bits, packed into the top of the chunk header byte.
    /// </summary>
    public enum ChunkBank : byte
    {
        BANK0 = 0b000,
        BANK1 = 0b001,
        BANK2 = 0b010,
        BANK3 = 0b011,
        BANK4 = 0b100,
        BANK5 = 0b101,
        BANK6 = 0b110,
        BANK7 = 0b111
    };

    /// <summary>
    /// Every value fits in the low five bits of the header byte; the largest is 0x13.
    /// </summary>
    public enum ChunkType : byte
    {
        // Cart chunks
        TILES = 0x01,
        SPRITES = 0x02,
        MAP = 0x04,
        CODE = 0x05,
        FLAGS = 0x06,
        SAMPLES = 0x09,
        WAVEFORM = 0x0A,
        PALETTE = 0x0C,
        MUSIC = 0x0E,
        PATTERNS = 0x0F,
        DEFAULT = 0x11,
        SCREEN = 0x12,
        BINARY = 0x13,

        // Deprecated chunks
        COVER_DEP = 0x03,
        PATTERNS_DEP = 0x0D,
        CODE_ZIP = 0x10
    };

    public class Chunk
    {
        public const byte TIC_BANKSIZE_BITS = 16;
        public const uint TIC_BANK_SIZE = (uint)1 << TIC_BANKSIZE_BITS;
        public ChunkBank Bank { get; set; }
        public ChunkType Type { get; set; }
        /// <summary>
        /// Derived from Data, so it always matches the payload length.
        /// </summary>
        public uint Size { get => (uint)Data.Length; }
        public byte[] Data { get; set; }
        public Chunk(ChunkBank bank, ChunkType type, byte[] data)
        {
            var size = (uint)data.Length;
            // Only CODE and BINARY may fill a whole bank, since their stored size 0 is read back
            // as 65536. Any other type of that size could not be written and read back.
            if (size > TIC_BANK_SIZE || (size == TIC_BANK_SIZE && (type != ChunkType.CODE && type != ChunkType.BINARY)))
            {
                throw new ArgumentOutOfRangeException("size", size, $"Chunk size larger than allowable for {type}-{bank}: {size}>={TIC_BANK_SIZE}.");
            }
            Bank = bank;
            Type = type;
            Data = data;
        }

        public Chunk(BinaryReader reader)
        {
            Read(reader);
        }

        public void Read(BinaryReader reader)
        {
            var chunkByte = reader.ReadByte();
            // Header byte: bits 7-5 hold the bank and bits 4-0 the type; e.g. 0xA5 is BANK5, CODE.
            Bank = (ChunkBank)(chunkByte >> 5);
            Type = (ChunkType)(chunkByte & 0b11111);
            // Size is a little-endian 16-bit value.
            uint size = reader.ReadUInt16();

            if (size == 0 && ((Type == ChunkType.CODE) || (Type == ChunkType.BINARY)))
            {
                size = TIC_BANK_SIZE;
            }

            // Skips the reserved fourth header byte.
            reader.BaseStream.Position += 1;
            // At end of stream ReadBytes returns fewer bytes than asked instead of throwing.
            Data = reader.ReadBytes((int)size);
        }

        public void Write(BinaryWriter writer)
        {
            // Chunks are written by first setting the "bank" bits and the "type" bits to a value in the range 0x00-0xFF
            var packAssetByte = (byte)((byte)Bank << 5 | (byte)Type);

            // We then cast the size of the chunk into a short. This means the maximum chunk size is 0xFFFF, but also
            // chunks must always be 0x10000 bytes or less.
            var asset_length = (ushort)(Size == TIC_BANK_SIZE ? 0 : Size);

            // Write the packaged chunk information to the data file. The next byte is always 0 according to the format
            // specifications.
            writer.Write(packAssetByte);
            // BinaryWriter writes the ushort little-endian, matching Read.
            writer.Write(asset_length);
            writer.Write((byte)0);

            // Finally, we write out the chunk's payload.
            writer.Write(Data);
        }
    }
}
