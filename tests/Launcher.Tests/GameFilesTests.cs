using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Ionic.Zip;
using JaldeNia;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Launcher.Tests
{
    [Collection("launcher")]
    public class GameFilesTests
    {
        private const long ServerTime = 1700000000;
        private static readonly string Zipped = string.Concat(Enumerable.Repeat("[Engine]\r\nKey=Value\r\n", 100));
        private readonly LauncherFixture launcher;

        public GameFilesTests(LauncherFixture launcher)
        {
            this.launcher = launcher;
        }

        // lists the game's files on the server stand-in, and serves them: zipped ones as zip archives
        private JArray ServeGame(string game, string plain, bool withZipped = true, long zipSize = 0, params string[] forDelete)
        {
            var files = new JArray { ServeFile(game, "readme.txt", plain, false, zipSize) };
            if (withZipped)
                files.Add(ServeFile(game, "system\\l2.ini", Zipped, true, zipSize));
            launcher.Serve("api/game_update." + game + ".json", new JObject
            {
                ["result_json_files_arr"] = files,
                ["files_for_delete"] = new JArray(forDelete.Select(name => new JObject { ["local_name"] = name })),
            }.ToString());
            launcher.Serve("api/game_update.get_last_update.json", "{\"result_arr\":[{\"game\":\"" + game + "\",\"last_update\":\"2024\"}]}");
            launcher.Serve("api/dns_records.json", "{\"all_a_records\":[{\"a_record\":\"127.0.0.1\"}]}");
            return files;
        }

        private JObject ServeFile(string game, string localName, string content, bool zipped, long zipSize)
        {
            var bytes = Encoding.UTF8.GetBytes(content);
            var serverName = game + "/" + localName.Replace('\\', '/') + (zipped ? ".zip" : "");
            Directory.CreateDirectory(Path.GetDirectoryName(launcher.ServerData + "files/" + serverName));
            if (zipped)
            {
                using (var zip = new ZipFile())
                {
                    zip.AddEntry(Path.GetFileName(localName.Replace('\\', '/')), bytes);
                    zip.Save(launcher.ServerData + "files/" + serverName);
                }
            }
            else
            {
                File.WriteAllBytes(launcher.ServerData + "files/" + serverName, bytes);
            }
            return new JObject
            {
                ["server_name"] = serverName,
                ["local_name"] = localName,
                ["size"] = bytes.Length,
                ["zip_size"] = zipSize > 0 ? zipSize : new FileInfo(launcher.ServerData + "files/" + serverName).Length,
                ["md5_hash"] = BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", ""),
                ["file_time_last_writed"] = ServerTime.ToString(),
                ["is_important"] = 1,
                ["already_downloaded"] = 0,
                ["prev_downloaded"] = 0,
            };
        }

        private static Games.GameType Game(string game)
        {
            return (Games.GameType)Enum.Parse(typeof(Games.GameType), game);
        }

        // the status that a check of the game's files ends in
        private Games.GameStatus Check(string game, string mode)
        {
            Games.Status(Game(game), Games.GameStatus.deleting);
            launcher.Call("checkFiles", game, mode);
            LauncherFixture.WaitFor(() => Games.Status(Game(game)) != Games.GameStatus.deleting && Games.Status(Game(game)) != Games.GameStatus.checking);
            return Games.Status(Game(game));
        }

        private string GameFolder(string game)
        {
            var folder = LauncherFixture.TempFolder();
            launcher.Call("setGamePath", game, folder);
            return folder;
        }

        private static void WriteAtServerTime(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            File.SetLastWriteTimeUtc(path, DateTimeOffset.FromUnixTimeSeconds(ServerTime).UtcDateTime);
        }

        [Fact]
        public void GameSizeIsTheSumOfTheListedSizes()
        {
            ServeGame("RemasteredNew", "twelve bytes");

            launcher.Call("getGameSize", "RemasteredNew", "onSize");
            Assert.Equal("script: onSize('" + (12 + Zipped.Length) + "')", launcher.Script("onSize"));

            launcher.Serve("api/game_update.Essence.json", "{\"result_json_files_arr\":[{\"size\":\"3000000000\"},{\"size\":\"5\"}]}");
            launcher.Call("getGameSize", "Essence", "onBigSize");
            Assert.Equal("script: onBigSize('3000000005')", launcher.Script("onBigSize"));

            launcher.Serve("api/game_update.Essence.json", "<html>");
            launcher.Call("getGameSize", "Essence", "onNoSize");
            Assert.Equal("script: onNoSize('')", launcher.Script("onNoSize"));
        }

        [Fact]
        public void FreeSpaceIsThatOfThePathsDrive()
        {
            launcher.Call("getFreeSpace", Path.GetTempPath(), "onFree");
            var bytes = (double)LauncherFixture.Answer(launcher.Script("onFree"));
            Assert.True(bytes > 0 && bytes % (1024 * 1024) == 0);
        }

        [Fact]
        public void DownloadInstallsPlainAndZippedFilesAndLeavesTheGameReady()
        {
            ServeGame("l2rOld", "plain content");
            var folder = GameFolder("l2rOld");
            Assert.Equal(Games.GameStatus.needinstall, Check("l2rOld", "Full"));

            launcher.Call("startDownload", "l2rOld");
            LauncherFixture.WaitFor(() => Games.Version(Games.GameType.l2rOld) == 2024, 120);

            Assert.Equal(Games.GameStatus.readytoplay, Games.Status(Games.GameType.l2rOld));
            Assert.Equal("plain content", File.ReadAllText(folder + "readme.txt"));
            Assert.Equal(Zipped, File.ReadAllText(Path.Combine(folder, "system", "l2.ini")));
            Assert.Equal(ServerTime, new DateTimeOffset(File.GetLastWriteTimeUtc(folder + "readme.txt")).ToUnixTimeSeconds());
            Assert.False(Directory.Exists(folder + "temp"));
            var total = 13 + new FileInfo(launcher.ServerData + "files/l2rOld/system/l2.ini.zip").Length;
            launcher.Printed("script: setDownloadDataAmount('{\"percent\":100.0,\"bytes_downloaded\":" + total + ",\"bytes_total\":" + total + ",");
        }

        [Fact]
        public void AMissingOrEmptyGameFolderNeedsInstall()
        {
            ServeGame("Essence", "x");
            launcher.Call("setGamePath", "Essence", LauncherFixture.TempFolder() + "missing");
            Assert.Equal(Games.GameStatus.needinstall, Check("Essence", "Fast"));
            GameFolder("Essence");
            Assert.Equal(Games.GameStatus.needinstall, Check("Essence", "Fast"));
        }

        [Theory]
        [InlineData("Full", Games.GameStatus.needupdate, Games.GameStatus.needupdate, Games.GameStatus.needupdate)]
        [InlineData("Fast", Games.GameStatus.readytoplay, Games.GameStatus.needupdate, Games.GameStatus.readytoplay)]
        [InlineData("VeryFast", Games.GameStatus.readytoplay, Games.GameStatus.needupdate, Games.GameStatus.readytoplay)]
        public void CheckModesCompareSizeTimeAndHash(string mode, Games.GameStatus otherBytesSameTime, Games.GameStatus otherBytesOtherTime, Games.GameStatus exceptedOtherSize)
        {
            var files = ServeGame("RemasteredNew", "original", false);
            var folder = GameFolder("RemasteredNew");
            WriteAtServerTime(folder + "readme.txt", "original");
            Assert.Equal(Games.GameStatus.readytoplay, Check("RemasteredNew", mode));

            WriteAtServerTime(folder + "readme.txt", "0riginal");
            Assert.Equal(otherBytesSameTime, Check("RemasteredNew", mode));
            File.SetLastWriteTimeUtc(folder + "readme.txt", DateTime.UtcNow);
            Assert.Equal(otherBytesOtherTime, Check("RemasteredNew", mode));
            WriteAtServerTime(folder + "readme.txt", "longer than the original");
            Assert.Equal(Games.GameStatus.needupdate, Check("RemasteredNew", mode));

            // a file the server marks as excepted is left as it is, except by a full check
            files[0]["is_except"] = "1";
            launcher.Serve("api/game_update.RemasteredNew.json", new JObject { ["result_json_files_arr"] = files, ["files_for_delete"] = new JArray() }.ToString());
            Assert.Equal(exceptedOtherSize, Check("RemasteredNew", mode));
        }

        [Fact]
        public void ACheckDeletesListedFilesOnlyInsideTheGameFolder()
        {
            var folder = GameFolder("RemasteredNew");
            var outside = Path.Combine(Path.GetDirectoryName(folder.TrimEnd('/')), "outside.txt");
            File.WriteAllText(outside, "keep");
            File.WriteAllText(folder + "old.txt", "old");
            WriteAtServerTime(folder + "readme.txt", "kept");
            ServeGame("RemasteredNew", "kept", false, 0, "old.txt", "..\\outside.txt");

            Assert.Equal(Games.GameStatus.readytoplay, Check("RemasteredNew", "Fast"));
            Assert.False(File.Exists(folder + "old.txt"));
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public void TooLittleDiskSpaceIsRefused()
        {
            ServeGame("Essence", "x", false, 1L << 60);
            GameFolder("Essence");
            Check("Essence", "Fast");

            launcher.Call("startDownload", "Essence");
            Assert.Contains("Недостаточно места", launcher.Printed("script: backendModal.showBackendMessage('Недостаточно"));
            LauncherFixture.WaitFor(() => Games.Status(Games.GameType.Essence) == Games.GameStatus.needupdate);
        }

        [Fact]
        public void ADownloadThatCannotStartLeavesTheGameToUpdate()
        {
            ServeGame("Essence", "served", false);
            var folder = GameFolder("Essence");
            File.WriteAllText(folder + "readme.txt", "a file the game client holds");
            using (new FileStream(folder + "readme.txt", FileMode.Open, FileAccess.Read, FileShare.None))
            {
                launcher.Call("startDownload", "Essence");
                Assert.Contains("readme.txt", launcher.Printed("script: backendModal.showBackendMessage("));
                LauncherFixture.WaitFor(() => Games.Status(Games.GameType.Essence) == Games.GameStatus.needupdate && launcher.Form.back.Visible);
            }

            File.WriteAllText(folder + "temp", "a file where the download's temp folder goes");
            Games.Status(Games.GameType.Essence, Games.GameStatus.downloading);
            launcher.Form.Invoke(new Action(() => launcher.Form.back.Visible = false));
            launcher.Call("startDownload", "Essence");
            LauncherFixture.WaitFor(() => Games.Status(Games.GameType.Essence) == Games.GameStatus.needupdate && launcher.Form.back.Visible);
        }

        [Fact]
        public void APausedDownloadStaysPaused()
        {
            ServeGame("Essence", "pause me", false);
            var folder = GameFolder("Essence");
            Check("Essence", "Fast");

            launcher.Call("startDownload", "Essence");
            LauncherFixture.WaitFor(() => Games.Status(Games.GameType.Essence) == Games.GameStatus.downloading);
            launcher.Call("pauseDownload", "Essence");
            Assert.Equal(Games.GameStatus.paused, Games.Status(Games.GameType.Essence));
            LauncherFixture.WaitFor(() => !Directory.Exists(folder + "temp"), 120);
            Assert.Equal(Games.GameStatus.paused, Games.Status(Games.GameType.Essence));
        }

        [Fact]
        public void ThePauseButtonPausesTheSelectedGame()
        {
            launcher.Call("setSelectedGame", "RemasteredNew");
            Games.Status(Games.GameType.RemasteredNew, Games.GameStatus.downloading);

            launcher.Form.Invoke(new Action(() => launcher.Form.btnPause.PerformClick()));
            Assert.Equal(Games.GameStatus.paused, Games.Status(Games.GameType.RemasteredNew));
            launcher.Call("setSelectedGame", "l2rOld");
        }

        [Fact]
        public void StopLeavesTheGameToUpdate()
        {
            Games.Status(Games.GameType.RemasteredNew, Games.GameStatus.paused);

            launcher.Call("stopDownload", "RemasteredNew");
            Assert.Equal(Games.GameStatus.needupdate, Games.Status(Games.GameType.RemasteredNew));
        }

        [Fact]
        public void RemoveGameDeletesItsFilesAndForgetsItsPath()
        {
            ServeGame("RemasteredNew", "remove me");
            var folder = GameFolder("RemasteredNew");
            WriteAtServerTime(folder + "readme.txt", "remove me");
            WriteAtServerTime(Path.Combine(folder, "system", "l2.ini"), Zipped);

            launcher.Call("removeGame", "RemasteredNew", "onRemovePercent", "onRemoved");
            Assert.Equal("script: onRemoved('done')", launcher.Script("onRemoved"));
            Assert.Equal("script: onRemovePercent(50)", launcher.Printed("script: onRemovePercent(50)"));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            Assert.Equal(Games.GameStatus.needinstall, Games.Status(Games.GameType.RemasteredNew));
            Assert.Equal("null", launcher.Call("getGamePath", "RemasteredNew"));
        }

        // a game client that writes the arguments it was started with beside itself
        private string GameClient(string game)
        {
            var folder = GameFolder(game);
            Directory.CreateDirectory(folder + "system");
            File.WriteAllText(Path.Combine(folder, "system", "l2.exe"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "system", "l2.exe")).WaitForExit();
            return Path.Combine(folder, "system") + Path.DirectorySeparatorChar;
        }

        [Fact]
        public void StartGameRunsTheClientWithTheAccountAndCountsTheRun()
        {
            var system = GameClient("l2rOld");
            launcher.Call("setGameStartAction", "minimizeandtray");
            launcher.Call("setCommandLineArgs", "l2rOld", "-windowed");
            var runs = GameAccountHistories.Instance().getAll(Games.GameType.l2rOld).Where(h => h.GameAccount == "hero").Sum(h => h.RunGameCount);

            launcher.Call("startGame", "l2rOld", "hero", "pw", "proxy-1");
            LauncherFixture.WaitFor(() => File.Exists(system + "args.txt"));
            LauncherFixture.WaitFor(() => !launcher.Form.ShowInTaskbar);
            Assert.Equal("-windowed account=hero password=pw proxy=proxy-1", File.ReadAllText(system + "args.txt").Trim());
            Assert.Equal(runs + 1, GameAccountHistories.Instance().getAll(Games.GameType.l2rOld).Single(h => h.GameAccount == "hero").RunGameCount);
            launcher.Form.Form1ShowInTaskbar = true;

            // a client that can't be started counts no run and leaves the launcher in sight
            File.Delete(system + "l2.exe");
            launcher.Call("startGame", "l2rOld", "hero", "pw");
            System.Threading.Thread.Sleep(2000);
            Assert.True(launcher.Form.ShowInTaskbar);
            Assert.Equal(runs + 1, GameAccountHistories.Instance().getAll(Games.GameType.l2rOld).Single(h => h.GameAccount == "hero").RunGameCount);
            launcher.Call("setGameStartAction", "minimize");
        }

        [Fact]
        public void EssenceStartsWithItsIniAndThePasswordTheServerKeeps()
        {
            var system = GameClient("Essence");
            launcher.Serve("app/get_account_password.json", "{\"password\":\"from-server\"}");

            launcher.Call("startGame", "Essence", "hero", "", "proxy-1");
            LauncherFixture.WaitFor(() => File.Exists(system + "args.txt"));
            Assert.Equal("-ini=L2L.ini account=hero password=from-server", File.ReadAllText(system + "args.txt").Trim());
            Assert.Equal(L2Ini.Essence, File.ReadAllText(system + "L2L.ini").Trim());

            // a password the server padded with zeros alone is no password
            launcher.Serve("app/get_account_password.json", "{\"password\":\"\\u0000\\u0000\\u0000\"}");
            File.Delete(system + "args.txt");
            launcher.Call("startGame", "Essence", "hero", "", "proxy-1");
            LauncherFixture.WaitFor(() => File.Exists(system + "args.txt"));
            Assert.Equal("-ini=L2L.ini", File.ReadAllText(system + "args.txt").Trim());
        }

        [Fact]
        public void ATransferredAccountAsksThePageForAPassword()
        {
            var system = GameClient("RemasteredNew");
            launcher.Serve("app/get_account_password.json", "{\"password\":\"auto_add\"}");
            launcher.Call("setCommandLineArgs", "RemasteredNew", "");

            launcher.Call("startGame", "RemasteredNew", "o'ld", "");
            Assert.Equal("script: changeTransferedAccountPassword('o\\'ld')", launcher.Script("changeTransferedAccountPassword"));
            LauncherFixture.WaitFor(() => File.Exists(system + "args.txt"));
            Assert.Equal("proxy=", File.ReadAllText(system + "args.txt").Trim());
        }

        // answers the folder dialog, once it is open, with the button named text
        private void AnswerFolderDialog(string text)
        {
            new System.Threading.Thread(() =>
            {
                Form dialog = null;
                LauncherFixture.WaitFor(() => (dialog = launcher.Form.Invoke(new Func<Form>(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != launcher.Form))) as Form) != null);
                dialog.Invoke(new Action(() => Buttons(dialog).First(b => b.Text == text).PerformClick()));
            }).Start();
        }

        private static System.Collections.Generic.IEnumerable<Button> Buttons(Control control)
        {
            return control.Controls.OfType<Button>().Concat(control.Controls.Cast<Control>().SelectMany(Buttons));
        }

        [Fact]
        public void FolderBrowserDialogAnswersTheChosenFolderOrCancel()
        {
            AnswerFolderDialog("Cancel");
            Assert.Equal("cancel", (string)JObject.Parse(launcher.Call("folderBrowserDialog"))["status"]);

            AnswerFolderDialog("OK");
            var chosen = JObject.Parse(launcher.Call("folderBrowserDialog"));
            Assert.EndsWith("\\", (string)chosen["current_path"]);
        }

        [Fact]
        public void OpenLinkHandsTheUrlToTheSystem()
        {
            Assert.Equal("success", launcher.Call("openLink", "https://example.test/page"));
            LauncherFixture.WaitFor(() => File.Exists(launcher.Opened) && File.ReadAllText(launcher.Opened).Contains("https://example.test/page"));
        }
    }
}
