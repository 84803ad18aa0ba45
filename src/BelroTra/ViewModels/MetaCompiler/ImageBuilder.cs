/*
 * Provides byte-writing helpers and a chunked, checksummed layout that image builders use to
 * serialize a controller's data into a buffer of a given capacity. Payloads are split into chunks
 * of at most 252 bytes, each followed by a 4-byte CRC32C suffix. IndexedContentBuilder reserves
 * zeroed header chunks at the front of a buffer for an object table of (id, length) records. It
 * appends each item's chunked content after those headers, and Finalize marks and checksums the
 * last header before returning the used bytes.
 */
using LiteDB;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers;
using Scripting.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelroTra.ViewModels.MetaCompiler;

internal abstract class ImageBuilder
{
    private const int MaxChunkSize = 252;
    private const int ChecksumSize = 4;
    /// <summary>
    /// A full chunk plus its checksum is 256 bytes, which is also the size of every header chunk.
    /// </summary>
    private const int MaxChunkPlusChecksumSize = MaxChunkSize + ChecksumSize;

    protected readonly ControllerBinary binary_;
    protected readonly GlobalTable globalTable_;
    protected readonly ControllerTable controllerTable_;

    public abstract bool Build(int capacity, out ReadOnlyMemory<byte> image);

    protected ImageBuilder(ControllerBinary binary, ControllerTable controllerTable)
    {
        binary_ = binary;
        globalTable_ = controllerTable.GlobalTable;
        controllerTable_ = controllerTable;
    }

    public SolutionDocument Solution => binary_.Solution;

    public ControllerDocument Controller => binary_.Controller;

    /* Helpers */

    protected static int CopyTo(ushort value, Span<byte> dest)
    {
        // BitConverter writes the value in the machine's native byte order.
        var span = BitConverter.GetBytes(value);
        return CopyTo(span, dest);
    }

    protected static int CopyTo(int value, Span<byte> dest)
    {
        var span = BitConverter.GetBytes(value);
        return CopyTo(span, dest);
    }

    protected static int CopyTo(uint value, Span<byte> dest)
    {
        var span = BitConverter.GetBytes(value);
        return CopyTo(span, dest);
    }

    protected static int CopyTo(float value, Span<byte> dest)
    {
        var span = BitConverter.GetBytes(value);
        return CopyTo(span, dest);
    }

    protected static int CopyTo(double value, Span<byte> dest)
    {
        // Doubles are narrowed to a 4-byte float, so any precision beyond float is lost.
        return CopyTo((float)value, dest);
    }

    protected static int CopyTo(string str, Span<byte> dest, bool pad = false)
    {
        var span = Encoding.UTF8.GetBytes(str);
        
        var len = span.Length;
        // Room is always required for a terminating zero, even when padding; for example, "abc"
        // needs a destination of at least 4 bytes.
        if (len + 1 > dest.Length)
        {
            throw new ArgumentOutOfRangeException();
        }

        span.CopyTo(dest);
        if (pad)
        {
            // When padding, the rest of dest is zeroed and the full destination length counts as
            // written.
            dest.Slice(len, dest.Length - len).Fill(0);
            return dest.Length;
        }
        else
        {
            // Otherwise a single zero terminator follows the text, and the returned count includes
            // it.
            dest[len] = 0;
            return len + 1;
        }
    }

    protected static int CopyTo(ReadOnlySpan<byte> sequence, Span<byte> dest)
    {
        var length = sequence.Length;
        if (length > dest.Length)
        {
            throw new ArgumentOutOfRangeException();
        }
        
        sequence.CopyTo(dest);
        return length;
    }

    protected static int ChunkedLength(int length)
    {
        // Rounds up to whole chunks: 600 bytes gives (600 + 251) / 252 = 3 chunks, so 600 + 12 =
        // 612; a length of 0 gives 0.
        var numberOfChunks = (length + (MaxChunkSize - 1)) / MaxChunkSize;
        return length + (numberOfChunks * ChecksumSize);
    }

    protected static int ChunkAndCopyTo(ReadOnlySpan<byte> sequence, Span<byte> dest)
    {
        // The full chunked size is checked first, so nothing is written when dest is too small.
        if (ChunkedLength(sequence.Length) > dest.Length)
        {
            throw new ArgumentOutOfRangeException();
        }

        int offset = 0, length = 0;
        // offset tracks the source and length tracks the destination, which runs 4 bytes further
        // ahead per chunk because of the checksums.
        for (var count = sequence.Length; count > 0;)
        {
            var chunkSize = Math.Min(count, MaxChunkSize);
            count -= chunkSize;

            var chunk = sequence.Slice(offset, chunkSize);
            chunk.CopyTo(dest.Slice(length, dest.Length - length));

            offset += chunkSize;
            length += chunkSize;

            // The checksum covers exactly this chunk and is written immediately after it.
            var checksum = CRC32C.Compute(chunk).AsSuffix();
            checksum.CopyTo(dest.Slice(length, dest.Length - length));

            length += checksum.Length;
        }
        return length;
    }

    protected class IndexedContentBuilder
    {
        private const int HeaderChunkSize = MaxChunkPlusChecksumSize;
        private const int ObjectTableRecordSize = 8;
        /// <summary>
        /// The first 8-byte slot of each header holds the chunk's content offset and a flag word,
        /// leaving (252 - 8) / 8 = 30 record slots per header chunk.
        /// </summary>
        private const int ObjectTableRecordsPerChunk = (MaxChunkSize - ObjectTableRecordSize) / ObjectTableRecordSize;

