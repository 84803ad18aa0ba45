/*
 * Holds one binary image per controller channel and fills them from the controller's documents.
 * The constructor sizes the image array from the model's channel count and seeds every slot with
 * an empty array. Build then creates a shared GlobalTable, builds a ControllerTable for each other
 * controller in the solution and one for this controller, and runs a channel-specific ImageBuilder
 * for each channel number that has one. Export writes the images to a file, and GetChannelImage
 * hands them out by 1-based channel number.
 */
using System;
using System.IO;
using System.Linq;
using Scripting.Controllers;
using BelroTra.ViewModels.Controllers;


namespace BelroTra.ViewModels.MetaCompiler;

class ControllerBinary
{
    /// <summary>
    /// Channel numbers are 1-based. Numbers 10 and 11 have no builder, nor do numbers above 13, so
    /// those images stay empty.
    /// </summary>
    private const int ConfigurationChannel = 1;
    private const int EventHandlerChannel = 2;
    private const int PageChannel = 3;
    private const int ButtonChannel = 4;
    private const int VisualStateChannel = 5;
    private const int PropertyChannel = 6;
    private const int PropertyStatesChannel = 7;
    private const int DeviceControlChannel = 8;
    private const int DeviceFeedbackChannel = 9;
    private const int SmallStringChannel = 12;
    private const int LargeStringChannel = 13;

    private readonly ReadOnlyMemory<byte>[] images_;

    public SolutionDocument Solution => Controller.Solution;

    public ControllerDocument Controller { get; }

    public string UniqueID { get; }

    public int NumberChannels
    {
        get { return images_.Length; }
    }

    public ControllerBinary(ControllerDocument controller, PhysicalController physicalController = null)
    {
        Controller = controller;
        UniqueID = physicalController?.UniqueID;

        var controllerDesc = controller.ControllerDesc;
        int numberChannels = controllerDesc.ChannelCount;

        images_ = new ReadOnlyMemory<byte>[numberChannels];
        for (int index = 0; index < images_.Length; ++index)
        {
            // Empty rather than default images let GetChannelImage and Export treat unbuilt
            // channels as zero-length.
            images_[index] = Array.Empty<byte>();
        }
    }

    public bool Build()
    {
        // First build the global string and property tables
        var globalTable = new GlobalTable(Solution);

        // Add the devices for the other controllers first
        var devices = Solution.Controllers;
        foreach (var controller in devices.Where(c => c != Controller))
        {
            var deviceTable = new ControllerTable(globalTable, controller, false);
            deviceTable.Build();
        }

        var controllerTable = new ControllerTable(globalTable, Controller, true);
        controllerTable.Build();

        // Finally begin building the binary
        var controllerDesc = Controller.ControllerDesc;
        int numberChannels = images_.Length;
        bool result = true;
        // A failing builder marks the result false, but later channels are still built.
        for (int channel = 0; channel < numberChannels; ++channel)
        {
            var channelNumber = channel + 1;
            var builder = channelNumber switch
            {
                ConfigurationChannel => new ConfigurationImageBuilder(this, controllerTable),
                EventHandlerChannel => new EventHandlerImageBuilder(this, controllerTable),
                PageChannel => new PageImageBuilder(this, controllerTable),
                ButtonChannel => new ButtonImageBuilder(this, controllerTable),
                VisualStateChannel => new VisualStateImageBuilder(this, controllerTable),
                PropertyChannel => new PropertyImageBuilder(this, controllerTable),
                PropertyStatesChannel => new PropertyStatesImageBuilder(this, controllerTable),
                DeviceControlChannel => new DeviceControlImageBuilder(this, controllerTable),
                DeviceFeedbackChannel => new DeviceFeedbackImageBuilder(this, controllerTable),
                SmallStringChannel => new SmallStringImageBuilder(this, controllerTable),
                LargeStringChannel => new LargeStringImageBuilder(this, controllerTable),
                _ => default(ImageBuilder)
            };

            if (builder is not null)
            {
                // Each builder gets its own channel's capacity from the model and writes straight
                // into images_ through the out argument.
                var capacity = controllerDesc.GetChannelCapacity(channelNumber);
                if (!builder.Build(capacity, out images_[channel]))
                {
                    result = false;
                }
            }
        }
        return result;
    }

    public ReadOnlyMemory<byte> GetChannelImage(int channel)
    {
        // Channel 1 maps to images_[0]; 0 or anything past the channel count throws.
        if (channel < 1 || channel > images_.Length)
        {
            throw new ArgumentOutOfRangeException();
        }
        return images_[channel - 1];
    }

    internal void Export(string path)
    {
        // FileMode.Create overwrites an existing file. Header: a uint marker, the UTF-8 model name
        // length as a 4-byte int, then its bytes.
        using var writer = new BinaryWriter(File.Open(path, FileMode.Create));
        var model = Controller.ControllerDesc.Model;
        var encodedModelName = System.Text.Encoding.UTF8.GetBytes(model);
        writer.Write(uint.MaxValue);  // Reserved so we can tell it from a V4 export, if need be
        writer.Write(encodedModelName.Length);
        writer.Write(encodedModelName);
        int numberChannels = images_.Length;
        for (int ichan = 0; ichan < numberChannels; ++ichan)
        {
            var channel = ichan + 1;
            var image = images_[ichan];
            // Empty channels are skipped, so each entry carries its own channel number, then the
            // length and data; a reader cannot rely on position.
            if (image.Length != 0)
            {
                writer.Write(channel);
                writer.Write(image.Length);
                writer.Write(image.Span);
            }
        }
    }
}
