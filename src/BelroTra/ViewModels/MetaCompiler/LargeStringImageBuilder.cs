/*
 * Image builder that always reports success with an empty image, whatever capacity it is given.
 */
using System;

namespace BelroTra.ViewModels.MetaCompiler;

internal class LargeStringImageBuilder : ImageBuilder
{
    public LargeStringImageBuilder(ControllerBinary binary, ControllerTable controllerTable)
        : base(binary, controllerTable)
    { }

    public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
    {
        image = ReadOnlyMemory<byte>.Empty;
        return true;
    }
}
