/*
 * Describes each supported controller model as an immutable record of hardware traits: family,
 * buttons, rotary, I/O ports, serial devices, Ethernet and per-channel capacity. Create maps an
 * exact model string to a preset descriptor or to null, and CreateEx turns that null into an
 * exception. Every preset shares one 16-entry capacity table, which callers read through
 * GetChannelCapacity using 1-based channel numbers.
 */
using System;
using System.Collections.Generic;

namespace Scripting.Controllers
{
    /// <summary>
    /// Record equality compares every field, including the private capacity list by reference;
    /// presets share one array, so two descriptors built from the same model compare equal.
    /// </summary>
    sealed record ControllerDesc
    {
        /// <summary>
        /// Every capacity is a whole multiple of this 65536 unit.
        /// </summary>
        const int BlockSize = 65536;
        /// <summary>
        /// Index 0 is channel 1. Channels 1-12 hold one block (65536) each, channels 13 and 14 hold
        /// 4 blocks (262144), channel 15 holds 32 (2097152) and channel 16 holds 11 (720896). The
        /// length, 16, is what every preset reports as ChannelCount.
        /// </summary>
        static readonly int[] KCChannelCapacities = { BlockSize*1, BlockSize*1, BlockSize*1, BlockSize*1, //  1-4
                                   BlockSize*1, BlockSize*1, BlockSize*1, BlockSize*1, //  5-8
                                   BlockSize*1, BlockSize*1, BlockSize*1, BlockSize*1, //  9-12
                                   BlockSize*4, BlockSize*4, BlockSize*32, BlockSize*11 }; // 13-16
        /// <summary>
        /// These are the same array as the KC table, not copies, so all families report identical
        /// capacities and a write to one would show in all.
        /// </summary>
        static readonly int[] KCSChannelCapacities = KCChannelCapacities;
        static readonly int[] KDChannelCapacities = KCChannelCapacities;
        /// <summary>
        /// Static initializers run in textual order, so this must stay below the capacity arrays;
        /// above them, Create would read a null array and .Length would throw during type
        /// initialization. KC8V has an arm in Create, so the result is not null here.
        /// </summary>
        public static readonly ControllerDesc Designer = ControllerDesc.Create("KC8V");
        /// <summary>
        /// Matching is exact and case-sensitive; an unknown, differently cased or null string falls
        /// to the discard arm and yields null. Title always copies Model, and only KCX and KCSX set
        /// IsGenericModel. Unlisted init properties keep their defaults, so Rotary and Ethernet are
        /// false unless set.
        /// </summary>
        public static ControllerDesc? Create(string model) =>
            model switch {
                "KCX" => new ControllerDesc { Model = model, IsGenericModel = true, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 8, IOPortCount = 4, SerialDeviceCount = 6,},
                "KC4" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 4, IOPortCount = 4, SerialDeviceCount = 6,},
                "KC4E" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 4, IOPortCount = 4, SerialDeviceCount = 6, Ethernet = true,},
                "KC4V" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 4, Rotary = true, IOPortCount = 4, SerialDeviceCount = 6,},
                "KC4VE" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 4, Rotary = true, IOPortCount = 4, SerialDeviceCount = 6, Ethernet = true,},
                "KC6" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 6, IOPortCount = 4, SerialDeviceCount = 6,},
                "KC6E" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 6, IOPortCount = 4, SerialDeviceCount = 6, Ethernet = true,},
                "KC6V" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 6, Rotary = true, IOPortCount = 4, SerialDeviceCount = 6,},
                "KC6VE" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 6, Rotary = true, IOPortCount = 4, SerialDeviceCount = 6, Ethernet = true,},
                "KC8V" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 8, Rotary = true, IOPortCount = 4, SerialDeviceCount = 6,},
                "KC8VE" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KC,
                    ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    ButtonCount = 8, Rotary = true, IOPortCount = 4, SerialDeviceCount = 6, Ethernet = true,},
                "KC10" => new ControllerDesc { Model = model, Title = model, ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities, Family = ControllerFamily.KC,
                    ButtonCount = 10, IOPortCount = 4, SerialDeviceCount = 6,},
                "KC10E" => new ControllerDesc { Model = model, Title = model, ChannelCount = KCChannelCapacities.Length, ChannelCapacities = KCChannelCapacities,
                    Family = ControllerFamily.KC, ButtonCount = 10, IOPortCount = 4, SerialDeviceCount = 6, Ethernet = true,},

                "KCSX" => new ControllerDesc { Model = model, IsGenericModel = true, Title = model, Family = ControllerFamily.KCS,
                    ChannelCount = KCSChannelCapacities.Length, ChannelCapacities = KCSChannelCapacities,
                    ButtonCount = 4, IOPortCount = 4, SerialDeviceCount = 4,},
                "KCS4" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KCS,
                    ChannelCount = KCSChannelCapacities.Length, ChannelCapacities = KCSChannelCapacities,
                    ButtonCount = 4, IOPortCount = 4, SerialDeviceCount = 4,},
                "KCS4V" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KCS,
                    ChannelCount = KCSChannelCapacities.Length, ChannelCapacities = KCSChannelCapacities,
                    ButtonCount = 4, Rotary = true, IOPortCount = 4, SerialDeviceCount = 4,},
                "KCS6" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KCS,
                    ChannelCount = KCSChannelCapacities.Length, ChannelCapacities = KCSChannelCapacities,
                    ButtonCount = 6, IOPortCount = 4, SerialDeviceCount = 4,},
                "KCS6V" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KCS,
                    ChannelCount = KCSChannelCapacities.Length, ChannelCapacities = KCSChannelCapacities,
                    ButtonCount = 6, Rotary = true, IOPortCount = 4, SerialDeviceCount = 4,},
                "KCS8" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KCS,
                    ChannelCount = KCSChannelCapacities.Length, ChannelCapacities = KCSChannelCapacities,
                    ButtonCount = 8, IOPortCount = 4, SerialDeviceCount = 4,},

                "KD8" => new ControllerDesc { Model = model, Title = model, Family = ControllerFamily.KD,
                    ChannelCount = KDChannelCapacities.Length, ChannelCapacities = KDChannelCapacities,
                    ButtonCount = 8, IOPortCount = 4, SerialDeviceCount = 0,},

                _ => null,
            };
        /// <summary>
        /// Use where an unknown model is an error: instead of returning null it throws
        /// ArgumentException naming the model parameter.
        /// </summary>
        public static ControllerDesc CreateEx(string model) =>
            Create(model) ?? throw new ArgumentException("Unknown model", nameof(model));

        /// <summary>
        /// Private, so descriptors are built only inside this record and get their values from the
        /// presets in Create.
        /// </summary>
        ControllerDesc() {  }
        public string Model { get; init; }
        public bool IsGenericModel { get; init; }
        public string Title { get; init; }
        public ControllerFamily Family { get; init; }
        public int ChannelCount { get; init; }
        /// <summary>
        /// Hidden so callers go through GetChannelCapacity, which puts 1-based channel numbers in
        /// front of the 0-based list.
        /// </summary>
        private IReadOnlyList<int> ChannelCapacities { get; init; }
        /// <summary>
        /// Channel 1 reads index 0 (65536) and channel 15 reads index 14 (2097152). Channel 0, or
        /// any channel above ChannelCount, falls outside the list and the indexer throws.
        /// </summary>
        public int GetChannelCapacity(int channel) => ChannelCapacities[channel - 1];
        public int ButtonCount { get; init; }
        public bool Rotary { get; init; }
        public int IOPortCount { get; init; }
        public int SerialDeviceCount { get; init; }
        public bool Ethernet { get; init; }
    }
}
