using System;
using System.IO;
using System.Text;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Writes a save file so a stopped write can only lose that write and never the history: the new text
    /// is put down whole in its own file and then swapped into place, so the reader always meets either
    /// the old file or the new one, and the file it replaces is kept behind the new name for as long as
    /// the next write needs the slot. Nothing here says what the text is; the reading is the caller's.
    /// </summary>
    internal static class SafeFile
    {
        internal const string NewEnd = ".new";
        internal const string BackupEnd = ".bak";

        internal static void Write(string path, string text)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string fresh = path + NewEnd;
            // The file is written as UTF-8 without a byte order mark.
            File.WriteAllText(fresh, text, new UTF8Encoding(false));
            // File.Replace moves the old file to .bak as it swaps. The very first write has
            // nothing to replace, so it just moves the new file into place.
            if (File.Exists(path)) File.Replace(fresh, path, path + BackupEnd);
            else File.Move(fresh, path);
        }

        /// <summary>
        /// Reads the copy this box wrote last and says which one it found, so a file named outright is
        /// simply that and one found by falling back is said about. Returns null when no copy reads.
        /// </summary>
        internal static T Read<T>(string path, Func<string, T> parse, Action<string> log, out string text) where T : class
        {
            text = null;
            // The main file is tried first, then the backup, then a .new that a stopped write may
            // have left behind.
            string[] copies = { path, path + BackupEnd, path + NewEnd };
            string last = null;
            foreach (string copy in copies)
            {
                if (!File.Exists(copy))
                {
                    // last records why the main file was passed over, so the fallback message can
                    // say so.
                    if (copy == path) last = "missing";
                    continue;
                }
                T value = null;
                string body = null;
                try
                {
                    body = File.ReadAllText(copy, Encoding.UTF8);
                    value = parse(body);
                }
                catch (Exception e)
                {
                    if (log != null) log("could not read " + copy + ": " + e.Message);
                }
                if (value == null)
                {
                    if (copy == path) last = "unreadable";
                    else if (log != null) log(copy + " does not read either");
                    continue;
                }
                if (copy != path && log != null) log(path + " was " + last + ", so " + copy + " was read instead");
                text = body;
                return value;
            }
            if (last == "unreadable" && log != null) log(path + " is unreadable and has no copy that reads");
            return null;
        }
    }
}
