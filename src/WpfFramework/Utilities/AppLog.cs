/*
 * Keeps one application log: every appended message is kept for a crash file, while the newest
 * ones are exposed as an observable list and a static ReportFlag that signals unseen messages. On
 * an unhandled exception it writes all messages and the exception chain to a timestamped file,
 * then disposes itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using WpfFramework.Mvvm.Collections;

namespace WpfFramework.Utilities;

internal sealed class AppLog : IDisposable {
  public static bool IsCreated => instance_ is not null;
  public static AppLog Instance => instance_ ?? throw new InvalidOperationException();

  /// <summary>
  /// The constructor throws if an instance exists, and Dispose does not clear instance_, so a
  /// second Create always throws and leaves the first instance in place.
  /// </summary>
  public static void Create() {
    instance_ = new AppLog();
  }

  AppLog() {
    if (instance_ is not null)
      throw new InvalidOperationException();
    readOnlyReport_ = new ObservableList<AppLogMessage>(report_);
    AppDomain.CurrentDomain.UnhandledException += AppDomain_UnhandledException;
  }

  ~AppLog() {
    Dispose(false);
  }

  void IDisposable.Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  public static void Dispose() {
    if (instance_ is not null)
      ((IDisposable)instance_).Dispose();
  }

  /// <summary>
  /// The finalizer passes false and only detaches the handler, leaving managed lists untouched as
  /// is usual during finalization.
  /// </summary>
  void Dispose(bool disposing) {
    if (disposed_)
      return;
    AppDomain.CurrentDomain.UnhandledException -= AppDomain_UnhandledException;
    if (disposing)
      messages_.Clear();
    disposed_ = true;
  }

  public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

  public static bool ReportFlag => instance_ is not null && instance_.reportFlag_;

  /// <summary>
  /// Gives an empty array before Create, so callers need not check IsCreated.
  /// </summary>
  public static IReadOnlyList<AppLogMessage> Messages => instance_ is null
      ? Array.Empty<AppLogMessage>()
      : instance_.readOnlyReport_;

  /// <summary>
  /// Appends before Create are dropped silently.
  /// </summary>
  public static void Append(string text) {
    instance_?.OnAppend(new AppLogMessage(text));
  }

  public static void Append(string text, params string[] components) {
    instance_?.OnAppend(new AppLogMessage(text, components));
  }

  public static void Append(AppLogMessage message) {
    instance_?.OnAppend(message);
  }

  void OnAppend(AppLogMessage message) {
    messages_.Add(message);
    // report_ holds at most 64 messages: at 64 the oldest is removed first, so the 65th append
    // drops the first, while messages_ is never trimmed.
    while (report_.Count >= ReportMessageLimit)
      report_.RemoveAt(0);
    report_.Add(message);
    // The event fires only when the flag turns from false to true, so many appends raise it once
    // until the flag is cleared.
    if (!reportFlag_) {
      reportFlag_ = true;
      StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(
          nameof(ReportFlag)));
    }
  }

  public static void Clear() {
    instance_?.OnClear();
  }

  /// <summary>
  /// Empties only the report; messages_ keeps everything for the crash file.
  /// </summary>
  void OnClear() {
    report_.Clear();
    OnClearReportFlag();
  }

  public static void ClearReportFlag() {
    instance_?.OnClearReportFlag();
  }

  void OnClearReportFlag() {
    if (reportFlag_) {
      reportFlag_ = false;
      StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(
          nameof(ReportFlag)));
    }
  }

  void AppDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args) {
    TextWriter? writer = OpenLogFile().Stream;
    if (writer is not null) {
      WriteLogFile(writer, (Exception)args.ExceptionObject);
      writer.Dispose();
    }
    Dispose();
  }

  (TextWriter? Stream, string Path) OpenLogFile() {
    // The folder is AppLog under the personal folder when present, else the application folder,
    // and the file is named by local time to the second. Text files last accessed over seven days
    // ago are deleted first, and any failure yields a null writer.
    string folderPath = AppFolder.JoinPath("AppLog");
    string fileName = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";
    string logPath = Path.Combine(folderPath, fileName);
    try {
      if (Directory.Exists(folderPath)) {
        DateTime expiration = DateTime.Now.AddDays(-7);
        foreach (string path in Directory.EnumerateFiles(folderPath, "*.txt")) {
          if (File.GetLastAccessTime(path) < expiration)
            File.Delete(path);
        }
      } else {
        Directory.CreateDirectory(folderPath);
      }
      return (File.CreateText(logPath), logPath);
    } catch {
      return (Stream: null, logPath);
    }
  }

  void WriteLogFile(TextWriter writer, Exception? e) {
    try {
      foreach (AppLogMessage message in messages_)
        writer.WriteLine(message.ToString());
      writer.WriteLine("UNEXPECTED TERMINATION");
      // Follows only the InnerException chain, outermost first.
      for (Exception? ex = e; ex is not null; ex = ex.InnerException) {
        writer.WriteLine("************ " + ex.GetType().FullName);
        writer.WriteLine("Message    : " + ex.Message);
        writer.WriteLine("StackTrace : ");
        writer.WriteLine(ex.StackTrace);
      }
    } catch { }
  }

  const int ReportMessageLimit = 64;

  static AppLog? instance_;

  bool disposed_;
  readonly List<AppLogMessage> messages_ = new List<AppLogMessage>();
  readonly NotifyingList<AppLogMessage> report_ = new NotifyingList<AppLogMessage>();
  readonly ObservableList<AppLogMessage> readOnlyReport_;
  bool reportFlag_;
}
