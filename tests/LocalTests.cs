/*
 * Runs the panel as a separate process and checks its local file work: the data store, the
 * clipboard, the save, open and folder dialogs, the file tokens they return, and the refusals for
 * bad input. Dialog methods are sent with PanelRun.Send, which does not wait. The dialog is then
 * answered through xdotool, and only after that is the reply collected with Reply. Each test
 * reaches the real screen, clipboard and temporary folders, so the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ElbeRa.Tests
{
    public class LocalTests
    {
        static string Folder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test gets its own new,
            // empty folder.
            var folder = Path.Combine(Path.GetTempPath(), "elbera-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Waits for the panel's dialog of that title, focuses it, then does what xdotool's "then" says.
        static void Dialog(string title, string then)
        {
            // The ^ and $ anchors make xdotool match only a window whose whole name is the title.
            // "--sync" makes search and windowfocus wait until the window exists and has focus, so
            // the commands in "then" reach the dialog.
            PanelRun.Xdotool("search --sync --onlyvisible --name \"^" + title + "$\" windowfocus --sync sleep 1 " + then);
        }

        // Types into the named file dialog's name box and presses Enter.
        static void Answer(string title, string text)
        {
            // The text is typed one key every 10 ms inside single quotes, so spaces and double
            // quotes reach the name box as typed.
            Dialog(title, "type --delay 10 '" + text + "'");
            // Return goes in a second xdotool call, after typing has finished.
            PanelRun.Xdotool("key Return");
        }

        [Fact]
        public void StoreWritesAndReadsBack()
        {
            using (var panel = new PanelRun())
            {
                Assert.Equal(true, PanelRun.Ok(panel.Call("store.write", new { name = "settings.json", text = "{\"a\":1}" })));
                // A second write to the same name replaces the first, as the read below shows.
                Assert.Equal(true, PanelRun.Ok(panel.Call("store.write", new { name = "settings.json", text = "{\"a\":2}" })));
                Assert.Equal("{\"a\":2}", PanelRun.Ok(panel.Call("store.read", new { name = "settings.json" })));
                // Only settings.json is in the data folder afterwards, so the writes leave no
                // other file next to it.
                Assert.Equal(new[] { "settings.json" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(panel.Home, "data")), Path.GetFileName));
            }
        }

        [Fact]
        public void StoreRefusesBadNamesAndReadsMissingAsNull()
        {
            using (var panel = new PanelRun())
            {
                Assert.Null(PanelRun.Ok(panel.Call("store.read", new { name = "none.json" })));
                // The names refused are a parent path, a leading dot, an empty name, a slash and
                // 65 characters. All of them get the same error text.
                foreach (var name in new[] { "../x", ".hidden", "", "a/b", new string('a', 65) })
                    Assert.Equal("数据文件名无效", panel.Call("store.write", new { name, text = "x" })["error"]);
            }
        }

        [Fact]
        public void ClipboardTakesTextOf1To4000Characters()
        {
            using (var panel = new PanelRun())
            {
                Assert.Equal(true, PanelRun.Ok(panel.Call("clipboard.write", new { text = "图醒 clipboard" })));
                // xclip prints the system clipboard, so this checks the text the panel put there,
                // not a value kept inside the panel.
                var xclip = Process.Start(new ProcessStartInfo("xclip", "-o -selection clipboard") { UseShellExecute = false, RedirectStandardOutput = true });
                Assert.Equal("图醒 clipboard", xclip.StandardOutput.ReadToEnd());
                Assert.Equal("内容无效", panel.Call("clipboard.write", new { text = "" })["error"]);
                // 4001 characters is one past the 4000 that the test name allows.
                Assert.Equal("内容无效", panel.Call("clipboard.write", new { text = new string('x', 4001) })["error"]);
            }
        }

        [Fact]
        public void SaveDialogThenFileWrite()
        {
            var folder = Folder();
            using (var panel = new PanelRun())
            {
                // Send returns at once because the reply does not come until the dialog is closed.
                // Answer has to run before Reply.
                var id = panel.Send("dialog.save", new { name = "result.txt", ext = "txt" });
                Answer("Save As", Path.Combine(folder, "result.txt"));
                var token = (string)PanelRun.Ok(panel.Reply(id));
                Assert.Equal(true, PanelRun.Ok(panel.Call("file.write", new { token, text = "第一行\nline 2" })));
                Assert.Equal("第一行\nline 2", File.ReadAllText(Path.Combine(folder, "result.txt")));
                // The same token can be written again, and base64 content replaces the whole file:
                // only the three bytes remain.
                Assert.Equal(true, PanelRun.Ok(panel.Call("file.write", new { token, base64 = Convert.ToBase64String(new byte[] { 0, 1, 2 }) })));
                Assert.Equal(new byte[] { 0, 1, 2 }, File.ReadAllBytes(Path.Combine(folder, "result.txt")));
            }
        }

        [Fact]
        public void OpenDialogThenFileRead()
        {
            var folder = Folder();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "文本");
            File.WriteAllBytes(Path.Combine(folder, "b.png"), new byte[] { 137, 80, 78, 71 });
            using (var panel = new PanelRun())
            {
                var id = panel.Send("dialog.open", new { exts = "txt;png", multi = true });
                // Several files are given in one name box, each path in double quotes and
                // separated by spaces.
                Answer("Open", "\"" + Path.Combine(folder, "a.txt") + "\" \"" + Path.Combine(folder, "b.png") + "\"");
                // JavaScriptSerializer turns JSON arrays into ArrayList and objects into
                // Dictionary<string, object>. The entries come in the order the files were given.
                var files = (System.Collections.ArrayList)PanelRun.Ok(panel.Reply(id));
                Assert.Equal(2, files.Count);
                var a = (Dictionary<string, object>)files[0];
                var b = (Dictionary<string, object>)files[1];
                Assert.Equal("a.txt", a["name"]);
                Assert.Equal(4, b["size"]);
                Assert.Equal("文本", PanelRun.Ok(panel.Call("file.read", new { token = a["token"] })));
                // With binary true the content comes back as base64: "iVBORw==" is the four bytes
                // written above.
                Assert.Equal("iVBORw==", PanelRun.Ok(panel.Call("file.read", new { token = b["token"], binary = true })));
            }
        }

        [Fact]
        public void FolderDialogThenFolderWriteNeverOverwrites()
        {
            var home = Folder();
            // PanelRun applies setup after it sets HOME, so this HOME wins, and the folder the
            // dialog opens on is the fresh one.
            using (var panel = new PanelRun(setup: start => start.EnvironmentVariables["HOME"] = home))
            {
                var id = panel.Send("dialog.folder");
                // The tree's "Personal" node is HOME; then OK.
                Dialog("Browse For Folder", "mousemove --window %1 100 87 click 1 sleep 0.5 mousemove --window %1 175 296 click 1");
                var token = PanelRun.Ok(panel.Reply(id));
                Assert.Equal("out.png", PanelRun.Ok(panel.Call("folder.write", new { token, name = "out.png", base64 = "aGVsbG8=" })));
                // The "../" part is dropped, and because out.png already exists the name gets "
                // (2)" instead of overwriting it.
                Assert.Equal("out (2).png", PanelRun.Ok(panel.Call("folder.write", new { token, name = "../out.png", base64 = "d29ybGQ=" })));
                Assert.Equal("hello", File.ReadAllText(Path.Combine(home, "out.png")));
                Assert.Equal("world", File.ReadAllText(Path.Combine(home, "out (2).png")));
            }
        }

        [Fact]
        public void CancelledDialogsAndBadTokensAndLargeFilesAreRefused()
        {
            var folder = Folder();
            // SetLength makes a file of 16,777,217 bytes, one byte over 16 MiB, without writing
            // any content.
            using (var big = File.Create(Path.Combine(folder, "big.png"))) big.SetLength(16L * 1024 * 1024 + 1);
            using (var panel = new PanelRun())
            {
                var open = panel.Send("dialog.open");
                Answer("Open", Path.Combine(folder, "big.png"));
                // A dialog.open with no payload still returns a list of entries, each with a
                // token.
                var token = ((Dictionary<string, object>)((System.Collections.ArrayList)PanelRun.Ok(panel.Reply(open)))[0])["token"];
                Assert.Equal("big.png 太大", panel.Call("file.read", new { token })["error"]);
                var save = panel.Send("dialog.save");
                Dialog("Save As", "key Escape");
                // A cancelled save is not an error: the reply is ok and its data is null.
                Assert.Null(PanelRun.Ok(panel.Reply(save)));
                open = panel.Send("dialog.open");
                Dialog("Open", "key Escape");
                // A cancelled open is ok too, with an empty list.
                Assert.Empty((System.Collections.ArrayList)PanelRun.Ok(panel.Reply(open)));
                // "f0" is a token string made up by the test. Both file.read and folder.write
                // answer it with the same expired-file error.
                Assert.Equal("文件已失效，请重新选择", panel.Call("file.read", new { token = "f0" })["error"]);
                Assert.Equal("文件已失效，请重新选择", panel.Call("folder.write", new { token = "f0", name = "x.png", base64 = "" })["error"]);
            }
        }

        [Fact]
        public void OpenUrlRefusesAnythingButHttps()
        {
            // Plain http, file, javascript and a bare word are all refused.
            using (var panel = new PanelRun())
                foreach (var url in new[] { "http://example.com/", "file:///etc/passwd", "javascript:alert(1)", "elbera" })
                    Assert.Equal("链接无效", panel.Call("openUrl", new { url })["error"]);
        }
    }
}
