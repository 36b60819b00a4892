/*
 * Appends timestamped lines to addin.log in a per-user QualaNo folder under local application
 * data. Any failure while logging is swallowed, so callers never see it.
 */
using System;
using System.IO;

namespace QualaNo.Desktop
{
    internal static class Log
    {
        public static void Write(string s)
        {
            try
            {
                // The folder is ensured on every write. The "s" format gives a sortable local
                // timestamp with no time zone.
                string dir = Paths.Data();
                File.AppendAllText(Path.Combine(dir, "addin.log"),
                    DateTime.Now.ToString("s") + " " + s + Environment.NewLine);
            }
            catch { }
        }
    }

    internal static class Paths
    {
        /// <summary>%LOCALAPPDATA%\QualaNo, created if missing.</summary>
        public static string Data()
        {
            string d = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QualaNo");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
