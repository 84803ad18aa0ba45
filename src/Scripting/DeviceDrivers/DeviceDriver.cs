/*
 * Holds one parsed device driver: its description, connection definition, source file details and
 * an ordered, immutable list of elements (properties and actions). The constructor is private, so
 * instances come only from Empty or Create, and the supplied elements are copied into an
 * ImmutableArray. Export writes the driver back out as text, first as ".Cmd := value" header lines
 * and then as each element's source code grouped under "**Section" lines. After writing, it asks
 * DeviceDriverLibrary to invalidate the cached sources for that folder.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Scripting.DeviceClients;

namespace Scripting.DeviceDrivers {
	internal sealed class DeviceDriver {
		private const string NullSourceTitle = "Unavailable";

		/// <summary>
		/// Cache for SourceTitle; null means the title has not been computed yet, so it is computed
		/// only once.
		/// </summary>
		private string? sourceTitle_;

		public DeviceDescription Description { get; }

		public string? SourceFilePath { get; }

		public string SourceTitle {
			get {
				if (sourceTitle_ is not null) {
					return sourceTitle_;
				}

				if (SourceFilePath is null) {
					return sourceTitle_ = NullSourceTitle;
				}

				string mydocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
				// A path under the user's Documents folder is shown relative to it: with Documents
				// at C:\Docs, "C:\Docs\Drivers\A.NDRV" becomes "Drivers\A.NDRV". The +1 skips the
				// separator after the folder name. The check ignores case.
				return sourceTitle_ = SourceFilePath.StartsWith(mydocs, StringComparison.OrdinalIgnoreCase) ?
					SourceFilePath[(mydocs.Length + 1)..] : SourceFilePath;
			}
		}

		public byte[] SourceSignature { get; }

		public IClientDefinition ClientDefinition { get; }

		public IReadOnlyList<IDeviceElement> Elements { get; }

		public IEnumerable<DeviceProperty> GetProperties()
			=> Elements.OfType<DeviceProperty>();

		public IEnumerable<DeviceAction> GetActions()
			=> Elements.OfType<DeviceAction>();

		/// <summary>
		/// Returns false only on an IOException. Other exceptions, such as the
		/// NotImplementedException for an unknown client definition type, reach the caller.
		/// </summary>
		public bool Export(ReadOnlySpan<char> folderPath) {
			void WriteCmdLine(StreamWriter writer, string cmd, string value)
				=> writer.WriteLine(string.Concat(".", cmd, " := ", value));

			try {
				string drvName = Description.Name;
				string path = GetUniqueExportDriverPath(Path.Join(folderPath, drvName));
				using var writer = File.CreateText(path);

				// Write header
				WriteCmdLine(writer, "Models", Description.Model);
				string manufacturer = Description.Manufacturer;
				if (manufacturer.Length != 0) {
					WriteCmdLine(writer, "Manufacturer", manufacturer);
				}
				string variant = Description.Variant;
				if (variant.Length != 0) {
					WriteCmdLine(writer, "Variant", variant);
				}
				WriteCmdLine(writer, "Category", Description.Category);

				// Write connection
				if (ClientDefinition is SerialClientDefinition serial) {
					WriteCmdLine(writer, "Connection", "Serial");
					WriteCmdLine(writer, "ConnectionProtocol", serial.GetProtocolString());
				} else if (ClientDefinition is EthernetClientDefinition ethernet) {
					WriteCmdLine(writer, "Connection", "Ethernet");
					WriteCmdLine(writer, "ConnectionProtocol", ethernet.GetProtocolString());
				} else if (ClientDefinition is InfraRedClientDefinition ir) {
					WriteCmdLine(writer, "Connection", "IR");
					WriteCmdLine(writer, "ConnectionProtocol", ir.GetProtocolString());
				} else {
					throw new NotImplementedException();
				}

				// Starts as null so the first element always gets a section header. A header is
				// written whenever the section differs from the previous element's, so one section
				// split across non-adjacent elements appears twice.
				string? lastSection = null;
				foreach (var element in Elements) {
					if (!element.Section.Equals(lastSection, StringComparison.Ordinal)) {
						lastSection = element.Section;
						writer.WriteLine();
						writer.WriteLine("**" + lastSection);
					}
					writer.Write(element.SourceCode);
				}

				DeviceDriverLibrary.Instance.InvalidateDriverSource(folderPath);
				return true;
			} catch (IOException) { }
			return false;
		}

		/// <summary>
		/// Adds a number until the name is free: if "Foo.NDRV" exists the next try is "Foo 2.NDRV",
		/// then "Foo 3.NDRV", and so on.
		/// </summary>
		private static string GetUniqueExportDriverPath(string basePathWithoutExt) {
			string path = basePathWithoutExt + ".NDRV";
			if (!File.Exists(path)) {
				return path;
			}

			int num = 2;
			do {
				path = $"{basePathWithoutExt} {num++}{".NDRV"}";
			} while (File.Exists(path));

			return path;
		}

		/// <summary>
		/// Placeholder with category "None", no source path, an empty signature and no elements;
		/// its SourceTitle reports "Unavailable".
		/// </summary>
		public static DeviceDriver Empty(DeviceKey device, IClientDefinition clientDefinition) {
			var deviceDesc = new DeviceDescription(device, "None");
			return new DeviceDriver(deviceDesc, null, Array.Empty<byte>(), clientDefinition, Array.Empty<IDeviceElement>());
		}

		public static DeviceDriver Create(DeviceDescription device, string? sourceFilePath, byte[] sourceSignature,
			IClientDefinition clientDefinition, IEnumerable<IDeviceElement> elements) {
			return new DeviceDriver(device, sourceFilePath, sourceSignature, clientDefinition, elements);
		}

		private DeviceDriver(
				DeviceDescription device,
				string? sourceFilePath,
				byte[] sourceSignature,
				IClientDefinition clientDefinition,
				IEnumerable<IDeviceElement> elements) {
			Description = device;
			SourceFilePath = sourceFilePath;
			SourceSignature = sourceSignature;
			ClientDefinition = clientDefinition;
			Elements = ImmutableArray.CreateRange(elements);
		}
	}
}
