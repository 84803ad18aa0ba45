/*
 * Holds a checksum's position, algorithm and offset as one immutable value with value equality.
 */
using System.Runtime.CompilerServices;

namespace Scripting.DeviceClients;

readonly record struct ChecksumDefinition
	{
	public int Position { get; init; }
	public ChecksumAlgo Algorithm { get; init; }
	public int Offset { get; init; }
	}
