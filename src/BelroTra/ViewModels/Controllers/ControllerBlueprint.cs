/*
 * Supplies the default name for a new controller from a selector shared by all blueprints, and
 * follows the selector's model number as it changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Scripting.Controllers;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers
{
   internal class ControllerBlueprint : FactoryBlueprint
   {
      private const string FallbackModel = "KC8V";
      

      public static ControllerSelector Selector { get; } = new();
      private static readonly ControllerDesc fallbackControllerDesc_ = ControllerDesc.CreateEx(FallbackModel);

      /// <summary>
      /// Uses a weak event subscription, so the shared static selector does not keep this blueprint
      /// alive.
      /// </summary>
      public ControllerBlueprint(IReadOnlyCollection<ISupportName> siblings) : base(Selector.Model ?? ControllerDocument.GetDefaultName(), siblings)
      {
         PropertyChangedEventManager.AddHandler(Selector, OnSelectorPropertyChanged, nameof(Selector.Model));
      }

      /// <summary>
      /// Falls back to a descriptor built from FallbackModel when the selector has none.
      /// </summary>
      public static ControllerDesc GetControllerDesc() => Selector.Descriptor ?? fallbackControllerDesc_;
      
      private void OnSelectorPropertyChanged(object? sender, PropertyChangedEventArgs e)
      {
         // A null model number keeps the current default name.
         if (Selector.Model is {} modelNumber)
         {
            ResetDefaultName(modelNumber);
         }
      }
   }
}
