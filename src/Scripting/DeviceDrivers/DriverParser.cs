/*
 * Reads device driver text files line by line, in two ways. ScanDriver makes a quick pass over
 * only the leading header lines: those that start with '.' and hold "key := value" pairs. It stops
 * at the first body line. CreateDeviceDriver runs a full parse that feeds a DeviceDriverBuilder.
 * Lines under a "==" model filter are kept only for matching models, and each kept line is
 * dispatched on its leading marker: '.' for commands, "**" for sections, '!' for actions, '#' and
 * '?' for properties, and '<' for responses. Response lines are read according to the builder's
 * LastLine, so a response is tied to the line before it.
 */
#pragma warning disable IDE0057 // ignore: Use range operator

namespace Scripting.DeviceDrivers
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using CommunityToolkit.HighPerformance.Buffers;
    using Scripting.DeviceClients;
    using Scripting.Utilities;
    using WpfFramework.Utilities;

    //---- class DriverParser
    internal static class DriverParser
    {
        //---- Constants ----

        public const string ExtensionUC = ".NDRV";

        //---- Public methods ----

        #region ScanDriver

        //==== Scan ====

        public static bool ScanDriver(FileInfo file, out IReadOnlyCollection<string> models, out string manufacturer, out string variant, out PhysicalPort port, out string category)
        {
            // The reader owns the opened file and closes it once the header scan returns.
            using (var sr = new StreamReader(file.FullName))
                return DriverParser.ScanDriver(sr, out models, out manufacturer, out variant, out port, out category);
        }

        public static bool ScanDriver(Stream stream, out IReadOnlyCollection<string> models, out string manufacturer, out string variant, out PhysicalPort port, out string category)
        {
            // Disposing the StreamReader also closes the caller's stream, so the stream cannot be
            // reused after the scan.
            using (var sr = new StreamReader(stream))
                return DriverParser.ScanDriver(sr, out models, out manufacturer, out variant, out port, out category);
        }

        public static bool ScanDriver(StreamReader sr, out IReadOnlyCollection<string> models, out string manufacturer, out string variant, out PhysicalPort port, out string category)
        {
            // The outputs start empty so each branch below can tell whether its key was already
            // seen. A second occurrence of any recognised key makes the scan return false.
            models = Array.Empty<string>();
            manufacturer = string.Empty;
            variant = string.Empty;
            port = PhysicalPort.Undefined;
            category = string.Empty;

            try
            {
                // Blank lines and "//" comments are skipped. The header ends at the first line
                // that does not start with '.'.
                while (sr.ReadLine() is string line)
                {
                    var trimmedLine = line.AsSpan().Trim();
                    if (trimmedLine.Length == 0 || trimmedLine.StartsWith("//"))
                        continue;

                    // When the header ends, the driver is accepted only if it has models, a
                    // manufacturer, a port and a category. Variant is not required here.
                    if (trimmedLine[0] != '.')
                        return models.Count != 0 && manufacturer.Length != 0 && port != PhysicalPort.Undefined && category.Length != 0;

                    // Drops the leading '.' so that ".Manufacturer := X" yields key
                    // "Manufacturer".
                    trimmedLine = trimmedLine[1..];
                    trimmedLine.GetKey(out var key);
                    // A header line with nothing before ":=", such as ". := x" or a bare ".",
                    // rejects the whole file.
                    if (key.Length == 0)
                        return false;

                    if (key.Equals("Models", StringComparison.Ordinal))
                    {
                        trimmedLine.GetValue(out var modelList);
                        if (modelList.Length == 0 || models.Count != 0)
                            return false;
                        // Splits on commas and drops empty or blank entries. For example, ".Models
                        // := A1, B2,,C3" gives ["A1", "B2", "C3"].
                        models = (new string(modelList)).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    }
                    else if (key.Equals("Manufacturer", StringComparison.Ordinal))
                    {
                        trimmedLine.GetValue(out var manu);
                        if (manu.Length == 0 || manufacturer.Length != 0)
                            return false;
                        manufacturer = new string(manu);
                    }
                    else if (key.Equals("Variant", StringComparison.Ordinal))
                    {
                        trimmedLine.GetValue(out var ver);
                        if (ver.Length == 0 || variant.Length != 0)
                            return false;
                        variant = new string(ver);
                    }
                    else if (key.Equals("Category", StringComparison.Ordinal))
                    {
                        trimmedLine.GetValue(out var cat);
                        if (cat.Length == 0 || category.Length != 0)
                            return false;
                        category = new string(cat);
                    }
                    else if (key.Equals("Connection", StringComparison.Ordinal))
                    {
                        trimmedLine.GetValue(out var conn);
                        if (conn.Length == 0 || port != PhysicalPort.Undefined)
                            return false;

                        // Connection names are compared ordinally, so "serial" is rejected. Any
                        // value other than Serial, Ethernet or IR fails the scan.
                        if (conn.Equals("Serial", StringComparison.Ordinal))
                            port = PhysicalPort.Serial;
                        else if (conn.Equals("Ethernet", StringComparison.Ordinal))
                            port = PhysicalPort.Ethernet;
                        else if (conn.Equals("IR", StringComparison.Ordinal))
                            port = PhysicalPort.InfraRed;
                        else
                            return false;
                    }
                    else
                        continue;

                    // Once all five fields, including the variant, are set, the scan returns true
                    // without reading further. Unrecognised keys such as ConnectionProtocol skip
                    // this check through the continue above.
                    if (models.Count != 0 && manufacturer.Length != 0 && variant.Length != 0 && category.Length != 0 && port != PhysicalPort.Undefined)
                        return true;
                }
            }
            catch (IOException ex)
            {
                // An IO failure is logged and the result is judged on whatever fields were read
                // before it.
                AppLog.Append("Driver scan throw exception [" + ex.Message + "]");
            }

            // Reached at end of stream while still in the header, or after an IO error. It applies
            // the same rule as the header-end check.
            return models.Count != 0 && manufacturer.Length != 0 && port != PhysicalPort.Undefined && category.Length != 0;
        }

        #endregion

        #region ParseDriver

        //==== Parse ====

        public static DeviceDriver CreateDeviceDriver(DeviceKey device, string sourcePath, byte[] sourceSignature, Stream stream)
        {
            // The builder collects the parsed driver and records errors as lines are processed.
            var builder = new DeviceDriverBuilder(device, sourcePath, sourceSignature);
            // A driver with errors is logged by the builder and loads as an empty driver, since its
            // client codes may be incomplete.
            if (!DriverParser.ParseDriver(stream, builder))
                return DeviceDriver.Empty(device, builder.GetProtocol());
            // Only reached when the parse logged no errors.
            return builder.Create();
        }

        private static bool ParseDriver(Stream stream, DeviceDriverBuilder builder)
        {
            try
            {
                // The text is decoded as UTF-8. Disposing the reader also closes the stream passed
                // to CreateDeviceDriver.
                using (var sr = new StreamReader(stream, Encoding.UTF8))
                {
                    // The builder's model name is matched against each "==" filter line.
                    var modelSpan = builder.GetModel().Span;
                    // Lines before any "==" filter apply to every model.
                    var currentModel = true;

                    while (sr.ReadLine() is string line)
                    {
                        var lineSpan = line.AsSpan().Trim();
                        // Every line is counted, including blanks and comments, so the builder's
                        // line number follows the file's physical lines.
                        builder.IncrementLineNumber();

                        if (lineSpan.Length == 0 || lineSpan.StartsWith("//"))
                        {
                            continue;
                        }

                        // A bare "==" switches back to all models. "== A1, B2" keeps the following
                        // lines only if the builder's model is A1 or B2; lines under a
                        // non-matching filter are ignored entirely, and none of them are logged as
                        // errors.
                        if (lineSpan.StartsWith("=="))
                        {
                            var spanStr = lineSpan["==".Length..].TrimStart();
                            currentModel = spanStr.Length == 0 || DriverParser.InList(modelSpan, spanStr);
                            continue;
                        }

                        if (currentModel)
                        {
                            if (lineSpan[0] == '.')
                                DriverParser.ParseCommand(lineSpan[1..], builder);
                            else
                            {
                                // Called before each body line is dispatched, so the builder sees
                                // the switch from header to body.
                                builder.SetHeaderEnd();

                                if (lineSpan.StartsWith("**"))
                                {
                                    // For "** Inputs", the section name is "Inputs". A bare "**"
                                    // gives an empty name, which clears the current section.
                                    lineSpan = lineSpan["**".Length..].TrimStart();
                                    DriverParser.ParseSection(lineSpan, builder);
                                }
                                else if (lineSpan[0] == '!')
                                    DriverParser.ParseAction(lineSpan[1..], builder);
                                else if (lineSpan[0] == '#')
                                    DriverParser.ParseSetProperty(lineSpan[1..], builder);
                                else if (lineSpan[0] == '?')
                                    DriverParser.ParseGetProperty(lineSpan[1..], builder);
                                else if (lineSpan[0] == '<')
                                    DriverParser.ParseResponse(lineSpan[1..], builder);
                                else
                                    builder.LogInvalidLine();
                            }
                        }
                    }

                    // Runs after the last line, so the builder can finish its property and action
                    // lists before the error flag is read.
                    builder.SetPropertiesAndActionsEnd();
                    // A single logged error makes CreateDeviceDriver return an empty driver.
                    return !builder.HasErrors;
                }
            }
            catch (IOException ex)
            {
                AppLog.Append("Driver parse throw exception [" + ex.Message + "]");
                // An IO failure also leads to an empty driver.
                return false;
            }
        }

        /// <summary>
        /// Both key and value must be non-empty. However, only Category and ConnectionProtocol pass
        /// the value on; the other header keys are checked here but their values are not used.
        /// </summary>
        private static void ParseCommand(ReadOnlySpan<char> cmdValuePair, DeviceDriverBuilder builder)
        {
            cmdValuePair.GetKey(out var key);
            cmdValuePair.GetValue(out var value);

            if (key.Length == 0 || value.Length == 0)
            {
                builder.LogInvalidLine();
                return;
            }

            if (key.Equals("Models", StringComparison.Ordinal))
            {
                builder.SetModels();
            }
            else if (key.Equals("Manufacturer", StringComparison.Ordinal))
            {
                builder.SetManufacturer();
            }
            else if (key.Equals("Variant", StringComparison.Ordinal))
            {
                builder.SetVariant();
            }
            else if (key.Equals("Category", StringComparison.Ordinal))
            {
                builder.SetCategory(value);
            }
            else if (key.Equals("Connection", StringComparison.Ordinal))
            {
                builder.SetConnection();
            }
            else if (key.Equals("ConnectionProtocol", StringComparison.Ordinal))
            {
                // The protocol definition is chosen from builder.Port, which is read at the time
                // this line is parsed.
                DriverParser.ParseProtocolCommand(value, builder);
            }
            else
                builder.LogInvalidCommand();
        }

        private static void ParseProtocolCommand(ReadOnlySpan<char> value, DeviceDriverBuilder builder)
        {
            switch (builder.Port)
            {
                case PhysicalPort.Serial:
                    {
                        // TryCreate parses the value after ":=". If it fails, an error is logged,
                        // which later turns the driver into an empty one.
                        if (SerialClientDefinition.TryCreate(value, out var def))
                            builder.SetProtcol(def);
                        else
                            builder.LogError("Invalid serial protocol definition");
                    }
                    break;

                case PhysicalPort.Ethernet:
                    {
                        if (EthernetClientDefinition.TryCreate(value, out var def))
                            builder.SetProtcol(def);
                        else
                            builder.LogError("Invalid Ethernet protocol definition");
                    }
                    break;

                case PhysicalPort.InfraRed:
                    {
                        if (InfraRedClientDefinition.TryCreate(value, out var def))
                            builder.SetProtcol(def);
                        else
                            builder.LogError("Invalid IR protocol definition");
                    }
                    break;

                default:
                    // A port that is not one of the three handled values, for example Undefined,
                    // throws. This is not an IOException, so it passes out of ParseDriver and
                    // CreateDeviceDriver.
                    throw new NotSupportedException();
            }
        }

        private static void ParseSection(ReadOnlySpan<char> sectionName, DeviceDriverBuilder builder)
        {
            // Section names go through the shared StringPool, so repeated names share one string
            // instance. Null means no section.
            builder.CurrentSection = sectionName.Length != 0 ? StringPool.Shared.GetOrAdd(sectionName) : null;
        }

        /// <summary>
        /// Expects "!name := control". A missing name or control text is logged as an invalid line.
        /// </summary>
        private static void ParseAction(ReadOnlySpan<char> actionControlStr, DeviceDriverBuilder builder)
        {
            actionControlStr.GetKey(out var key);
            actionControlStr.GetValue(out var value);
            if (key.Length != 0 && value.Length != 0)
                builder.AddAction(key, value);
            else
                builder.LogInvalidLine();
        }

        private static void ParseSetProperty(ReadOnlySpan<char> propertyControlStr, DeviceDriverBuilder builder)
        {
            propertyControlStr.GetKey(out var key);
            propertyControlStr.GetValue(out var value);

            if (key.Length == 0 || value.Length == 0)
            {
                builder.LogInvalidLine();
                return;
            }

            // "##" inside the key separates a property name from a state. "#Power ## On := 01"
            // adds state "On" to "Power", while "#Volume := 55" has no "##" and becomes a range
            // property.
            var endIndexOnProperty = key.IndexOf("##", StringComparison.Ordinal);
            if (endIndexOnProperty == -1)
            {
                builder.AddSetRangeProperty(key, value);
                return;
            }

            // For "Power ## On", the state is the text after "##" with leading spaces trimmed, and
            // the key keeps the text before it with trailing spaces trimmed. "Power ## := 01" has
            // an empty state and is logged invalid.
            var onStateStr = key[(endIndexOnProperty + "##".Length)..].TrimStart();
            key = key[..endIndexOnProperty].TrimEnd();
            if (onStateStr.Length != 0)
                builder.AddSetStateProperty(key, onStateStr, value);
            else
                builder.LogInvalidLine();
        }

        /// <summary>
        /// Expects "?name := query". An incomplete line is logged instead of added.
        /// </summary>
        private static void ParseGetProperty(ReadOnlySpan<char> propertyControlStr, DeviceDriverBuilder builder)
        {
            propertyControlStr.GetKey(out var key);
            propertyControlStr.GetValue(out var value);
            if (key.Length != 0 && value.Length != 0)
                builder.AddGetProperty(key, value);
            else
                builder.LogInvalidLine();
        }

        private static void ParseResponse(ReadOnlySpan<char> respLine, DeviceDriverBuilder builder)
        {
            // A '<' line has no meaning of its own and is read according to the kind of line
            // before it. After a set property or an action, the whole text is the response.
            var type = builder.LastLine;
            if (type == LastLineType.SetProperty || type == LastLineType.Action)
                builder.AddResponse(respLine);
            else if (builder.LastLine == LastLineType.GetStatePropertyResponse)
            {
                // After a get-state response, only further "<## State := value" lines are
                // accepted; any other form is invalid.
                respLine.GetKey(out var key);
                if (key.StartsWith("##", StringComparison.Ordinal))
                {
                    key = key["##".Length..].TrimStart();
                    respLine.GetValue(out var value);
                    if (key.Length != 0 && value.Length != 0)
                        builder.AddGetStatePropertyResponse(key, value);
                    else
                        builder.LogInvalidLine();
                }
                else
                    builder.LogInvalidLine();
            }
            else if (builder.LastLine == LastLineType.GetProperty)
            {
                // After a get property, "<## On := 01" adds a state response. Any other text is
                // taken whole as a range response.
                respLine.GetKey(out var key);
                if (key.StartsWith("##", StringComparison.Ordinal))
                {
                    key = key["##".Length..].TrimStart();
                    respLine.GetValue(out var value);
                    if (key.Length != 0 && value.Length != 0)
                        builder.AddGetStatePropertyResponse(key, value);
                    else
                        builder.LogInvalidLine();
                }
                else
                    builder.AddGetRangePropertyResponse(respLine);
            }
            else
                builder.LogInvalidLine();
        }

        #endregion

        //---- Private methods ----

        #region Helper methods

        private static void GetKey(this ReadOnlySpan<char> trimmedLine, out ReadOnlySpan<char> key)
        {
            // The key is the trimmed text before the first ":="; without ":=", the whole line is
            // the key. For "Power := 01", the key is "Power".
            var colonIndex = trimmedLine.IndexOf(":=");
            key = colonIndex != -1 ? trimmedLine.Slice(0, colonIndex).Trim() : trimmedLine.Trim();
        }

        private static void GetValue(this ReadOnlySpan<char> trimmedLine, out ReadOnlySpan<char> value)
        {
            var colonIndex = trimmedLine.IndexOf(":=");
            // The value is the text after the first ":=" with leading spaces removed. Callers pass
            // spans cut from already trimmed lines, so there is no trailing whitespace. Without
            // ":=", the value is empty, which callers treat as invalid.
            value = colonIndex == -1 ? ReadOnlySpan<char>.Empty : trimmedLine[(colonIndex + ":=".Length)..].TrimStart();
        }

        /// <summary>
        /// Compares the model ordinally against each trimmed comma-separated entry. For model "B2"
        /// and list "A1, B2", "A1" fails, the rest " B2" has no comma, and the final trimmed "B2"
        /// matches. Empty entries never match a non-empty model.
        /// </summary>
        private static bool InList(ReadOnlySpan<char> model, ReadOnlySpan<char> list, char delimiter = ',')
        {
            while (true)
            {
                var delimiterIndex = list.IndexOf(delimiter);
                if (delimiterIndex == -1)
                    break;

                if (model.Equals(list.Slice(0, delimiterIndex).Trim(), StringComparison.Ordinal))
                    return true;

                list = list[(delimiterIndex + 1)..];
            }

            return model.Equals(list.Trim(), StringComparison.Ordinal);
        }

        #endregion
    }
}
