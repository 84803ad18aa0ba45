/*
 * Holds a page's buttons. It loads them from XML through ButtonDocument's element factory, creates
 * new buttons at a given page position, and swaps a button for a new instance of another type at
 * the same child index. The child index doubles as the page position passed to each button.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.Buttons;

internal class ButtonContainer : SectionNode<ButtonDocument>
{
    private const string MyTitle = "Buttons";
    private static readonly XName MyXName = "Buttons";
    /// <summary>
    /// Default names indexed by page position, so CreateButton needs pagePosition from 0 to 15.
    /// Position 2, for example, gets "Three".
    /// </summary>
    private static readonly string[] DefaultButtonNames =
    [
        "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen",
        "Fourteen", "Fifteen", "Sixteen"
    ];

    private static readonly String DefaultRotaryName = "Rotary";

    public static XName GetXName()
    {
        return MyXName;
    }

    public ButtonContainer(PageDocument parent, NodeModel parentModel, XElement element)
        : base(new NodeModel(MyXName, element), parent, MyTitle)
    {
        this.Model.InitAndConnect(this, parentModel);
        // The model is connected before children load, so each child can connect itself under this
        // container's model.
        this.LoadChildren(this.Create);
    }

    public IReadOnlyList<ButtonDocument> Buttons => this.Children;

    private ButtonDocument Create(int index, XElement element)
    {
        return ButtonDocument.Create(this, this.Model, index, element);
    }

    public ButtonDocument CreateButton(Int32 pagePosition)
    {
        String defaultName = ButtonContainer.DefaultButtonNames[pagePosition];
        var b = CoreButtonDocument.Create(this, this.Model, pagePosition, defaultName);
        this.AddChild(b);
        return b;
    }


    public ButtonDocument CreateRotary(Int32 pagePosition)
    {
        String defaultName = DefaultRotaryName;
        var b = RotaryButtonBase.Create(this, this.Model, pagePosition, defaultName);
        this.AddChild(b);
        return b;
    }

    internal void ReplaceButton(ButtonDocument button, ButtonType type)
    {
        if (button.Type == type)
        {
            return;
        }

        // Index -1 means the button is not a child here, which raises ArgumentException.
        Int32 index = this.Children.IndexOf(button);
        if (index == -1)
        {
            throw new ArgumentException("not a button of", nameof(button));
        }

        // The replacement keeps the old button's name and uses its child index as the page
        // position. A request for the same type returns earlier with no change.
        ButtonDocument newButton = ButtonDocument.Create(this, this.Model, index, type, button.Name);
        this.SwapChildAt(index, newButton);
    }
}
