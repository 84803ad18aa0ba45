/*
 * Checks the byte layout of ImageBuilder's indexed container, and that controller table ids match
 * those of the script compiler. Items pass through ContainerBuilder.Build into a finished image.
 * Its header words are read little-endian with Word, and AssertChunkCrc checks the CRC32C that
 * follows each 252-byte chunk. The id test calls LuaCompiler's private static id methods by
 * reflection and compares their results with ControllerTable's public ones.
 */
using System.Buffers.Binary;
using System.Reflection;
using BelroTra.ViewModels.MetaCompiler;
using Scripting.Compiler;
using Scripting.Utilities;
using Xunit;

namespace BelroTra.Tests;

/// <summary>
/// A builder of the test's own, only to reach ImageBuilder's indexed container; it is never built.
/// </summary>
sealed class ContainerBuilder : ImageBuilder
{
    ContainerBuilder() : base(null!, null!) { }

    public override bool Build(int capacity, out ReadOnlyMemory<byte> image) => throw new NotSupportedException();

    public static byte[] Build(int itemCapacity, params byte[][] items)
    {
        var builder = new IndexedContentBuilder(new byte[16384], itemCapacity);
        // Each item gets the id 100 plus its index, so the first item is 100 and the thirty-first
        // is 130.
        for (var i = 0; i < items.Length; i++)
            builder.AddContent((uint)(100 + i), items[i]);
        // The image is copied out of Finalize's result; with no items it is empty, as the second
        // test checks.
        return builder.Finalize().ToArray();
    }

    public static void AddBeyondCapacity()
    {
        // With room for one item, the empty string marked excludeWhenEmpty is followed by two
        // non-empty items, and the test expects this sequence to throw InvalidOperationException.
        var builder = new IndexedContentBuilder(new byte[1024], 1);
        builder.AddContent(1, "", excludeWhenEmpty: true);
        builder.AddContent(2, "A");
        builder.AddContent(3, "B");
    }
}

public class MetaCompilerTests
{
    static uint Word(byte[] image, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(offset));

    /// <summary>
    /// Compares the CRC32C of the chunk's bytes, in AsSuffix form, with the four bytes directly
    /// after the chunk.
    /// </summary>
    static void AssertChunkCrc(byte[] image, int offset, int length) =>
        Assert.Equal(CRC32C.Compute(image.AsSpan(offset, length)).AsSuffix(), image[(offset + length)..(offset + length + 4)]);

    [Fact]
    public void TheContainerIndexesChunkedContentBehindItsHeaders()
    {
        // 300 bytes overflow one 252-byte payload: 252 plus 48, each closed by a 4-byte CRC, give
        // the 308 bytes recorded as item 100's length.
        var big = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        var items = Enumerable.Repeat(new byte[] { 7 }, 30).Prepend(big).ToArray();
        var image = ContainerBuilder.Build(31, items);

        // 31 items need two header chunks; the content starts behind them.
        Assert.Equal(512 + 308 + 30 * 5, image.Length);
        // A header starts with the offset of its first item's content (512) and a flag word (0,
        // not last), followed by an id and length pair for each item.
        Assert.Equal(512u, Word(image, 0));
        Assert.Equal(0u, Word(image, 4));
        Assert.Equal((100u, 308u), (Word(image, 8), Word(image, 12)));
        Assert.Equal((101u, 5u), (Word(image, 16), Word(image, 20)));
        // A header holds 8 leading bytes plus 8 per item within its 252 bytes: 8 + 30 * 8 = 248,
        // so 30 items fit and item 130 spills into the second header.
        AssertChunkCrc(image, 0, 252);

        // The second header starts with its first item's offset and is flagged as the last.
        Assert.Equal(512u + 308 + 29 * 5, Word(image, 256));
        Assert.Equal(1u << 15, Word(image, 260));
        Assert.Equal((130u, 5u), (Word(image, 264), Word(image, 268)));
        AssertChunkCrc(image, 256, 252);

        // 300 bytes are two chunks, each with the CRC of its own bytes.
        Assert.Equal(big[..252], image[512..764]);
        AssertChunkCrc(image, 512, 252);
        AssertChunkCrc(image, 768, 48);
    }

    [Fact]
    public void AFullLastHeaderIsFlaggedAndChecksummedAgain()
    {
        // Thirty 2-byte items fill the single header exactly, so it is both first and last: its
        // flag is set and its CRC still matches; each item takes 2 + 4 = 6 bytes.
        var image = ContainerBuilder.Build(30, Enumerable.Repeat(new byte[] { 1, 2 }, 30).ToArray());
        Assert.Equal(256 + 30 * 6, image.Length);
        Assert.Equal(1u << 15, Word(image, 4));
        AssertChunkCrc(image, 0, 252);
        Assert.Empty(ContainerBuilder.Build(4));
        Assert.Throws<InvalidOperationException>(ContainerBuilder.AddBeyondCapacity);
    }

    [Fact]
    public void ControllerTableIdsEqualTheCompilersForTheSameNames()
    {
        // Calls a private static LuaCompiler method by name through reflection and unboxes its
        // result to uint.
        static uint Compiler(string method, params object[] args) =>
            (uint)typeof(LuaCompiler).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

        var element = new FakeElement(new FakeNode("Amp"), "Volume");
        Assert.Equal(Compiler("GetPropertyId", "Amp", "Volume"), ControllerTable.GetPropertyId(element));
        Assert.Equal(Compiler("GetActionId", "Amp", "Volume"), ControllerTable.GetActionId(element));
        Assert.Equal(Compiler("GetActionControlId", "Amp", "Volume"), ControllerTable.GetActionControlId(element));
        Assert.Equal(Compiler("GetStateId", "On"), ControllerTable.GetStateId("On"));
        Assert.NotEqual(ControllerTable.GetPropertyId(element), ControllerTable.GetActionId(element));
    }
}
