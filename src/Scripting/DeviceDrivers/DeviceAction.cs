/*
 * Describes a named device action built from a request code and an optional response code, grouped
 * under a section that defaults to "Actions". The script text for the action is built from the
 * codes' formatted lines on first read and then cached.
 */
using System.Text;
using Scripting.DeviceClients;

namespace Scripting.DeviceDrivers;

internal sealed class DeviceAction: IDeviceElement
{
  #region Properties

  public const string DefaultSection = "Actions";
  private string sourceCode_;
  /// <summary>
  /// True only when no section was passed; passing "Actions" explicitly gives false even though
  /// `Section` is the same.
  /// </summary>
  public bool IsDefaultSection { get; }
  public string Section { get; }
  public string Name { get; }
  public string Definition { get; }
  public ClientCode ReqCode { get; }
  public ClientCode RespCode { get; }

  public string SourceCode
  {
    get
    {
      if (this.sourceCode_ != null)
        return this.sourceCode_;

      // One line per code, each ending in '\n'; `ReqCode` must be non-null by the first read.
      return this.sourceCode_ = this.RespCode == null
        ? this.ReqCode.FormattedLine + '\n'
        : this.ReqCode.FormattedLine + '\n' + this.RespCode.FormattedLine + '\n';
    }
  }

  #endregion

  #region Constructors

  public DeviceAction(string name, ClientCode reqCode, ClientCode respCode = null)
    : this(null, name, reqCode, respCode)
  {
  }

  public DeviceAction(string section, string name, ClientCode reqCode, ClientCode respCode = null)
  {
    this.IsDefaultSection = section == null;
    this.Section = section ?? DefaultSection;
    this.Name = name;
    this.Definition = MakeDefinition(name);
    this.ReqCode = reqCode;
    this.RespCode = respCode;
  }

  #endregion

  #region Methods

  /// <summary>
  /// Appends "()" to the name; for example, "Power" gives "Power()".
  /// </summary>
  public static string MakeDefinition(string name)
  {
    var sb = new StringBuilder();
    sb.Append(name).Append("()");
    return sb.ToString();
  }
  #endregion
}
