/*
 * Checks the dashboard's command line options, the field validation of the licence section, and
 * the process-wide message log. The CommandLine library's default parser reads the options.
 * LicenceMgmtSection reports its errors per property through GetErrors, HasErrors and
 * ErrorsChanged. AppLog.Append adds to MessageLogSection.Messages and sets AppLog.ReportFlag,
 * which MessageLogSection can clear.
 */
using BelroTra.Dashboard.ViewModels;
using CommandLine;
using WpfFramework.Utilities;
using Xunit;

namespace BelroTra.Tests;

public class CommandLineTests
{
    /// <summary>
    /// Parses with the library's shared default parser into CommandLineOptions.
    /// </summary>
    static ParserResult<CommandLineOptions> Parse(params string[] args) =>
        Parser.Default.ParseArguments<CommandLineOptions>(args);

    [Fact]
    public void ParsesASolutionPathAndOneDriverOption()
    {
        // The path is a plain value beside the flag; without it SolutionPath stays null.
        var dev = Parse("--dev-drivers", "C:\\Lab\\Lab.nsln").Value;
        var clone = Parse("--clone-drivers").Value;

        Assert.Equal((true, false, "C:\\Lab\\Lab.nsln"), (dev.DevDrivers, dev.CloneDrivers, dev.SolutionPath));
        Assert.Equal((false, true, null), (clone.DevDrivers, clone.CloneDrivers, clone.SolutionPath));
    }

    [Fact]
    public void RefusesBothDriverOptionsTogether()
    {
        // The two driver flags form a mutually exclusive set, so giving both yields NotParsed with
        // that error kind.
        var result = Parse("--dev-drivers", "--clone-drivers");

        Assert.Equal(ParserResultType.NotParsed, result.Tag);
        Assert.Contains(((NotParsed<CommandLineOptions>)result).Errors, e => e.Tag == ErrorType.MutuallyExclusiveSetError);
    }
}

public class LicenceMgmtSectionTests
{
    [Fact]
    public void EmptyFieldsAreErrorsUntilBothAreValid()
    {
        var section = new LicenceMgmtSection(null!);
        var changed = new List<string?>();
        section.ErrorsChanged += (_, e) => changed.Add(e.PropertyName);

        // A new section starts with both fields empty, so each field reports its own message.
        Assert.True(section.HasErrors);
        Assert.Equal(["Empty or invalid email address"], section.GetErrors("EmailAddress").Cast<string>());
        Assert.Equal(["Empty or invalid licence"], section.GetErrors("LicenceCode").Cast<string>());

        // A valid address clears only its own error, and HasErrors stays true until the code is
        // valid too; ErrorsChanged fires once per field whose error state changes, giving the two
        // names in order.
        section.EmailAddress = "jane.doe+lab@example.com";
        Assert.True(section.HasErrors);
        section.LicenceCode = "ABCD-1234";

        Assert.False(section.HasErrors);
        Assert.Empty(section.GetErrors("EmailAddress"));
        Assert.Equal(["EmailAddress", "LicenceCode"], changed);
    }

    /// <summary>
    /// Each row has one bad field and one good one: codes with edge spaces or only spaces, and
    /// addresses with no domain, an inner space or a doubled dot; exactly one error results.
    /// </summary>
    [Theory]
    [InlineData("jane.doe@example.com", " ABCD")]
    [InlineData("jane.doe@example.com", "ABCD ")]
    [InlineData("jane.doe@example.com", "   ")]
    [InlineData("jane.doe", "ABCD")]
    [InlineData("jane doe@example.com", "ABCD")]
    [InlineData("jane@example..com", "ABCD")]
    public void RefusesAnInvalidAddressOrCode(string emailAddress, string licenceCode)
    {
        var section = new LicenceMgmtSection(null!) { EmailAddress = emailAddress, LicenceCode = licenceCode };

        Assert.True(section.HasErrors);
        Assert.Single(section.GetErrors("EmailAddress").Cast<string>().Concat(section.GetErrors("LicenceCode").Cast<string>()));
    }

    [Fact]
    public void AValidFieldMadeInvalidAgainReportsItsErrorOnce()
    {
        var section = new LicenceMgmtSection(null!) { EmailAddress = "jane@example.com", LicenceCode = "ABCD" };
        var changed = 0;
        section.ErrorsChanged += (_, _) => changed++;

        // Empty and blank codes are both invalid, so the second assignment leaves the error state
        // as it is and ErrorsChanged fires only once.
        section.LicenceCode = "";
        section.LicenceCode = " ";

        Assert.True(section.HasErrors);
        Assert.Equal(1, changed);
    }
}

/// <summary>
/// The log is one per process, so these run alone: no other test's message can reach it meanwhile.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppLogCollection
{
    public const string Name = "AppLog";
}

[Collection(AppLogCollection.Name)]
public class MessageLogTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the log is created only on first use and the
    /// message list is emptied before every test.
    /// </summary>
    public MessageLogTests()
    {
        if (!AppLog.IsCreated)
            AppLog.Create();
        MessageLogSection.ClearMessages();
    }

    [Fact]
    public void LogEntriesReachTheMessageLogAndRaiseTheReportFlag()
    {
        var flags = new List<bool>();
        // Records the flag at each static property change of AppLog, whatever the property name.
        void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => flags.Add(AppLog.ReportFlag);
        AppLog.StaticPropertyChanged += OnChanged;
        try
        {
            AppLog.Append("Driver scan failed", "Drivers");
            // A message with no component is kept with a null component.
            AppLog.Append("=> bad line");

            var messages = MessageLogSection.Messages;
            Assert.Equal([("Drivers", "Driver scan failed"), (null, "=> bad line")],
                messages.Select(m => (m.Component, m.Text)));
            Assert.True(AppLog.ReportFlag);

            // Clearing the highlight lowers the flag but keeps the messages; the list read above
            // is the same instance that ClearMessages empties later.
            MessageLogSection.ClearIsHighlighted();
            Assert.False(AppLog.ReportFlag);
            Assert.Equal(2, messages.Count);

            AppLog.Append("again");
            MessageLogSection.ClearMessages();
            Assert.Empty(messages);
            Assert.False(AppLog.ReportFlag);
            // The flag is reported on each change only, not for every message.
            Assert.Equal([true, false, true, false], flags);
        }
        finally
        {
            // The handler sits on a static event, so it is removed even when an assertion fails,
            // and later tests don't run it.
            AppLog.StaticPropertyChanged -= OnChanged;
        }
    }

    [Fact]
    public void TheMessageLogKeepsTheLatest64()
    {
        // 70 messages against a limit of 64 drop the oldest six, leaving message 6 to message 69;
        // this relies on the constructor having emptied the log.
        for (var i = 0; i < 70; i++)
            AppLog.Append($"message {i}");

        var messages = MessageLogSection.Messages;
        Assert.Equal(64, messages.Count);
        Assert.Equal(("message 6", "message 69"), (messages[0].Text, messages[^1].Text));
    }
}
