/*
 * Serializes a controller's pages into an indexed image with one item per page, keyed by page id,
 * whose content is a run of 20-byte button records. Each record places the button id at byte 0 and
 * a type code at byte 4. An optional enable condition (mode at byte 5, property id at byte 8,
 * state id at byte 12) follows, and the id of the property the button acts on sits at byte 16;
 * absent values are written as zero.
 */
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers;
using Scripting.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BelroTra.ViewModels.MetaCompiler;

internal class PageImageBuilder : ImageBuilder
{
    public PageImageBuilder(ControllerBinary binary, ControllerTable controllerTable)
        : base(binary, controllerTable)
    { }

    public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
    {
        var pages = Controller.PageContainer.Pages;

        // Headers are sized for exactly one item per page. A capacity too small for the headers or
        // the content makes the builder throw, because Build itself only ever returns true.
        var builder = new IndexedContentBuilder(new byte[capacity], pages.Count);
        foreach (var page in pages)
        {
            var (id, content) = BuildPageRecord(page);
            builder.AddContent(id, content.Span);
        }

        image = builder.Finalize();
        return true;
    }

    private static (uint id, ReadOnlyMemory<byte> content) BuildPageRecord(PageDocument page)
    {
        const int ButtonRecordSize = 20;

        var pageId = ControllerTable.GetPageId(page);
        var buttons = page.Buttons;

        // For example, 3 buttons give 60 bytes, which are stored as one chunk plus a checksum, 64
        // bytes in all.
        var content = new byte[buttons.Count * ButtonRecordSize];
        for (int i = 0; i < buttons.Count; ++i)
        {
            var button = BuildButtonRecord(buttons[i], pageId);
            button.CopyTo(content.AsMemory()[(i * ButtonRecordSize)..]);
        }

        return (pageId, content);
    }

    private static ReadOnlyMemory<byte> BuildButtonRecord(ButtonDocument button, uint pageId)
    {
        byte[] content = new byte[20];
        var span = content.AsSpan();

        var buttonId = ControllerTable.GetButtonId(button, pageId);
        CopyTo(buttonId, span[0..]);

        // Type codes are not contiguous, and any button type not listed throws
        // NotImplementedException.
        span[4] = button.Type switch
        {
            ButtonType.Basic       => 0,
            ButtonType.MultiLevel  => 1,
            ButtonType.Action      => 2,
            ButtonType.MultiAction => 3,
            ButtonType.Toggle      => 4,
            ButtonType.Radio       => 5,
            ButtonType.HalfSpin    => 6,
            ButtonType.SwitchPage  => 8,

            ButtonType.BasicRotary   => 32,
            ButtonType.ControlRotary => 36,

            _ => throw new NotImplementedException(),
        };

        var enableExpression = button.EnableExpression;
        {
            var expressionProperty = enableExpression?.Property;
            var state = enableExpression?.State;

            // A condition is written only when both a property and a state are set: byte 5 is 1
            // for a plain condition and 3 when inverted, and bytes 6 and 7 are zeroed.
            if (expressionProperty is not null && state is not null)
            {
                span[5] = !enableExpression.InvertExpression ? (byte)1 : (byte)3;
                CopyTo((ushort)0, span[6..]);

                var propertyId = ControllerTable.GetPropertyId(expressionProperty);
                CopyTo(propertyId, span[8..]);

                var stateId = ControllerTable.GetStateId(state);
                CopyTo(stateId, span[12..]);
            }
            else
            {
                // Without a condition, bytes 5 through 15 are all zero.
                span[5] = 0;

                CopyTo((ushort)0, span[6..]);
                CopyTo(0, span[8..]);
                CopyTo(0, span[12..]);
            }
        }

        // Only these four button kinds carry a target property; every other kind leaves bytes 16
        // through 19 zero.
        var property = button switch
        {
            MultipleStateButton multiState    => multiState.GetProperty(),
            RadioButton radio                 => radio.GetProperty(),
            HalfSpinButton halfSpin           => halfSpin.GetProperty(),
            ControlRotaryButton controlRotary => controlRotary.GetProperty(),
            _ => null,
        };
        if (property is not null)
        {
            // The property the button manipulates.

            var propertyId = ControllerTable.GetPropertyId(property);
            CopyTo(propertyId, span[16..]);
        }
        else
        {
            CopyTo(0, span[16..]);
        }

        return content;
    }
}
