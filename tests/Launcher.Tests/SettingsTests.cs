/*
 * Tests the launcher's synchronous getters and setters, which answer through Call's return value
 * as strings such as "true", "7" or "null". Many tests store values, then use ResetSingleton or
 * ReloadGames so the values must come back without the objects that received them. Some tests read
 * the current user's registry or set Games statuses and Form1's static fields directly. Since
 * every test shares one launcher, some clear lists before they start and some set values back at
 * the end.
 */
using System.IO;
using System.Linq;
using JaldeNia;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Launcher.Tests
{
    [Collection("launcher")]
    public class SettingsTests
    {
        private readonly LauncherFixture launcher;

        public SettingsTests(LauncherFixture launcher)
        {
            this.launcher = launcher;
        }

        [Fact]
        public void LauncherSettingsAreKeptAcrossAFreshLoad()
        {
            // One setter for each setting, followed by dropping the held Settings instance, so
            // every getter below reads a value that had to be kept outside that object.
            launcher.Call("setLanguage", "en");
            launcher.Call("setAutoLoginSetting", true);
            launcher.Call("setStartWithWindowsTray", true);
            launcher.Call("setMinimizeAtClose", true);
            launcher.Call("setGameStartAction", "minimizeandtray");
            launcher.Call("setDefaultInstallPath", "/games/");
            launcher.Call("setMaxDownloadThreads", 7);
            launcher.Call("setAutoUpdate", false);
            launcher.Call("setClientAutoUpdaterInterval", 15);
            launcher.Call("setIsEnabledLogs", false);
            launcher.Call("setIsShowLocalGameAccountsScreen", false);
            launcher.Call("setSelectedGame", "Essence");
            launcher.Call("setUserAccountActivation", "activated");
            launcher.Call("setSelectedProxy", "proxy-2");
            launcher.Call("setNotificationUniqueIds", "1,2,3");
            LauncherFixture.ResetSingleton(typeof(Settings));

            // Booleans come back as "true" or "false", and numbers as their decimal text.
            Assert.Equal("en", launcher.Call("getLanguage"));
            Assert.Equal("true", launcher.Call("getAutoLoginSetting"));
            Assert.Equal("true", launcher.Call("getStartWithWindowsTray"));
            Assert.Equal("true", launcher.Call("getMinimizeAtClose"));
            Assert.Equal("minimizeandtray", launcher.Call("getGameStartAction"));
            Assert.Equal("/games/", launcher.Call("getDefaultInstallPath"));
            Assert.Equal("7", launcher.Call("getMaxDownloadThreads"));
            Assert.Equal("false", launcher.Call("getAutoUpdate"));
            Assert.Equal("15", launcher.Call("getClientAutoUpdaterInterval"));
            Assert.Equal("false", launcher.Call("getIsEnabledLogs"));
            Assert.Equal("false", launcher.Call("getIsShowLocalGameAccountsScreen"));
            Assert.Equal("Essence", launcher.Call("getSelectedGame"));
            Assert.Equal("activated", launcher.Call("getUserAccountActivation"));
            Assert.Equal("proxy-2", launcher.Call("getSelectedProxy"));
            Assert.Equal("1,2,3", launcher.Call("getNotificationUniqueIds"));

            // These values are set back once the checks have passed; the launcher stays up for the
            // other tests.
            launcher.Call("setIsEnabledLogs", true);
            launcher.Call("setMinimizeAtClose", false);
            launcher.Call("setSelectedGame", "l2rOld");
        }

        [Fact]
        public void UnknownValuesAndTooFewThreadsAreNotTaken()
        {
            // "ru" is taken, "de" is not, and after 0 threads the getter reports "1".
            launcher.Call("setLanguage", "ru");
            launcher.Call("setLanguage", "de");
            launcher.Call("setMaxDownloadThreads", 0);

            Assert.Equal("ru", launcher.Call("getLanguage"));
            Assert.Equal("1", launcher.Call("getMaxDownloadThreads"));
        }

        [Fact]
        public void StartWithWindowsAddsAndRemovesTheLauncherToRun()
        {
            // Enabling adds a value named FenlaTor under the current user's Run key, and disabling
            // removes it.
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            launcher.Call("setStartWithWindows", true);
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(run).GetValue("FenlaTor"));
            Assert.Equal("true", launcher.Call("getStartWithWindows"));

            launcher.Call("setStartWithWindows", false);
            Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("FenlaTor"));
        }

        [Fact]
        public void GameSettingsAreKeptAcrossAFreshLoad()
        {
            // Set without a trailing separator; defaultGamePath below shows how the game's name is
            // appended to it.
            launcher.Call("setDefaultInstallPath", "/games");
            launcher.Call("setGamePath", "RemasteredNew", "/games/remastered");
            launcher.Call("setCommandLineArgs", "RemasteredNew", "-windowed");
            launcher.Call("setIsAutoUpdate", "RemasteredNew", true);
            launcher.Call("setGameVersion", "RemasteredNew", 42);
            // Statuses are set just before the reload. l2rOld, marked needinstall, loses its path,
            // while RemasteredNew, marked readytoplay, keeps all its values.
            Games.Status(Games.GameType.RemasteredNew, Games.GameStatus.readytoplay);
            Games.Status(Games.GameType.l2rOld, Games.GameStatus.needinstall);
            launcher.Call("setGamePath", "l2rOld", "/games/old");
            LauncherFixture.ReloadGames();

            // a game that was never installed comes back with its defaults
            Assert.Equal("null", launcher.Call("getGamePath", "l2rOld"));

            // The path comes back with a trailing backslash.
            Assert.Equal("/games/remastered\\", launcher.Call("getGamePath", "RemasteredNew"));
            Assert.Equal("-windowed", launcher.Call("getCommandLineArgs", "RemasteredNew"));
            Assert.Equal("true", launcher.Call("getIsAutoUpdate", "RemasteredNew"));
            Assert.Equal("42", launcher.Call("getGameVersion", "RemasteredNew"));
            // For example, "/games" + "\" + "RemasteredNew" + "\" gives "/games\RemasteredNew\".
            Assert.Equal("/games\\RemasteredNew\\", launcher.Call("defaultGamePath", "RemasteredNew"));
        }

        [Fact]
        public void LocalGameAccountsAreAddedOnceDeletedAndKept()
        {
            // Cleared first so accounts left by earlier tests don't change the list.
            launcher.Call("delAllLocalGameAccounts", "Essence");
            Assert.Equal("true", launcher.Call("addLocalGameAccount", "Essence", "bob", "pw", "main"));
            // A second "bob" answers "false" and keeps the first password, "pw", which is checked
            // below. An empty last argument does not stop "ann" from being added.
            Assert.Equal("false", launcher.Call("addLocalGameAccount", "Essence", "bob", "other", "second"));
            Assert.Equal("true", launcher.Call("addLocalGameAccount", "Essence", "ann", "pw2", ""));
            // Essence is marked readytoplay so its accounts come back after the reload.
            Games.Status(Games.GameType.Essence, Games.GameStatus.readytoplay);
            LauncherFixture.ReloadGames();

            var accounts = JArray.Parse(launcher.Call("getLocalGameAccounts", "Essence"));
            Assert.Equal(new[] { "bob", "ann" }, accounts.Select(a => (string)a["Login"]));
            Assert.Equal("pw", (string)accounts[0]["Password"]);

            launcher.Call("delLocalGameAccount", "Essence", "bob");
            Assert.Equal("ann", (string)JArray.Parse(launcher.Call("getLocalGameAccounts", "Essence")).Single()["Login"]);

            launcher.Call("delAllLocalGameAccounts", "Essence");
            // With no accounts left, the getter answers "{}" and not an empty array.
            Assert.Equal("{}", launcher.Call("getLocalGameAccounts", "Essence"));
        }

        [Fact]
        public void MasterAccountsAreListedRemovedAndCleared()
        {
            launcher.Call("clearMAccounts", "onClear0");
            // Waiting for the callback makes sure the clear has finished before new entries are
            // recorded.
            launcher.Script("onClear0");
            Form1.master_account_password = "pw-old";
            ListMAccounts.Instance().Used("a@b.c");
            Form1.master_account_password = "pw-a";
            ListMAccounts.Instance().Used("a@b.c");
            Form1.master_account_password = "pw-x";
            ListMAccounts.Instance().Used("x@y.z");
            LauncherFixture.ResetSingleton(typeof(ListMAccounts));

            launcher.Call("getMAccounts", "onMAccounts");
            var listed = LauncherFixture.Answer(launcher.Script("onMAccounts"))["maccount_history"];
            Assert.Equal(2, listed.Count());
            Assert.Equal("pw-a", (string)listed[0]["password"]);
            Assert.Equal(2, (int)listed[0]["count"]);

            launcher.Call("removeMAccount", "a@b.c", "onRemoved");
            // removeMAccount calls back with the history that remains.
            Assert.Equal("x@y.z", (string)LauncherFixture.Answer(launcher.Script("onRemoved"))["maccount_history"].Single()["maccount"]);

            launcher.Call("clearMAccounts", "onCleared");
            Assert.Empty(LauncherFixture.Answer(launcher.Script("onCleared"))["maccount_history"]);
        }

        [Fact]
        public void CountFilesCountsEveryFileBelowTheFolder()
        {
            // One file at the top and one in a subfolder; the count of 2 shows that subfolders are
            // counted.
            var folder = LauncherFixture.TempFolder();
            Directory.CreateDirectory(folder + "system");
            File.WriteAllText(folder + "a.txt", "a");
            File.WriteAllText(Path.Combine(folder, "system", "b.dat"), "b");

            Assert.Equal("2", launcher.Call("getCountFiles", folder));
        }

        [Fact]
        public void AGameWithoutItsOwnContentBlockGetsTheDefault()
        {
            // Trim ignores whitespace around the block; both names get the same empty block.
            Assert.Equal("<div class=\"game-content\"></div>", launcher.Call("getGameContentBlock", "Essence").Trim());
            Assert.Equal("<div class=\"game-content\"></div>", launcher.Call("getGameContentBlock", "gtasa").Trim());
        }

        [Fact]
        public void MasterAccountIsTheOneLoggedIn()
        {
            // getMasterAccount answers with the static field set directly here.
            Form1.master_account_email = "master@b.c";
            Assert.Equal("master@b.c", launcher.Call("getMasterAccount"));
        }

        [Fact]
        public void LauncherInfoIsTheLaunchersVersion()
        {
            var version = Form1.current_version_launcher.ToString();
            // getLauncherInfo both returns the version and calls back with it as a quoted literal.
            Assert.Equal(version, launcher.Call("getLauncherInfo", "onInfo"));
            Assert.Equal("script: onInfo('" + version + "')", launcher.Script("onInfo"));
        }
    }
}
