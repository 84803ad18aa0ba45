/*
 * Validates names typed into bindings: they must be non-blank and pass
 * SolutionSupport.ValidateName. With a BindingExpression owner it also rejects names that clash
 * with siblings. The binding's ResolvedSource picks how siblings are found: a FactoryBlueprint, a
 * NewThemeBlueprint's theme library, or an INode's parent. The sibling list for the last blueprint
 * or node is cached through a weak reference, so repeated keystrokes reuse it while the same
 * source stays alive.
 */
using BelroTra.ViewModels;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.Forms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using WpfFramework.Controls;

namespace BelroTra.Views.ValidationRules;
class NameValidator : ValidationRule
{
    /// <summary>
    /// Runs on the converted value before it reaches the source; false means it is not run when the
    /// target updates.
    /// </summary>
    public NameValidator() : base(ValidationStep.ConvertedProposedValue, false) { }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        // This overload checks only emptiness and syntax; the overload below also checks siblings.
        if (value is not string name || string.IsNullOrWhiteSpace(name))
            return new ValidationResult(false, "Name cannot be empty.");
        if (!SolutionSupport.ValidateName(name))
            return new ValidationResult(false, "Invalid name.");
        return ValidationResult.ValidResult;
    }

    /// <summary>
    /// Weak, so the cache does not keep a blueprint, node or sibling list alive.
    /// </summary>
    private WeakReference<CachedData>? cachedDataRef_;
    public override ValidationResult Validate(object value, CultureInfo cultureInfo, BindingExpressionBase owner)
    {
        if (value is not string name || string.IsNullOrWhiteSpace(name))
            return new ValidationResult(false, "Name cannot be empty");
        if (!SolutionSupport.ValidateName(name))
            return new ValidationResult(false, "Invalid name");

        if (owner is BindingExpression expression)
        {
            var source = expression.ResolvedSource;

            if (source is FactoryBlueprint blueprint)
            {
                // The cache is rebuilt when it is empty, was collected, or belongs to a different
                // blueprint.
                if (cachedDataRef_ is null || !cachedDataRef_.TryGetTarget(out var cachedData) || blueprint != cachedData.Blueprint)
                {
                    cachedData = new(blueprint);
                    cachedDataRef_ = new(cachedData);
                }

                // NameMatch decides equality; any single match makes the name a duplicate.
                if (cachedData.Siblings.Any(sibling => SolutionSupport.NameMatch(name, sibling)))
                    return new ValidationResult(false, "Duplicate name");
            }
            else if (source is NewThemeBlueprint newThemeBlueprint) // NewThemeForm
            {
                // Here the check asks the theme library, which matches on both key and name, and
                // uses no cache.
                if (newThemeBlueprint.ThemeLibrary.ContainsKeyOrName(name))
                    return new ValidationResult(false, "Duplicate name");
            }
            else if (source is INode node)
            {
                if (cachedDataRef_ is null || !cachedDataRef_.TryGetTarget(out var cachedData) || node != cachedData.Node)
                {
                    cachedData = new(node);
                    cachedDataRef_ = new(cachedData);
                }

                // The sibling check runs only when the name differs from the node's current name;
                // for a node named A, typing A again passes without a lookup.
                if (name != node.Name && cachedData.Siblings.Any(sibling => SolutionSupport.NameMatch(name, sibling)))
                    return new ValidationResult(false, "Duplicate name");
            }
        }

        return ValidationResult.ValidResult;
    }
    /// <summary>
    /// Holds one source (node or blueprint) with its sibling list; only the property that matches
    /// the constructor used is set.
    /// </summary>
    private sealed class CachedData
    {
        public INode? Node { get; }
        public FactoryBlueprint? Blueprint { get; }
        public IReadOnlyCollection<ISupportName> Siblings { get; }
        public CachedData(INode node)
        {
            Node = node;
            var parentNode = node.Parent;

            // Children of a ControlNodeManager section are compared against every control node,
            // copied into a list when the cache is built.
            if (parentNode.Parent is ControlNodeManager controlNodeManager)
            {
                Siblings = controlNodeManager.GetControlNodes().ToList();
            }
            else if (parentNode is ButtonStyle buttonStyle)
            {
                // Visual states are compared only with the other states of the same button style.
                Siblings = buttonStyle.VisualStates;
            }
            else if (parentNode is ISectionNode sectionNode)
            {
                Siblings = sectionNode.Children;
            }
            else Siblings = Array.Empty<ISupportName>();
        }

        public CachedData(FactoryBlueprint blueprint)
        {
            Blueprint = blueprint;
            Siblings = blueprint.Siblings;
        }
    }


}
