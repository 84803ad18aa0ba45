/*
 * Assembles a DeviceDriver from a driver source that a parser feeds in line by line: header
 * settings first, then actions, property setters, getters and their responses. Every command's
 * code is appended to one flat list in source order. Side lists keep each name, setter and getter
 * together with the index of its first code, and a response is tied to its request only by being
 * the next entry. Errors never throw: they go to AppLog with the file path and line number and set
 * HasErrors. Create walks the names in first-definition order to build DeviceAction and
 * DeviceProperty objects, so the caller must advance LineNumber and call
 * SetPropertiesAndActionsEnd before Create so that a trailing getter with no response is reported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Scripting.DeviceClients;
using WpfFramework.Utilities;

namespace Scripting.DeviceDrivers {
	internal sealed class DeviceDriverBuilder {
		/// <summary>
		/// Line number of a getter still awaiting its response; 0 means nothing is pending.
		/// </summary>
		private int responseRequiredLineNumber_;

		public bool CanSetModels { get; private set; } = true;

		public bool CanSetManufacturer { get; private set; } = true;

		public bool CanSetVariant { get; private set; } = true;

		public bool CanSetCategory { get; private set; } = true;

		public string Category { get; private set; } = "None";

		public bool CanSetConnection { get; private set; } = true;

		private readonly List<ClientCode> clientCodes_ = new List<ClientCode>();
		/// <summary>
		/// One entry per distinct name, holding the section and code index from its first
		/// definition. Create decides the element kind from the type of that first code.
		/// </summary>
		private readonly List<(string Property, string? Section, int ClientCodeIndex)> entities_ = new List<(string, string?, int)>();
		/// <summary>
		/// Each state setter, keyed by property and state, with the index of its code; the index of
		/// any response is one more.
		/// </summary>
		private readonly List<(string Property, string State, int ClientCodeIndex)> statePropertySetters_ = new List<(string, string, int)>();
		private readonly List<(string Property, int ClientCodeIndex)> rangePropertySetters_ = new List<(string, int)>();
		private readonly List<(string Property, int ClientCodeIndex)> propertyGetters_ = new List<(string, int)>();
		/// <summary>
		/// Each state response to a getter, keyed by its property. AddGetStatePropertyResponse
		/// scans backward through these to find duplicate states.
		/// </summary>
		private readonly List<(string Property, string State, int ClientCodeIndex)> statePropertyGetterResponses_ = new List<(string, string, int)>();

		public DeviceDriverBuilder(DeviceKey device, string? sourceFilePath, byte[] sourceSignature) {
			Device = device;
			SourceFilePath = sourceFilePath;
			SourceSignature = sourceSignature;
		}

		public string? SourceFilePath { get; }

		public string? SourceFileName
			=> SourceFilePath is not null ? Path.GetFileName(SourceFilePath) : null;

		public byte[] SourceSignature { get; }

		public DeviceKey Device { get; }

		public ReadOnlyMemory<char> GetModel()
			=> Device.GetModel();

		public Scripting.Utilities.PhysicalPort Port
			=> Device.Port;

		public bool HasErrors { get; private set; }

		/// <summary>
		/// After an error, LastLine becomes Other, so a follow-on line cannot treat the failed
		/// command as its predecessor.
		/// </summary>
		private void SetHasErrors() {
			HasErrors = true;
			LastLine = LastLineType.Other;
		}

		public int LineNumber { get; private set; }

		public void IncrementLineNumber() => LineNumber++;

		public LastLineType LastLine { get; private set; }

		public void SetModels() {
			if (CanSetModels) {
				CanSetModels = false;
				LastLine = LastLineType.Other;
			} else {
				LogInvalidCommand();
			}
		}

		public void SetManufacturer() {
			if (CanSetManufacturer) {
				CanSetManufacturer = false;
				LastLine = LastLineType.Other;
			} else {
				LogInvalidCommand();
			}
		}

		public void SetVariant() {
			if (CanSetVariant) {
				CanSetVariant = false;
				LastLine = LastLineType.Other;
			} else {
				LogInvalidCommand();
			}
		}

		public void SetCategory(ReadOnlySpan<char> category) {
			if (CanSetCategory) {
				CanSetCategory = false;
				LastLine = LastLineType.Other;
				Category = new string(category);
			} else {
				LogInvalidCommand();
			}
		}

		/// <summary>
		/// Unlike the other header setters, this does not check CanSetConnection, so a repeated
		/// connection line is not logged here.
		/// </summary>
		public void SetConnection() {
			CanSetConnection = false;
			LastLine = LastLineType.Other;
		}

		public bool CanSetProtocol => Protcol is null;
		public IClientDefinition? Protcol { get; private set; }

		public void SetProtcol(IClientDefinition protocol) {
			if (Protcol is null) {
				Protcol = protocol;
				LastLine = LastLineType.Other;
			} else {
				LogInvalidCommand();
			}
		}

		/// <summary>
		/// An explicit protocol takes precedence. Otherwise the port's default is used, and an
		/// unknown port throws NotSupportedException, which Create passes on.
		/// </summary>
		public IClientDefinition GetProtocol() {
			if (Protcol is not null) {
				return Protcol;
			}

			if (Port == Scripting.Utilities.PhysicalPort.Serial) {
				return SerialClientDefinition.Default;
			} else if (Port == Scripting.Utilities.PhysicalPort.Ethernet) {
				return EthernetClientDefinition.Default;
			} else if (Port == Scripting.Utilities.PhysicalPort.InfraRed) {
				return InfraRedClientDefinition.Default;
			} else {
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Closes the header. Any later Models, Manufacturer, Variant or Category command is then
		/// logged as an invalid command.
		/// </summary>
		public void SetHeaderEnd() {
			CanSetModels = false;
			CanSetManufacturer = false;
			CanSetVariant = false;
			CanSetCategory = false;
			CanSetConnection = false;
		}

		private bool IsEntity(string name) => IndexOfEntity(name) != -1;

		private int IndexOfEntity(string name) {
			for (int i = 0; i < entities_.Count; i++) {
				if (entities_[i].Property.Equals(name, StringComparison.Ordinal)) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// True for a state setter, or for a getter whose next code exists and is not a range
		/// response. A getter that is still the last code returns false.
		/// </summary>
		private bool IsStatePropertyClientCode(int index) {
			var code = clientCodes_[index];
			if (code.Type == ClientCodeType.SetStateProperty) {
				return true;
			}

			return code.Type == ClientCodeType.GetProperty &&
				   index + 1 != clientCodes_.Count &&
				   clientCodes_[index + 1].Type != ClientCodeType.GetRangePropertyResponse;
		}

		private bool IsStatePropertySetter(string property) {
			for (int i = 0; i < statePropertySetters_.Count; i++) {
				var setter = statePropertySetters_[i];
				if (property.Equals(setter.Property, StringComparison.Ordinal)) {
					return true;
				}
			}
			return false;
		}

		private bool IsStatePropertySetter(string property, string state) {
			for (int i = 0; i < statePropertySetters_.Count; i++) {
				var setter = statePropertySetters_[i];
				if (property.Equals(setter.Property, StringComparison.Ordinal) &&
						state.Equals(setter.State, StringComparison.Ordinal)) {
					return true;
				}
			}
			return false;
		}

		private bool IsRangePropertySetter(string property) {
			for (int i = 0; i < rangePropertySetters_.Count; i++) {
				var setter = rangePropertySetters_[i];
				if (property.Equals(setter.Property, StringComparison.Ordinal)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A getter counts as a range getter only when the very next code is a range response.
		/// </summary>
		private bool IsGetRangePropertyClientCode(int index) {
			var code = clientCodes_[index];
			return code.Type == ClientCodeType.GetProperty &&
					index + 1 != clientCodes_.Count &&
					clientCodes_[index + 1].Type == ClientCodeType.GetRangePropertyResponse;
		}

		private bool IsPropertyGetter(string name) {
			for (int i = 0; i < propertyGetters_.Count; i++) {
				var getter = propertyGetters_[i];
				if (name.Equals(getter.Property, StringComparison.Ordinal)) {
					return true;
				}
			}
			return false;
		}

		private void SetResponseRequired() => responseRequiredLineNumber_ = LineNumber;
		private void ClearResponseRequired() => responseRequiredLineNumber_ = 0;
		/// <summary>
		/// Reports the error at the getter's line, not the current line, and then clears it so that
		/// it is logged only once.
		/// </summary>
		private void LogResponseRequiredError() {
			if (responseRequiredLineNumber_ != 0) {
				LogError("Missing requried response", responseRequiredLineNumber_);
				responseRequiredLineNumber_ = 0;
			}
		}

		public string? CurrentSection { get; set; }

		public bool AddAction(ReadOnlySpan<char> action, ReadOnlySpan<char> ctrlStr)
			=> AddAction(new string(action), ctrlStr);
		/// <summary>
		/// A new command ends any pending getter, so a missing response is reported first.
		/// </summary>
		public bool AddAction(string action, ReadOnlySpan<char> ctrlStr) {
			LastLine = LastLineType.Other;
			LogResponseRequiredError();

			if (IsEntity(action)) {
				return LogError("Name already in use");
			}

			// Convert from command string
			var code = ClientCode.CreateAction(action, ctrlStr, Port == Scripting.Utilities.PhysicalPort.InfraRed);
			if (code is null) {
				return LogError("Invalid control string");
			}

			// The stored index is Count before the Add, so it points at the code added on the next
			// line.
			entities_.Add((action, CurrentSection, clientCodes_.Count));
			clientCodes_.Add(code);
			LastLine = LastLineType.Action;
			return true;
		}

		public bool AddResponse(ReadOnlySpan<char> ctrlStr) {
			LastLine = LastLineType.Other;
			ClearResponseRequired();

			// A response attaches to the previous code only; it is rejected if there is none or if
			// that code does not accept a standard response.
			if (clientCodes_.Count == 0 || !clientCodes_[^1].SupportsStandardResponse) {
				return LogError("Unexpected response");
			}

			// Convert from command string
			var code = ClientCode.CreateResponse(ctrlStr);
			if (code is null) {
				return LogError("Invalid control string");
			}

			clientCodes_.Add(code);
			return true;
		}

		public bool AddSetStateProperty(ReadOnlySpan<char> property, ReadOnlySpan<char> state, ReadOnlySpan<char> ctrlStr)
			=> AddSetStateProperty(new string(property), new string(state), ctrlStr);
		public bool AddSetStateProperty(string property, string state, ReadOnlySpan<char> ctrlStr) {
			LastLine = LastLineType.Other;
			LogResponseRequiredError();

			int entityIndex = IndexOfEntity(property);
			// Reusing a name is allowed only when it already denotes a state property: "Power On"
			// and then "Power Off" succeed, but "Power" as an action and then "Power On" fails.
			if (entityIndex != -1 && !IsStatePropertyClientCode(entities_[entityIndex].ClientCodeIndex)) {
				return LogError("Name already in use");
			}

			if (IsStatePropertySetter(property, state)) {
				return LogError("State already defined");
			}

			var code = ClientCode.CreateSetStateProperty(property, state, ctrlStr,
				Port == Scripting.Utilities.PhysicalPort.InfraRed);
			if (code is null) {
				return LogError("Invalid control string");
			}

			// Only the first definition of a name creates its entity, so the section of that first
			// definition wins.
			if (entityIndex == -1) {
				entities_.Add((property, CurrentSection, clientCodes_.Count));
			}

			statePropertySetters_.Add((property, state, clientCodes_.Count));

			clientCodes_.Add(code);
			LastLine = LastLineType.SetProperty;
			return true;
		}

		public bool AddSetRangeProperty(ReadOnlySpan<char> property, ReadOnlySpan<char> ctrlStr)
			=> AddSetRangeProperty(new string(property), ctrlStr);
		public bool AddSetRangeProperty(string property, ReadOnlySpan<char> ctrlStr) {
			LastLine = LastLineType.Other;
			LogResponseRequiredError();

			int entityIndex = IndexOfEntity(property);
			// Reusing a name is allowed only when its first code is a range getter. A second range
			// setter for the same name therefore fails unless a range getter defined the name
			// first.
			if (entityIndex != -1 && !IsGetRangePropertyClientCode(entities_[entityIndex].ClientCodeIndex)) {
				return LogError("Name already in use");
			}

			// Convert from command string
			var code = ClientCode.CreateSetRangeProperty(property, ctrlStr);
			if (code is null) {
				return LogError("Invalid control string");
			}

			if (entityIndex == -1) {
				entities_.Add((property, CurrentSection, clientCodes_.Count));
			}

			rangePropertySetters_.Add((property, clientCodes_.Count));

			clientCodes_.Add(code);
			LastLine = LastLineType.SetProperty;
			return true;
		}

		public bool AddGetProperty(ReadOnlySpan<char> property, ReadOnlySpan<char> ctrlStr)
			=> AddGetProperty(new string(property), ctrlStr);
		public bool AddGetProperty(string property, ReadOnlySpan<char> ctrlStr) {
			LastLine = LastLineType.Other;
			LogResponseRequiredError();

			// Only a duplicate getter is rejected here; a name already created by setters may gain
			// a getter.
			if (IsPropertyGetter(property)) {
				return LogError("Name already in use");
			}

			// Convert from command string
			var code = ClientCode.CreateGetProperty(property, ctrlStr);
			if (code is null) {
				return LogError("Invalid control string");
			}

			// Set only after the code is valid; the next response clears it, and any other command
			// logs it as missing.
			SetResponseRequired();

			if (!IsEntity(property)) {
				entities_.Add((property, CurrentSection, clientCodes_.Count));
			}

			propertyGetters_.Add((property, clientCodes_.Count));

			clientCodes_.Add(code);
			LastLine = LastLineType.GetProperty;
			return true;
		}

		public bool AddGetStatePropertyResponse(ReadOnlySpan<char> state, ReadOnlySpan<char> ctrlStr)
			=> AddGetStatePropertyResponse(new string(state), ctrlStr);
		public bool AddGetStatePropertyResponse(string state, ReadOnlySpan<char> ctrlStr) {
			LastLine = LastLineType.Other;
			ClearResponseRequired();

			if (clientCodes_.Count == 0 || !clientCodes_[^1].SupportsGetStatePropertyResponse) {
				return LogError("Unexpected response");
			}

			string property;
			// If the previous code is the getter, the property comes from it. Otherwise the
			// previous code was a state response, and this walks back over this property's earlier
			// responses. For example, after "HDMI" and "DVI" for Input, another "HDMI" fails. The
			// walk stops at index 0 or at the first entry for a different property.
			if (clientCodes_[^1].Type == ClientCodeType.GetProperty) {
				property = clientCodes_[^1].Property!;
			} else {
				int j = statePropertyGetterResponses_.Count - 1;
				var lastSetter = statePropertyGetterResponses_[j];
				property = lastSetter.Property;
				while (true) {
					if (state.Equals(lastSetter.State, StringComparison.Ordinal)) {
						return LogError("State already defined");
					}
					if (j == 0) {
						break;
					}
					lastSetter = statePropertyGetterResponses_[--j];
					if (!property.Equals(lastSetter.Property, StringComparison.Ordinal)) {
						break;
					}
				}
			}

			// A property with a range setter cannot also take state responses, and the range
			// response below mirrors this rule.
			if (IsRangePropertySetter(property)) {
				return LogError("Name already in use");
			}

			// Convert from command string
			var code = ClientCode.CreateGetStatePropertyResponse(state, ctrlStr);
			if (code is null) {
				return LogError("Invalid control string");
			}

			statePropertyGetterResponses_.Add((property, state, clientCodes_.Count));

			clientCodes_.Add(code);
			LastLine = LastLineType.GetStatePropertyResponse;
			return true;
		}

		public bool AddGetRangePropertyResponse(ReadOnlySpan<char> ctrlStr) {
			LastLine = LastLineType.Other;
			ClearResponseRequired();

			if (clientCodes_.Count == 0 || !clientCodes_[^1].SupportsGetRangePropertyResponse) {
				return LogError("Unexpected response");
			}

			// The previous code passed SupportsGetRangePropertyResponse, and its Property names
			// the getter being answered.
			string property = clientCodes_[^1].Property!;

			if (IsStatePropertySetter(property)) {
				return LogError("Name already in use");
			}

			// Convert from command string
			var code = ClientCode.CreateGetRangePropertyResponse(ctrlStr);
			if (code is null) {
				return LogError("Invalid control string");
			}

			clientCodes_.Add(code);
			return true;
		}

		public void SetPropertiesAndActionsEnd() {
			LogResponseRequiredError();
		}

		/// <summary>
		/// Builds elements in entities_ order, which is the order in which names were first
		/// defined.
		/// </summary>
		public DeviceDriver Create() {
			var elements = new List<IDeviceElement>();
			foreach (var entity in entities_) {
				int firstClientCodeIndex = entity.ClientCodeIndex;
				var clientCode = clientCodes_[firstClientCodeIndex];
				if (clientCode.Type == ClientCodeType.Action) {
					elements.Add(CreateAction(entity.Section!, clientCode, firstClientCodeIndex + 1));
				} else if (clientCode.Type == ClientCodeType.SetStateProperty) {
					elements.Add(CreateStateProperty(entity.Section!, entity.Property));
				} else if (clientCode.Type == ClientCodeType.SetRangeProperty) {
					elements.Add(CreateRangeProperty(entity.Section!, entity.Property));
				} else {
					// Here the first code is a getter, and the code after it decides the kind: a
					// state response makes a state property, anything else a range property.
					clientCode = clientCodes_[firstClientCodeIndex + 1];
					if (clientCode.Type == ClientCodeType.GetStatePropertyResponse) {
						elements.Add(CreateStateProperty(entity.Section!, entity.Property));
					} else {
						elements.Add(CreateRangeProperty(entity.Section!, entity.Property));
					}
				}
			}

			var desc = new DeviceDescription(Device, Category);
			return DeviceDriver.Create(desc, SourceFilePath, SourceSignature, GetProtocol(), elements);
		}

		/// <summary>
		/// An action takes the code right after it as its response only when that code is a
		/// standard Response.
		/// </summary>
		private DeviceAction CreateAction(string section, ClientCode reqCode, int respCodeIndex) {
			if (respCodeIndex != clientCodes_.Count && clientCodes_[respCodeIndex].Type == ClientCodeType.Response) {
				var respCode = clientCodes_[respCodeIndex];
				return new DeviceAction(section, reqCode.Identifier, reqCode, respCode);
			} else {
				return new DeviceAction(section, reqCode.Identifier, reqCode, null);
			}
		}

		/// <summary>
		/// Collects each matching setter followed by its optional Response, then each matching
		/// getter followed by its run of state responses. A getter with no state responses adds
		/// nothing, and getCode becomes null so that each getter is added only once.
		/// </summary>
		private DeviceProperty CreateStateProperty(string section, string property) {
			var clientCodes = new List<ClientCode>(32);

			foreach (var setter in statePropertySetters_) {
				if (property.Equals(setter.Property, StringComparison.Ordinal)) {
					int clientCodeIndex = setter.ClientCodeIndex;
					clientCodes.Add(clientCodes_[clientCodeIndex++]);
					if (clientCodeIndex != clientCodes_.Count && clientCodes_[clientCodeIndex].Type == ClientCodeType.Response) {
						clientCodes.Add(clientCodes_[clientCodeIndex]);
					}
				}
			}

			foreach (var getter in propertyGetters_) {
				if (property.Equals(getter.Property, StringComparison.Ordinal)) {
					int clientCodeIndex = getter.ClientCodeIndex;
					var getCode = clientCodes_[clientCodeIndex++];
					while (clientCodeIndex != clientCodes_.Count &&
							clientCodes_[clientCodeIndex].Type == ClientCodeType.GetStatePropertyResponse) {
						if (getCode is not null) {
							clientCodes.Add(getCode);
							getCode = null;
						}
						clientCodes.Add(clientCodes_[clientCodeIndex++]);
					}
				}
			}

			return new DeviceProperty(section, property, clientCodes);
		}

		/// <summary>
		/// Collects each matching setter with its optional Response, then each getter paired with
		/// the code right after it, which is its range response.
		/// </summary>
		private DeviceProperty CreateRangeProperty(string section, string property) {
			var clientCodes = new List<ClientCode>(4);

			foreach (var setter in rangePropertySetters_) {
				if (property.Equals(setter.Property, StringComparison.Ordinal)) {
					int clientCodeIndex = setter.ClientCodeIndex;
					clientCodes.Add(clientCodes_[clientCodeIndex++]);
					if (clientCodeIndex != clientCodes_.Count && clientCodes_[clientCodeIndex].Type == ClientCodeType.Response) {
						clientCodes.Add(clientCodes_[clientCodeIndex]);
					}
				}
			}

			foreach (var getter in propertyGetters_) {
				if (property.Equals(getter.Property, StringComparison.Ordinal)) {
					int clientCodeIndex = getter.ClientCodeIndex;
					clientCodes.Add(clientCodes_[clientCodeIndex++]);
					clientCodes.Add(clientCodes_[clientCodeIndex]);
				}
			}

			return new DeviceProperty(section, property, clientCodes);
		}

		public bool LogInvalidLine() => LogError("Invalid line");
		public bool LogInvalidCommand() => LogError("Invalid command");
		/// <summary>
		/// Always returns false so that the Add methods can return it directly. A lineNumber of 0
		/// means the current line, and the location is omitted when there is no source file.
		/// </summary>
		public bool LogError(string message, int lineNumber = 0) {
			if (SourceFilePath is null) {
				AppLog.Append(message);
			} else {
				if (lineNumber == 0) {
					lineNumber = LineNumber;
				}
				AppLog.Append($"{message} [{SourceFilePath}, line {lineNumber}]");
			}
			SetHasErrors();
			return false;
		}
	}
}
