/*
 * Drives a model picker with three optional filters (family, button count, rotary) over 15
 * controller descriptors built once in the static constructor. Setting a filter stores it, raises
 * its notice and calls RefreshLists, which recomputes the matching models and narrows each option
 * list to values still present among them. Lists raise notices only when their contents change.
 * The instance constructor fills the lists unfiltered first, because RefreshLists compares against
 * them; Model is chosen separately and filters never change it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WpfFramework.Mvvm;
using WpfFramework.Utilities;

namespace Scripting.Controllers
{
    class ControllerSelector : ObservableObject
    {
        /// <summary>
        /// This order sets the order of ModelList and of the values in each option list, since
        /// Distinct keeps first occurrences.
        /// </summary>
        static readonly string[] controllers_ = new[] {
               "KC4V", "KC4VE", "KC6", "KC6E", "KC6V", "KC6VE", "KC8V", "KC8VE", "KC10", "KC10E",
               "KCS4", "KCS4V", "KCS6", "KCS6V", "KCS8",
        };
        static readonly ControllerDesc[] controllerDescs_ = new ControllerDesc[controllers_.Length];
        /// <summary>
        /// CreateEx throws on a misspelled entry, so a bad name surfaces on first use of the type,
        /// wrapped in a TypeInitializationException.
        /// </summary>
        static ControllerSelector()
        {
            for (var i = 0; i < controllers_.Length; ++i)
                controllerDescs_[i] = ControllerDesc.CreateEx(controllers_[i]);
        }

        public string? Model { 
            get => descriptor_?.Model;
            set {
                if (value == Model) return;
                // Null clears the selection. Any other value must be one of the 15 models,
                // whatever the filters are, or First throws InvalidOperationException.
                descriptor_ = value == null ? null : controllerDescs_.First(d => value == d.Model);
                RaisePropertyChanged();
                // Descriptor has no setter, so its change notice is raised here together with
                // Model's.
                RaisePropertyChanged(nameof(Descriptor));
            }
        }
        public ControllerDesc? Descriptor => descriptor_;
        public string[] ModelList { get; private set; }

        public NameValuePair<ControllerFamily?>[] FamilyList { get; private set; }
        public ControllerFamily? Family {
            get => family_;
            set
            {
                // An unchanged value returns early, so there is no redundant notice or list
                // rebuild.
                if (value == family_) return;
                family_ = value;
                RaisePropertyChanged();
                RefreshLists();
            }
        }
        public NameValuePair<int?>[] ButtonCountList { get; private set; }
        public int? ButtonCount {
            get => buttonCount_;
            set
            {
                if (value == buttonCount_) return;
                buttonCount_ = value;
                RaisePropertyChanged();
                RefreshLists();
            }
        }
        public NameValuePair<bool?>[] RotaryList { get; private set; }
        public bool? Rotary {
            get => rotary_;
            set
            {
                if (value == rotary_) return;
                rotary_ = value;
                RaisePropertyChanged();
                RefreshLists();
            }
        }

        /// <summary>
        /// Label for the null entry that leads every option list; null is what the filter
        /// properties treat as no restriction.
        /// </summary>
        const string DoNotCare = "Don't care";

        private ControllerDesc? descriptor_ = null;
        private ControllerFamily? family_ = null;
        private int? buttonCount_ = null;
        private bool? rotary_ = null;

        /// <summary>
        /// A descriptor matches when each filter is null or equals its field. Example: Family KCS
        /// with Rotary true matches KCS4V and KCS6V, giving ButtonCountList [Don't care, 4, 6] and
        /// a FamilyList of Don't care plus KCS. When nothing matches, ModelList is empty and each
        /// option list holds only Don't care.
        /// </summary>
        private void RefreshLists()
        {
            var c = new List<ControllerDesc>(controllerDescs_.Length);
            var models = new List<string>(controllerDescs_.Length);
            foreach (var controllerDesc in controllerDescs_)
                if ((!family_.HasValue || controllerDesc.Family == family_.Value) &&
                    (!buttonCount_.HasValue || controllerDesc.ButtonCount == buttonCount_.Value) &&
                    (!rotary_.HasValue || controllerDesc.Rotary == rotary_.Value))
                {
                    c.Add(controllerDesc);
                    models.Add(controllerDesc.Model);
                }
            // SequenceEqual throws if ModelList is null, which is why the constructor fills it
            // first.
            if (!models.SequenceEqual(ModelList))
            {
                ModelList = models.ToArray();
                RaisePropertyChanged(nameof(ModelList));
            }

            var fl = new List<NameValuePair<ControllerFamily?>>(controllerDescs_.Length + 1) { new NameValuePair<ControllerFamily?>(DoNotCare, null) };
            fl.AddRange(c.Select(d => d.Family).Distinct().Select(f => new NameValuePair<ControllerFamily?>(f.ToString(), f)));
            // Entries are compared using NameValuePair's own equality.
            if (!fl.SequenceEqual(FamilyList))
            {
                FamilyList = fl.ToArray();
                RaisePropertyChanged(nameof(FamilyList));
            }

            var bl = new List<NameValuePair<int?>>(controllerDescs_.Length + 1) { new NameValuePair<int?>(DoNotCare, null) };
            bl.AddRange(c.Select(d => d.ButtonCount).Distinct().Select(c => new NameValuePair<int?>(c.ToString(), c)));
            if (!bl.SequenceEqual(ButtonCountList))
            {
                ButtonCountList = bl.ToArray();
                RaisePropertyChanged(nameof(ButtonCountList));
            }

            var rol = new List<NameValuePair<bool?>>(controllerDescs_.Length + 1) { new NameValuePair<bool?>(DoNotCare, null) };
            rol.AddRange(c.Select(d => d.Rotary).Distinct().Select(r => new NameValuePair<bool?>(r.ToString(), r)));
            if (!rol.SequenceEqual(RotaryList))
            {
                RotaryList = rol.ToArray();
                RaisePropertyChanged(nameof(RotaryList));
            }
        }

        /// <summary>
        /// Raises no notices and yields what RefreshLists gives with every filter null: all 15
        /// models, two families, button counts 4, 6, 8, 10 and rotary values true then false.
        /// </summary>
        public ControllerSelector()
        {
            var models = new List<string>(controllerDescs_.Length);
            models.AddRange(controllerDescs_.Select(d => d.Model));
            ModelList = models.ToArray();

            var fl = new List<NameValuePair<ControllerFamily?>>(controllerDescs_.Length + 1) { new NameValuePair<ControllerFamily?>(DoNotCare, null) };
            fl.AddRange(controllerDescs_.Select(d => d.Family).Distinct().Select(f => new NameValuePair<ControllerFamily?>(f.ToString(), f)));
            FamilyList = fl.ToArray();

            var bl = new List<NameValuePair<int?>>(controllerDescs_.Length + 1) { new NameValuePair<int?>(DoNotCare, null) };
            bl.AddRange(controllerDescs_.Select(d => d.ButtonCount).Distinct().Select(c => new NameValuePair<int?>(c.ToString(), c)));
            ButtonCountList = bl.ToArray();

            var rol = new List<NameValuePair<bool?>>(controllerDescs_.Length + 1) { new NameValuePair<bool?>(DoNotCare, null) };
            rol.AddRange(controllerDescs_.Select(d => d.Rotary).Distinct().Select(r => new NameValuePair<bool?>(r.ToString(), r)));
            RotaryList = rol.ToArray();
        }

        public void Reset()
        {
            // With no filter set there is nothing to clear and no refresh.
            if (family_ == null && buttonCount_ == null && rotary_ == null) return;
            // Each set filter is cleared and announced, then the lists are rebuilt once at the
            // end; the selected Model is kept.
            if (family_.HasValue)
            {
                family_ = null;
                RaisePropertyChanged("Family");
            }
            if (buttonCount_.HasValue)
            {
                buttonCount_ = null;
                RaisePropertyChanged("ButtonCount");
            }
            if (rotary_.HasValue)
            {
                rotary_ = null;
                RaisePropertyChanged("Rotary");
            }
            RefreshLists();
        }
    }
}
