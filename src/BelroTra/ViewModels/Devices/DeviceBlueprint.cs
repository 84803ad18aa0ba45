/*
 * Holds the choices for a device that is about to be created: the selected driver model and, for
 * Ethernet devices, an IP address typed as text. The list of models to choose from is static state
 * shared by every blueprint. It is built lazily from DeviceDriverLibrary, narrowed by a port and
 * by a search text, and every change to it is announced through StaticPropertyChanged, because
 * there is no instance to raise it on. The constructor locks the port filter whenever a port
 * restriction is given. Search texts of three or more trimmed characters query the library, and
 * narrowing an active search re-filters the current list instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.Devices
{
    internal class DeviceBlueprint : ViewModels.TreeStructure.FactoryBlueprint
    {
        /// <summary>
        /// Trimmed search texts shorter than this are ignored, and the unfiltered list for the
        /// current port is loaded instead.
        /// </summary>
        private const int MinimumFilterLength = 3;

        public DeviceBlueprint(IReadOnlyCollection<ViewModels.TreeStructure.ISupportName> siblings, PhysicalPort portRestriction)
                : base(DeviceDocument.MyDefaultName, siblings)
        {
            // The lock is static, so every new blueprint resets it for all of them: Undefined
            // unlocks the filter, and any other port locks it.
            ReadOnlyPortFilter = portRestriction != PhysicalPort.Undefined;
            // overrideReadOnly is needed because the lock has just been set, and the plain setter
            // would throw.
            if (portRestriction != PhysicalPort.Undefined && PortFilter != portRestriction)
                SetPortFilter(portRestriction, overrideReadOnly: true);
        }

        /// <summary>
        /// Static counterpart of instance change notifications, raised with a null sender for
        /// Models, ReadOnlyPortFilter, PortFilter and ModelsFilter.
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

        #region Library

        public static IReadOnlyList<DeviceDescription> Models
        {
            get
            {
                if (models_ != null)
                    return models_;
                // The first read builds the list without raising StaticPropertyChanged, so that no
                // notification fires from inside a getter.
                return ReGenerateModelsInternal(raisePropertyChanged: false);
            }
        }

        private static IReadOnlyList<DeviceDescription> SetModels(IEnumerable<DeviceDescription> models, bool raisePropertyChanged = true)
        {
            // Snapshots the sequence, so later narrowing filters a fixed list rather than
            // re-running a library query.
            models_ = models.ToList().AsReadOnly();
            if (raisePropertyChanged)
                StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(Models)));
            return models_;
        }

        private static bool readOnlyPortFilter_;

        public static bool ReadOnlyPortFilter
        {
            get => readOnlyPortFilter_;
            set
            {
                if (value == readOnlyPortFilter_)
                    return;
                readOnlyPortFilter_ = value;
                StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(ReadOnlyPortFilter)));
            }
        }

        private static PhysicalPort portFilter_ = PhysicalPort.Serial;

        public static PhysicalPort PortFilter
        {
            get => portFilter_;
            set => SetPortFilter(value);
        }

        private static void SetPortFilter(PhysicalPort portFilter, bool overrideReadOnly = false)
        {
            if (portFilter == portFilter_)
                return;

            // Only a real change is refused while locked. Setting the current value returns early
            // above without throwing.
            if (!overrideReadOnly && ReadOnlyPortFilter)
                throw new InvalidOperationException();

            portFilter_ = portFilter;
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(PortFilter)));
            // The list is only rebuilt if it has already been built. Otherwise the next Models
            // read builds it with the new port.
            if (models_ != null)
                ReGenerateModelsInternal(force: true);
        }

        /// <summary>
        /// True while models_ is the result of a search-text query rather than the plain port list.
        /// </summary>
        private static bool modelsFiltered_;

        private static string modelsFilter_;

        public static string ModelsFilter
        {
            get => modelsFilter_;
            set
            {
                if (value == modelsFilter_)
                    return;

                // Narrowing shortcut: with an active search "abc", the new text "abcd" contains
                // "abc" ignoring case, so the current list is filtered again instead of being
                // re-queried.
                bool filtered = modelsFiltered_
                            && value != null && modelsFilter_ != null
                            && value.ContainsIgnoreCase(modelsFilter_);

                modelsFilter_ = value;
                StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(ModelsFilter)));

                if (!filtered)
                {
                    // Any other change triggers a full rebuild. A new text under three characters
                    // gives back the unfiltered port list.
                    ReGenerateModelsInternal();
                    return;
                }

                //If pre-filtered again using narrower criterias, we already have the current source devices and only need to filter
                //these a second time, that is, from the initial filtered subset as currently present.

                string filter = DeviceDriverLibrary.CreateIndexedName(modelsFilter_.Trim());
                // The new text is normalized with CreateIndexedName and matched ordinally against
                // each model's IndexedName.
                SetModels(models_.Where(model => model.IndexedName.Contains(filter, StringComparison.Ordinal)));
            }
        }

        private static IReadOnlyList<DeviceDescription> models_;

        public DeviceDescription Model
        {
            get => model_;
            // Selecting a model renames the blueprint after it. Clearing the selection to null
            // keeps the current name.
            set
            {
                if (value == model_)
                    return;
                model_ = value;
                RaisePropertyChanged(nameof(Model));

                if (value != null)
                    ResetDefaultName(value.Name);
            }
        }

        private DeviceDescription model_;

        /// <summary>
        /// Does nothing until the list has been built once. After that it forces a fresh query, for
        /// example when the driver index changes.
        /// </summary>
        public static void ReGenerateModels()
        {
            if (models_ == null)
                return;
            ReGenerateModelsInternal(force: true);
        }

        private static IReadOnlyList<DeviceDescription> ReGenerateModelsInternal(bool force = false, bool raisePropertyChanged = true)
        {
            // A text of "  ab " trims to "ab", which has length 2 and falls through. A long enough
            // text always re-queries, whatever force says.
            if (ModelsFilter is { } v && MemoryExtensions.Trim(v.AsSpan()) is { Length: >= MinimumFilterLength } filter)
            {
                modelsFiltered_ = true;
                return SetModels(DeviceDriverLibrary.Instance.GetDevices(filter, PortFilter), raisePropertyChanged);
            }

            // The cached port list is reused unless a rebuild is forced or the previous list came
            // from a search text.
            if (models_ != null && !force && !modelsFiltered_)
                return models_;
            modelsFiltered_ = false;

            return SetModels(DeviceDriverLibrary.Instance.GetDevices(PortFilter), raisePropertyChanged);
        }

        #endregion

        #region Address

        private IPAddress address_;

        public IPAddress Address
        {
            get => address_;
            private set
            {
                // Compares by value with IPAddress.Equals, and a null-to-null assignment is a
                // no-op.
                if (value == null && address_ == null || value != null && value.Equals(address_))
                    return;
                address_ = value;
                RaisePropertyChanged(nameof(Address));
            }
        }

        private string addressAsString_;

        public string AddressAsString
        {
            get => addressAsString_;
            set
            {
                if (String.Equals(value, addressAsString_, StringComparison.Ordinal))
                    return;
                // The raw text is stored and announced before parsing, so an invalid entry stays
                // in the property.
                addressAsString_ = value;
                RaisePropertyChanged(nameof(AddressAsString));
                if (value is { Length: > 0 })
                {
                    // On failure ipAddress is null, so Address is cleared before the exception is
                    // raised. An empty or null text clears it without an exception.
                    bool ok = IPAddress.TryParse(value, out IPAddress ipAddress);
                    Address = ipAddress;
                    if (!ok)
                        throw new ArgumentException("Not a valid IP address", nameof(AddressAsString));
                }
                else
                    Address = null;
            }
        }

        #endregion
    }
}
