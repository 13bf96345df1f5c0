using System;
using System.IO;
using System.Text;

namespace MidgardPlus.Lodge;

/// <summary>How Lodge writes its files: the next version is written whole under a new name and only then swapped into place, keeping the previous one as a backup.</summary>
internal static class SafeFile
{
  internal const string NewEnd = ".new";
  internal const string BackupEnd = ".bak";

  internal static void Write(string path, string text)
  {
    string? folder = Path.GetDirectoryName(path);
    if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
    string staged = path + NewEnd;
    // Written without a byte order mark. The whole text goes to the staged file first, so a failed
    // write leaves the current file untouched.
    File.WriteAllText(staged, text, new UTF8Encoding(false));
    // File.Replace needs an existing destination, so the first save moves the staged file into
    // place instead, and no backup exists yet.
    if (File.Exists(path))
      File.Replace(staged, path, path + BackupEnd);
    else
      File.Move(staged, path);
  }

  /// <summary>The file, or the first copy that parses: the file itself, then its backup, then its staged version.</summary>
  internal static T? Read<T>(string path, Func<string, T?> parse, Action<string>? log, out string? text) where T : class
  {
    text = null;
    // Tried in this order, so a backup is preferred over a staged write that may never have been
    // swapped in.
    string[] candidates = [path, path + BackupEnd, path + NewEnd];
    string? why = null;
    foreach (string file in candidates)
    {
      // Only the main file's state goes into the report; a missing backup or staged file is passed
      // over silently.
      if (!File.Exists(file)) { if (file == path) why = "missing"; continue; }
      T? value = null;
      string? read = null;
      try
      {
        read = File.ReadAllText(file, Encoding.UTF8);
        value = parse(read);
      }
      catch (Exception problem) { log?.Invoke("could not read " + file + ": " + problem.Message); }
      if (value == null)
      {
        if (file == path) why = "unreadable";
        else log?.Invoke(file + " does not read either");
        continue;
      }
      // "why" was set when the main file was tried first, so it reads "missing" or "unreadable"
      // here.
      if (file != path) log?.Invoke(path + " was " + why + ", so " + file + " was read instead");
      text = read;
      return value;
    }
    if (why == "unreadable") log?.Invoke(path + " is unreadable and has no copy that reads");
    return null;
  }
}
