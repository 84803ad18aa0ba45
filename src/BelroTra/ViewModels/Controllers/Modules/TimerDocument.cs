/*
 * Models a timer with a positive timeout, three linked auto-start flags and one "Timeout" event
 * handler. AutoStartAll is kept equal to AutoStartKeyPress && AutoStartIOPort. Each flag setter
 * updates the others, raises change notices and rewrites one AutoStart attribute holding "All",
 * "KeyPress", "IO" or null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers.Modules;

[DisplayName]
internal class TimerDocument : ComponentBase, IDocumentNode, INode, ISupportName, ISupportNameEx, IHaveEventHandlers
{
    public const string MyDefaultName = "Unnamed";
    public static readonly XName MyXName = "Timer";
    private const int DefaultTimeout = 30000;
    private const string KeyPress = "KeyPress";
    private const string IOPort = "IO";
    private const string All = "All";
    private static readonly string[] EventHandlerNames = ["Timeout"];
    private static readonly XName TimeoutXName = "Timeout";
    private static readonly XName AutoStartXName = "AutoStart";
    private int timeout_;
    private Boolean autoStartKeyPress_;
    private Boolean autoStartIOPort_;
    private Boolean autoStartAll_;

    /// <summary>
    /// A null name becomes "Unnamed".
    /// </summary>
    public TimerDocument(TimerContainer parent, NodeModel parentModel, String name, XElement element) : base(new NodeModel(MyXName, element), parent, name ?? MyDefaultName)
    {
        this.Model.InitAndConnect(this, parentModel);
        // The validator accepts only positive timeouts; the default is 30000.
        this.timeout_ = this.Model.DefineAttributeSetDefault(TimeoutXName, DefaultTimeout, timeout =>
        {
            return timeout > 0;
        });

        String autoStart = this.Model.DefineAttribute(AutoStartXName, null, true);
        if (autoStart != null)
        {
            // Values are compared ordinally. "All" sets all three flags, and an unknown value
            // leaves all of them false.
            if (autoStart.Equals(All, StringComparison.Ordinal))
            {
                this.autoStartKeyPress_ = true;
                this.autoStartIOPort_ = true;
                this.autoStartAll_ = true;
            }
            else if (autoStart.Equals(KeyPress, StringComparison.Ordinal))
            {
                this.autoStartKeyPress_ = true;
            }
            else if (autoStart.Equals(IOPort, StringComparison.Ordinal))
            {
                this.autoStartIOPort_ = true;
            }

        }

        this.EventHandlerSection = new EventHandlerSection(this, Model, this.Model.GetChildElement(EventHandlerSection.GetXName()), EventHandlerNames);
        this.AddChild(this.EventHandlerSection);
    }

    public Int32 Timeout
    {
        get
        {
            return timeout_;
        }
        set
        {
            // Zero or negative timeouts throw, which matches the validator used at load.
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            if (value == timeout_)
            {
                return;
            }
            timeout_ = value;
            Model.SetAttribute(TimeoutXName, value);
            RaisePropertyChanged(nameof(Timeout));
        }
    }


    public Boolean AutoStartKeyPress
    {
        get => this.autoStartKeyPress_;
        set
        {
            if (value == this.autoStartKeyPress_)
            {
                return;
            }
            this.autoStartKeyPress_ = value;
            this.RaisePropertyChanged(nameof(this.AutoStartKeyPress));
            // AutoStartAll follows both flags. With IOPort already true, setting KeyPress true
            // turns All on, and clearing KeyPress turns it off.
            Boolean flag = (value && this.autoStartIOPort_);
            if (flag != this.autoStartAll_)
            {
                this.autoStartAll_ = flag;
                this.RaisePropertyChanged(nameof(this.AutoStartAll));
            }

            this.SetAutoStartAttribute();
        }
    }

    public Boolean AutoStartIOPort
    {
        get => this.autoStartIOPort_;
        set
        {
            if (value == this.autoStartIOPort_)
            {
                return;
            }
            this.autoStartIOPort_ = value;
            this.RaisePropertyChanged(nameof(this.AutoStartIOPort));
            Boolean flag = (value && this.autoStartKeyPress_);
            if (flag != this.autoStartAll_)
            {
                this.autoStartAll_ = flag;
                this.RaisePropertyChanged(nameof(this.AutoStartAll));
            }

            this.SetAutoStartAttribute();
        }
    }

    public Boolean AutoStartAll
    {
        get => this.autoStartAll_;
        set
        {
            if (value == this.autoStartAll_)
            {
                return;
            }
            this.autoStartAll_ = value;
            this.RaisePropertyChanged(nameof(this.AutoStartAll));
            // Setting All pushes the same value into both flags, raising a notice only for the
            // flags that actually change.
            if (this.autoStartKeyPress_ != value)
            {
                this.autoStartKeyPress_ = value;
                this.RaisePropertyChanged(nameof(this.AutoStartKeyPress));
            }
            if (this.autoStartIOPort_ != value)
            {
                this.autoStartIOPort_ = value;
                this.RaisePropertyChanged(nameof(this.AutoStartIOPort));
            }

            this.SetAutoStartAttribute();
        }
    }

    private void SetAutoStartAttribute()
    {
        String v;
        // Both flags give "All", key press alone gives "KeyPress", IO alone gives "IO", and
        // neither gives null.
        if (this.AutoStartKeyPress)
        {
            if (this.AutoStartIOPort)
            {
                v = All;
            }
            else
            {
                v = KeyPress;
            }
        }
        else if (this.AutoStartIOPort)
        {
            v = IOPort;
        }
        else
        {
            v = null;
        }

        // Writes the chosen value, or "None" for null, to the trace output.
        Trace.WriteLine(v ?? "None");
        this.Model.SetAttribute(AutoStartXName, v);
    }

    public EventHandlerSection EventHandlerSection { get; }

    public EventHandlerDocument GetTimeoutEventHandler()
    {
        // EventHandlerNames holds the single name "Timeout", and this returns the section's first
        // handler.
        return this.EventHandlerSection.EventHandlers[0];
    }
}
