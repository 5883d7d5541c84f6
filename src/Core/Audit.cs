/*
 * Keeps the audit files under Folder. Add appends timestamped entries to Log/<traceId>.txt,
 * SaveClient appends to Client/<traceId>_<suffix>.txt, SaveXml overwrites an .xml file, and
 * BookingLog appends to one shared file. Every read, write and the clean-up in Deletefile holds
 * the same lock, so threads of this process never interleave on a file. Write creates any missing
 * subfolder, so callers need no setup beyond the AuditFolder setting.
 */
using System;
using System.Configuration;
using System.IO;

namespace Core
{
    /// <summary>
    /// Plain text files under the folder that the AuditFolder setting names (relative to the program's folder).
    /// </summary>
    public static class Audit
    {
        /// <summary>
        /// Built once, when the class is first used; if AuditFolder is absent, Path.Combine gets
        /// null and the type fails to initialize.
        /// </summary>
        public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["AuditFolder"]);
        private static readonly object Sync = new object();

        public static void Add(string traceId, string eventType, string title, string detail)
        {
            Write("Log/" + traceId + ".txt", DateTime.Now + " " + eventType + " " + title + Environment.NewLine + detail + Environment.NewLine, true);
        }

        public static void SaveClient(string traceId, string text, string suffix)
        {
            Write("Client/" + traceId + "_" + suffix + ".txt", text + Environment.NewLine, true);
        }

        public static void SaveXml(string name, string xml, string folder)
        {
            Write(Path.Combine(folder, name + ".xml"), xml, false);
        }

        public static string FetchHotelXml(string name, string folder)
        {
            // A file that does not exist yields an empty string, not an exception.
            string path = Path.Combine(Folder, folder, name + ".xml");
            lock (Sync)
                return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static void BookingLog(string text)
        {
            Write("BookingLog.txt", text, true);
        }

        /// <summary>Drops the audit files older than a day.</summary>
        public static void Deletefile()
        {
            lock (Sync)
                foreach (string file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-1))
                        File.Delete(file);
        }

        private static void Write(string name, string text, bool append)
        {
            string path = Path.Combine(Folder, name);
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (append)
                    File.AppendAllText(path, text);
                else
                    File.WriteAllText(path, text);
            }
        }
    }
}
