/*
 * Value key for a device, made of one display name plus a port. The name has the layout
 * "Manufacturer Model [Variant]", with each outer part optional. Only the manufacturer and variant
 * lengths are stored, so all three parts are sliced back out of Name. The string properties return
 * pooled copies, while the Get methods return slices with no new string. Equality and hashing use
 * the name, both lengths and the port.
 */
using System;
using System.Text;
using CommunityToolkit.HighPerformance.Buffers;
using Scripting.Utilities;

namespace Scripting.DeviceDrivers;

internal readonly struct DeviceKey : IEquatable<DeviceKey>
{
    /// <summary>
    /// Replaces a null or empty name in the two-argument constructor only.
    /// </summary>
    private static readonly string FallbackName = "Unknown XYZ";

    private readonly short manufacturerLength_;
    private readonly short variantLength_;

    public string Name { get; }

    public PhysicalPort Port { get; }

    public string Model
    {
        get
        {
            if (manufacturerLength_ == 0 && variantLength_ == 0)
                return Name;

            // Skips the manufacturer plus its separating space. The length removes the variant and
            // its three extra chars " [" and "]". Example: "Acme TV100 [EU]" (length 15) with
            // lengths 4 and 2 gives index 5 and length 15-7-3 = 5, which is "TV100".
            var index = manufacturerLength_;
            if (manufacturerLength_ != 0)
                ++index;

            var length = Name.Length - (index + variantLength_);
            if (variantLength_ != 0)
                length -= 3;

            var modelMemory = Name.AsSpan(index, length);
            // Equal slices return the same pooled string instance rather than a new allocation
            // each call.
            return StringPool.Shared.GetOrAdd(modelMemory);
        }
    }

    /// <summary>
    /// Same slicing as Model, but returns a view into Name without creating a string.
    /// </summary>
    public ReadOnlyMemory<char> GetModel()
    {
        if (manufacturerLength_ == 0 && variantLength_ == 0)
            return Name.AsMemory();

        var index = manufacturerLength_;
        if (manufacturerLength_ != 0)
            ++index;

        var length = Name.Length - (index + variantLength_);
        if (variantLength_ != 0)
            length -= 3;

        return Name.AsMemory(index, length);
    }

    public string Manufacturer
    {
        get
        {
            if (manufacturerLength_ == 0)
                return string.Empty;

            var manufacturerMemory = Name.AsSpan(0, manufacturerLength_);
            return StringPool.Shared.GetOrAdd(manufacturerMemory);
        }
    }

    public ReadOnlyMemory<char> GetManufacturer()
    {
        if (manufacturerLength_ == 0)
            return ReadOnlyMemory<char>.Empty;

        return Name.AsMemory(0, manufacturerLength_);
    }

    public string Variant
    {
        get
        {
            if (variantLength_ == 0)
                return string.Empty;

            // The variant ends one char before the end, skipping the closing ']'. In "Acme TV100
            // [EU]" it starts at 15-(2+1) = 12, giving "EU".
            var variantMemory = Name.AsSpan(Name.Length - (variantLength_ + 1), variantLength_);
            return StringPool.Shared.GetOrAdd(variantMemory);
        }
    }

    public ReadOnlyMemory<char> GetVariant()
    {
        if (variantLength_ == 0)
            return ReadOnlyMemory<char>.Empty;

        return Name.AsMemory(Name.Length - (variantLength_ + 1), variantLength_);
    }

    /// <summary>
    /// The whole name counts as the model, because both lengths are zero.
    /// </summary>
    public DeviceKey(string name, PhysicalPort port)
    {
        manufacturerLength_ = 0;
        variantLength_ = 0;

        Name = (name == null || name.Length == 0) ? FallbackName : name;
        Port = port;
    }

    /// <summary>
    /// The lengths are taken as given. Name must already have the layout that Model, Manufacturer
    /// and Variant slice.
    /// </summary>
    public DeviceKey(string name, int manufacturerLength, int variantLength, PhysicalPort port)
    {
        Name = name;
        manufacturerLength_ = (short)manufacturerLength;
        variantLength_ = (short)variantLength;
        Port = port;
    }

    public DeviceKey(ReadOnlySpan<char> model, ReadOnlySpan<char> manufacturer,
        ReadOnlySpan<char> variant, PhysicalPort port)
    {
        // Total length: the model, plus the manufacturer and one space, plus the variant and the
        // three chars " []".
        var nameLength = model.Length;
        if (manufacturer.Length != 0)
            nameLength += manufacturer.Length + 1;
        if (variant.Length != 0)
            nameLength += variant.Length + 3;

        Span<char> name = stackalloc char[nameLength];

        var index = 0;

        if (manufacturer.Length != 0)
        {
            manufacturer.CopyTo(name[index..]);
            index += manufacturer.Length;
            name[index++] = ' ';
        }

        model.CopyTo(name[index..]);
        index += model.Length;

        if (variant.Length != 0)
        {
            name[index++] = ' ';
            name[index++] = '[';

            variant.CopyTo(name[index..]);
            index += variant.Length;

            name[index++] = ']';
        }

        manufacturerLength_ = (short)manufacturer.Length;
        variantLength_ = (short)variant.Length;
        // Pooling the built name means keys built from the same parts share one string.
        Name = StringPool.Shared.GetOrAdd(name);
        Port = port;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append("DeviceKey");
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always precedes the closing brace.
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');

        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Name = ");
        builder.Append(Name);

        builder.Append(", Port = ");
        builder.Append(Port.ToString());

        builder.Append(", Model = ");
        builder.Append(Model);

        builder.Append(", Manufacturer = ");
        builder.Append(Manufacturer);

        builder.Append(", Variant = ");
        builder.Append(Variant);

        return true;
    }

    public static bool operator !=(DeviceKey left, DeviceKey right)
        => !(left == right);

    public static bool operator ==(DeviceKey left, DeviceKey right)
        => left.Equals(right);

    public override int GetHashCode()
    {
        var hashCode = manufacturerLength_.GetHashCode();
        hashCode = hashCode * -1521134295 + variantLength_.GetHashCode();
        // The null check covers default(DeviceKey), whose Name is null.
        hashCode = hashCode * -1521134295 + (Name?.GetHashCode() ?? 0);
        // Hashes the same four fields Equals compares, so equal keys hash alike.
        hashCode = hashCode * -1521134295 + Port.GetHashCode();
        return hashCode;
    }

    public override bool Equals(object? obj)
        => obj is DeviceKey device && Equals(device);

    public bool Equals(DeviceKey other)
        => manufacturerLength_ == other.manufacturerLength_
            && variantLength_ == other.variantLength_
            && Name == other.Name
            && Port == other.Port;
}