        private readonly Memory<byte> buffer_;
        private readonly int itemCapacity_;
        private int itemCount_;
        private int contentOffset_;

        public IndexedContentBuilder(Memory<byte> buffer, int itemCapacity)
        {
            buffer_ = buffer;
            itemCapacity_ = itemCapacity;

            // Chunked objects need to be split by chunk on read, and each
            // chunk is checksummed.

            var headerReservedLength = ((itemCapacity + (ObjectTableRecordsPerChunk - 1)) / ObjectTableRecordsPerChunk) * HeaderChunkSize;
            {
                itemCount_ = 0;
                // Content starts right after all reserved headers; for example, a capacity of 45
                // items needs (45 + 29) / 30 = 2 headers, so content begins at byte 512. Headers
                // reserved beyond the last one used stay zero and are still part of the returned
                // image.
                contentOffset_ = headerReservedLength;

                var span = buffer_.Span;
                // Zeroing makes unused record slots and the flag word read as zero.
                span.Slice(0, headerReservedLength).Fill(0);
            }
        }

        public ReadOnlyMemory<byte> Finalize()
        {
            // With no items, no header is flagged or checksummed and an empty image comes back.
            if (itemCount_ == 0)
            {
                return Array.Empty<byte>();
            }

            // Flag the last header.
            var lastHeaderIndex = (itemCount_ - 1) / ObjectTableRecordsPerChunk;
            // For example, 45 items give a last header index of 44 / 30 = 1, so that header starts
            // at byte 256.
            var headerChunk = buffer_.Span.Slice(lastHeaderIndex * HeaderChunkSize, HeaderChunkSize);

            // Writes 1 << 15 into the 4-byte word that follows the header's content offset.
            ImageBuilder.CopyTo((uint)1 << 15, headerChunk.Slice(sizeof(int), headerChunk.Length - sizeof(int)));

            // Checksum the last header.
            var headerLength = ImageBuilder.MaxChunkSize;
            // The checksum is always recomputed here: a partial header was never checksummed in
            // AddIndex, and a full header's checksum became stale once the flag was written.
            var headerChecksum = CRC32C.Compute(headerChunk.Slice(0, headerLength)).AsSuffix();

            ImageBuilder.CopyTo(headerChecksum, headerChunk.Slice(headerLength, headerChunk.Length - headerLength));

            // Return the used part of the buffer.
            return buffer_[0..contentOffset_];
        }

        /// <summary>
        /// Called after an item's content has been copied but before contentOffset_ advances, so a
        /// header's first record can store where its item starts.
        /// </summary>
        private void AddIndex(uint id, int length)
        {
            var headerIndex = itemCount_ / ObjectTableRecordsPerChunk;
            var headerChunk = buffer_.Span.Slice(headerIndex * HeaderChunkSize, HeaderChunkSize);

            var intraChunkIndex = itemCount_ % ObjectTableRecordsPerChunk;
            // A new header stores the start offset of its first item; later items in that chunk
            // follow back-to-back, so their positions follow from the recorded lengths.
            if (intraChunkIndex == 0)
            {
                ImageBuilder.CopyTo(contentOffset_, headerChunk);
                headerChunk.Slice(sizeof(int), headerChunk.Length - sizeof(int)).Fill(0);
            }

            // Record i sits at (i + 1) * 8, after the offset and flag slot; record 29 ends at byte
            // 248.
            var offset = (intraChunkIndex + 1) * IndexedContentBuilder.ObjectTableRecordSize;

            ImageBuilder.CopyTo(id, headerChunk.Slice(offset, headerChunk.Length - offset));
            // The stored length is the chunked length, which includes the checksums.
            ImageBuilder.CopyTo(length, headerChunk.Slice(offset + 4, headerChunk.Length - (offset + 4)));

            // A header is checksummed once its 30th record is written; the last header is left to
            // Finalize.
            if (intraChunkIndex == (IndexedContentBuilder.ObjectTableRecordsPerChunk - 1))
            {
                // Checksum a full header.
                var headerLength = ImageBuilder.MaxChunkSize;
                var headerChecksum = CRC32C.Compute(headerChunk.Slice(0, headerLength)).AsSuffix();

                ImageBuilder.CopyTo(headerChecksum, headerChunk.Slice(headerLength, headerChunk.Length - headerLength));
            }

            ++itemCount_;
        }

        public void AddContent(uint id, ReadOnlySpan<byte> content, bool excludeWhenEmpty = false)
        {
            // Capacity is checked before excludeWhenEmpty, so even an empty item throws when the
            // builder is full.
            if (itemCount_ == itemCapacity_)
            {
                throw new InvalidOperationException();
            }
            if (excludeWhenEmpty && content.Length == 0)
            {
                return;
            }

            // Empty content without exclusion still gets a record, with length 0 and no bytes. If
            // the buffer lacks room, ChunkAndCopyTo throws before any index is added.
            var length = ImageBuilder.ChunkAndCopyTo(content, buffer_[contentOffset_..].Span);
            AddIndex(id, length);

            contentOffset_ += length;
        }

        public void AddContent(uint id, string @string, bool excludeWhenEmpty = false)
        {
            if (itemCount_ == itemCapacity_)
            {
                throw new InvalidOperationException();
            }

            // The string is stored as UTF-8 with no terminator; its length comes from the record.
            var binary = Encoding.UTF8.GetBytes(@string);

            if (excludeWhenEmpty && binary.Length == 0)
            {
                return;
            }

            var length = ImageBuilder.ChunkAndCopyTo(binary, buffer_[contentOffset_..].Span);
            AddIndex(id, length);

            contentOffset_ += length;
        }
    }
}
