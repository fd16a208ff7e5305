/*
 * Asks the configured server whether a newer panel exists, and downloads and starts its installer
 * with the host's process id, so that the installer can wait for CorelDRAW to close. Synchronous,
 * like its callers in Panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ElbeRa
{
    internal static class Updater
    {
        private const string Current = "0.2.4";

        /// <summary>
        /// For start, the version must be digits joined by dots with at least one dot: "0.3.0"
        /// passes, while "3" or "0.3-beta" throws before any request is made.
        /// </summary>
        public static object Request(string action, string server, int parent, string version)
        {
            if (string.IsNullOrEmpty(server)) throw new Exception("没有配置图醒服务器");
            if (action == "start" && (version == null || !Regex.IsMatch(version, @"^\d+(\.\d+)+$")))
                throw new Exception("版本号无效：" + version);
            try
            {
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                {
                    if (action == "status")
                    {
                        // A reply without a string version becomes an empty string, which fails
                        // Version.TryParse, so available is false; a latest of "0.3.0" compares
                        // above 0.2.4 and gives true.
                        var latest = Json.String(Json.Object(web.DownloadString(server + "/update/latest")), "version") ?? "";
                        Version v;
                        return new Dictionary<string, object>
                        {
                            { "current", Current }, { "latest", latest },
                            { "available", Version.TryParse(latest, out v) && v > Version.Parse(Current) }
                        };
                    }
                    var folder = Path.Combine(Program.Home, "update");
                    Directory.CreateDirectory(folder);
                    var file = Path.Combine(folder, "ElbeRa-" + version + ".exe");
                    // The installer is saved as update/ElbeRa-<version>.exe under the home folder;
                    // a WebException from this download or from the status query is rethrown as a
                    // plain Exception carrying its message.
                    web.DownloadFile(server + "/update/" + version, file);
                    Program.Log("update " + version);
                    // The file is started directly, with the update folder as its working
                    // directory, and the method returns once the process is launched, without
                    // waiting for it to finish.
                    Process.Start(new ProcessStartInfo(file, "--parent " + parent) { UseShellExecute = false, WorkingDirectory = folder });
                    return true;
                }
            }
            catch (WebException ex) { throw new Exception("连接图醒服务器失败：" + ex.Message); }
        }
    }
}
