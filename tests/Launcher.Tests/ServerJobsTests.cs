/*
 * Tests the launcher's calls that go to the server. Each test writes the answer with Serve, calls
 * a job with a callback name, and decodes the printed "script: callback(...)" line with Answer.
 * Tests that stop the server restart it in finally, so later tests in the shared collection still
 * have one. Because the launcher and ServerData persist between tests, saved credentials, the
 * session id, cached answers, histories and served files carry over, and some assertions filter or
 * clear before checking.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using JaldeNia;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Launcher.Tests
{
    [Collection("launcher")]
    public class ServerJobsTests
    {
        /// <summary>
        /// A successful sign-in with session id "s-42", a non-empty account and an invoice list.
        /// The test expects those two parts to reach the page as null, and the session id to reach
        /// Settings.
        /// </summary>
        private const string Signin = "{\"status\":\"success\",\"user_data\":{\"email\":\"a@b.c\",\"account\":{\"hero\":{}},\"invoice\":[1],\"daily_rewards\":\"false\"},\"session_data\":{\"session_id\":\"s-42\",\"code\":\"1\"}}";
        /// <summary>
        /// Two servers, "13" and "14", with different names. SetServerIsTheCurrentServer picks "14"
        /// and expects its name back.
        /// </summary>
        private const string Servers = "{\"lineage2\":{\"remaster\":{\"13\":{\"name\":\"L2R: United\"},\"14\":{\"name\":\"L2R: New\"}}}}";
        private readonly LauncherFixture launcher;

        public ServerJobsTests(LauncherFixture launcher)
        {
            this.launcher = launcher;
        }

        /// <summary>
        /// get_saved_credentials answers through Call's return value, with no callback script.
        /// </summary>
        private JObject SavedCredentials()
        {
            return JObject.Parse(launcher.Call("get_saved_credentials"));
        }

        [Fact]
        public void AuthorizationAnswersWithoutPrivatePartsAndSavesTheCredentials()
        {
            launcher.Serve("app/signin.json", Signin);

            launcher.Call("authorization", "a@b.c", "secret", true, "onLogin");
            // The callback receives user_data with email kept, and account and invoice replaced by
            // null.
            var user = LauncherFixture.Answer(launcher.Script("onLogin"))["user_data"];
            Assert.Equal("a@b.c", (string)user["email"]);
            Assert.Equal(JTokenType.Null, user["account"].Type);
            Assert.Equal(JTokenType.Null, user["invoice"].Type);
            // The saved password is polled rather than read once, because the test does not rely
            // on the save having finished by the time the callback is printed.
            LauncherFixture.WaitFor(() => (string)SavedCredentials()["password"] == "secret");
            Assert.Equal("a@b.c", (string)SavedCredentials()["email"]);
            // server_answer holds the served sign-in JSON unchanged, character for character.
            Assert.Equal(Signin, (string)SavedCredentials()["server_answer"]);
            Assert.Equal("s-42", Settings.Instance().SessionId);
            Assert.Contains(ListMAccounts.Instance().GetAll(), account => account.Login == "a@b.c");

            // With the remember flag false, the saved email becomes empty.
            launcher.Call("authorization", "a@b.c", "secret", false, "onLoginUnsaved");
            launcher.Script("onLoginUnsaved");
            LauncherFixture.WaitFor(() => (string)SavedCredentials()["email"] == "");

            // A non-JSON answer still reaches the callback, with status "error".
            launcher.Serve("app/signin.json", "<html>");
            launcher.Call("authorization", "a@b.c", "secret", false, "onLoginGarbled");
            Assert.Equal("error", (string)LauncherFixture.Answer(launcher.Script("onLoginGarbled"))["status"]);
        }

        [Fact]
        public void OfflineAuthorizationTakesOnlyTheSavedPassword()
        {
            launcher.Serve("app/signin.json", Signin);
            launcher.Call("authorization", "a@b.c", "secret", true, "onSave");
            launcher.Script("onSave");
            LauncherFixture.WaitFor(() => (string)SavedCredentials()["password"] == "secret");
            // The server is stopped only after "secret" is known to be saved, so the offline calls
            // have saved credentials to compare against.
            launcher.StopServer();
            try
            {
                // The right password prints two onRight scripts: one with the connection error,
                // and one carrying the saved answer with session "s-42". The wrong password prints
                // only the error, which the 1-second timeout below confirms.
                launcher.Call("authorization", "a@b.c", "wrong", true, "onWrong");
                Assert.Contains("bad.internet.connection", launcher.Script("onWrong"));
                launcher.Call("authorization", "a@b.c", "secret", true, "onRight");
                Assert.Contains("bad.internet.connection", launcher.Script("onRight"));
                Assert.Equal("s-42", (string)LauncherFixture.Answer(launcher.Script("onRight"))["session_data"]["session_id"]);
                Assert.Throws<TimeoutException>(() => launcher.Script("onWrong", 1));
            }
            finally
            {
                // Restarting in finally keeps a failed assertion from leaving the rest of the
                // collection without a server.
                launcher.StartServer();
            }
        }

        [Fact]
        public void NewsComeFromTheServerOrAnError()
        {
            // Only l2rOld news is served. No file is written for Essence, so its request below
            // fails.
            launcher.Serve("api/news.l2rOld.json", "{\"news\":[{\"title\":\"Patch\",\"content_html\":\"<b>it's here</b>\",\"unique_id\":\"n1\"}]}");

            launcher.Call("getNews", "l2rOld", "ru", "onNews");
            var news = LauncherFixture.Answer(launcher.Script("onNews"));
            Assert.Equal("success", (string)news["status"]);
            // The apostrophe inside content_html survives the trip through the single-quoted
            // literal that Answer unescapes.
            Assert.Equal("<b>it's here</b>", (string)news["all_news"].Single()["content_html"]);

            launcher.Call("getNews", "Essence", "ru", "onNoNews");
            Assert.Equal("error", (string)LauncherFixture.Answer(launcher.Script("onNoNews"))["status"]);
        }

        [Fact]
        public void NotificationsOfTheGameAndOfAllComeInDateOrder()
        {
            // The answer is an array: element 0 is keyed by the game and element 1 by "all". The
            // game's own notification shows up in the "all" list sorted by date, while the game's
            // list stays empty.
            launcher.Serve("api/notifications.l2rOld.json", "{\"notifications\":[{\"title\":\"late\",\"content_html\":\"x\",\"date\":\"2026-03-01\"}]}");
            launcher.Serve("api/notifications.all.json", "{\"notifications\":[{\"title\":\"early\",\"content_html\":\"y\",\"date\":\"2026-01-01\"}]}");

            launcher.Call("getNotifications", "l2rOld", "ru", "onNotify");
            var answer = (JArray)LauncherFixture.Answer(launcher.Script("onNotify"));
            Assert.Empty(answer[0]["l2rOld"]["all_notifications"]);
            Assert.Equal(new[] { "early", "late" }, answer[1]["all"]["all_notifications"].Select(n => (string)n["title"]));

            // a request that fails is told as such, beside the other one
            launcher.Serve("api/notifications.Essence.json", "<html>");
            // Essence gets non-JSON, while "all" is still the file served above.
            launcher.Call("getNotifications", "Essence", "ru", "onNotifyFailed");
            answer = (JArray)LauncherFixture.Answer(launcher.Script("onNotifyFailed"));
            Assert.Equal("error", (string)answer[0]["Essence"]["status"]);
            Assert.Equal("success", (string)answer[1]["all"]["status"]);

            // Now "all" is broken, and the l2rOld part still succeeds on its own.
            launcher.Serve("api/notifications.all.json", "<html>");
            launcher.Call("getNotifications", "l2rOld", "ru", "onAllFailed");
            answer = (JArray)LauncherFixture.Answer(launcher.Script("onAllFailed"));
            Assert.Equal("success", (string)answer[0]["l2rOld"]["status"]);
            Assert.Equal("error", (string)answer[1]["all"]["status"]);
        }

        [Fact]
        public void AnExpiredSessionReachesThePage()
        {
            // Code "2" makes the launcher print both the callback and showSessionExpiredAlert();
            // the whole line is used as the prefix to match it exactly.
            launcher.Serve("api/news.RemasteredNew.json", "{\"code\":\"2\",\"news\":[]}");

            launcher.Call("getNews", "RemasteredNew", "ru", "onExpired");
            launcher.Script("onExpired");
            Assert.Equal("script: showSessionExpiredAlert()", launcher.Printed("script: showSessionExpiredAlert()"));
        }

        [Fact]
        public void CachedAnswersStandInWhileTheServerIsDown()
        {
            // The first round, with the server up, gives the launcher answers to cache; the second
            // round runs with the server stopped.
            launcher.Serve("api/proxy_list.Essence.json", "{\"proxies\":[\"p1\"]}");
            launcher.Serve("app/get_server_list.json", Servers);
            launcher.Call("getProxyInfo", "Essence", "onProxy");
            launcher.Script("onProxy");
            launcher.Call("getGameServers", "Essence", "onGameServers");
            launcher.Script("onGameServers");
            launcher.StopServer();
            try
            {
                launcher.Call("getProxyInfo", "Essence", "onProxyCached");
                Assert.Equal("p1", (string)LauncherFixture.Answer(launcher.Script("onProxyCached"))["proxies"][0]);
                launcher.Call("getGameServers", "Essence", "onGameServersCached");
                // Servers has no whitespace, so a compact reserialization equal to it means the
                // cached answer came back unchanged.
                Assert.Equal(Servers, LauncherFixture.Answer(launcher.Script("onGameServersCached")).ToString(Newtonsoft.Json.Formatting.None));
                // The balance gets no cached answer, only status "offline".
                launcher.Call("getUserBalanceAmount", "onBalanceOffline");
                Assert.Equal("offline", (string)LauncherFixture.Answer(launcher.Script("onBalanceOffline"))["status"]);
            }
            finally
            {
                launcher.StartServer();
            }
        }

        [Fact]
        public void TranslationsAreAskedOnceAndThenComeFromTheCache()
        {
            launcher.Serve("api/multilang.en.json", "{\"hello\":\"Hello\"}");
            // The first call reads the served file. The second returns "Hello" even though the
            // file now says "Hi", so the translation came from the cache.
            Assert.Equal("Hello", (string)JObject.Parse(launcher.Call("backendGetTranslations", "en"))["hello"]);

            launcher.Serve("api/multilang.en.json", "{\"hello\":\"Hi\"}");
            Assert.Equal("Hello", (string)JObject.Parse(launcher.Call("backendGetTranslations", "en"))["hello"]);
        }

        [Theory]
        [InlineData("app/get_server_list", "getListServers")]
        [InlineData("app/get_server_list", "getGameServers", "l2rOld")]
        [InlineData("app/refresh_accounts", "getChars", "l2rOld", "hero")]
        [InlineData("app/create_game_account", "createGameAccount", "l2rOld", "hero2", "pw", true, "pre")]
        [InlineData("app/change_password", "changePassword", "old", "new", "new", "1234")]
        [InlineData("app/change_password_game_account", "change_password_game_account", "hero", "old", "new", "new", "1234")]
        [InlineData("app/forgot_password_game_account", "forgot_password_game_account", "hero", "1234")]
        [InlineData("app/refresh_balance", "getUserBalanceAmount")]
        [InlineData("app/get_in_game_currency", "getInGameCurrency")]
        [InlineData("app/buy_in_game_currency", "buyInGame", "10", "hero", "Knight", 2)]
        [InlineData("app/get_bonus_cod", "sendBonusCode", "CODE", "char", "hero", "Knight")]
        [InlineData("app/give_daily_rewards", "giveDailyRewards", 3)]
        public void TheServersAnswerReachesTheCallback(string path, string job, params object[] args)
        {
            // Putting the job's name in the answer makes a mix-up between answer files fail. "it's
            // a/b" checks that an apostrophe and a slash survive the literal, and the compact
            // comparison relies on the answer having no whitespace.
            var answer = "{\"status\":\"success\",\"job\":\"" + job + "\",\"text\":\"it's a/b\"}";
            launcher.Serve(path + ".json", answer);

            // For the getChars row this sends ["getChars","l2rOld","hero","on_getChars"]; the
            // callback always goes last.
            launcher.Call(new object[] { job }.Concat(args).Concat(new object[] { "on_" + job }).ToArray());
            Assert.Equal(answer, LauncherFixture.Answer(launcher.Script("on_" + job)).ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void SetServerIsTheCurrentServer()
        {
            launcher.Serve("app/get_server_list.json", Servers);
            launcher.Serve("app/server_change.json", "{\"status\":\"success\"}");

            launcher.Call("setServer", "14", "onServerSet");
            // setServer's callback is called with no argument, so the exact line is compared.
            Assert.Equal("script: onServerSet()", launcher.Script("onServerSet"));
            launcher.Call("getCurrentServer", "onCurrentServer");
            var current = LauncherFixture.Answer(launcher.Script("onCurrentServer"));
            Assert.Equal("14", (string)current["id"]);
            Assert.Equal("L2R: New", (string)current["name"]);

            // With a broken server list, getCurrentServer calls back with an empty literal, and
            // the exact line is checked instead of parsing it.
            launcher.Serve("app/get_server_list.json", "<html>");
            launcher.Call("getCurrentServer", "onNoServer");
            Assert.Equal("script: onNoServer('')", launcher.Script("onNoServer"));
        }

        [Fact]
        public void GameAccountsLastPlayedComeFirst()
        {
            // The server lists one, two, three in that order.
            launcher.Serve("app/refresh_accounts.json", "{\"user_data\":{\"account\":{\"one\":{},\"two\":{},\"three\":{}}}}");
            GameAccountHistories.Instance().StartingGame(Games.GameType.RemasteredNew, "three");
            // The pause keeps the two starts from sharing a time. The expected order puts the
            // latest start first, then the earlier one, then the never-started account.
            Thread.Sleep(20);
            GameAccountHistories.Instance().StartingGame(Games.GameType.RemasteredNew, "two");

            launcher.Call("getGameAccounts", "RemasteredNew", "onAccounts");
            Assert.Equal(new[] { "two", "three", "one" }, LauncherFixture.Answer(launcher.Script("onAccounts")).Select(a => (string)a));
        }

        [Fact]
        public void GameAccountsOfADangerousSessionLeadToTheLogin()
        {
            launcher.Serve("app/refresh_accounts.json", "{\"status\":\"danger\"}");

            launcher.Call("getGameAccounts", "Essence", "onDanger");
            // A "danger" status sends the launcher back to the login page, seen as a new "load:"
            // line.
            Assert.Equal("load: localfolder://testlauncher/auth.html", launcher.Printed("load: "));
        }

        [Fact]
        public void GameAccountsHistoryIsOrderedByRuns()
        {
            GameAccountHistories.Instance().StartingGame(Games.GameType.Essence, "rare");
            GameAccountHistories.Instance().StartingGame(Games.GameType.Essence, "often");
            GameAccountHistories.Instance().StartingGame(Games.GameType.Essence, "often");
            // Dropping the held instance makes the call below build its answer without the object
            // these runs were recorded on.
            LauncherFixture.ResetSingleton(typeof(GameAccountHistories));

            launcher.Call("getGameAccountsHistory", "Essence", "onHistory");
            var history = LauncherFixture.Answer(launcher.Script("onHistory"))["game_account_history"];
            // Where keeps only this test's two names, since the shared launcher may hold other
            // Essence history. "often", run twice, comes first with count 2.
            Assert.Equal(new[] { "often", "rare" }, history.Select(h => (string)h["game_account"]).Where(name => name == "often" || name == "rare"));
            Assert.Equal(2, (int)history[0]["count"]);
        }

        [Fact]
        public void PaymentWritesTheRedirectPage()
        {
            launcher.Serve("app/checkout.json", "{\"location\":\"https://pay.test/go\",\"post\":{\"order\":\"77\"}}");
            // The page is deleted first, so its existence afterwards proves this call wrote it.
            var page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp", "htm_redirect.html");
            File.Delete(page);

            launcher.Call("makePayment", "card", "100", "onPayment");
            Assert.Equal("https://pay.test/go", (string)LauncherFixture.Answer(launcher.Script("onPayment"))["location"]);
            LauncherFixture.WaitFor(() => File.Exists(page));
            // The redirect page is a form posting to location, with one field for each entry of
            // post.
            Assert.Contains("<form action='https://pay.test/go'", File.ReadAllText(page));
            Assert.Contains("name='order' value='77'", File.ReadAllText(page));
            // Opened is appended by the xdg-open script, so Contains finds this call's line among
            // any earlier ones.
            LauncherFixture.WaitFor(() => File.Exists(launcher.Opened) && File.ReadAllText(launcher.Opened).Contains("htm_redirect.html"));
        }

        [Fact]
        public void ExitToLoginLoadsTheLoginPage()
        {
            launcher.Call("exit_to_login");
            // This is a new "load:" line; the fixture's constructor already took the first one.
            Assert.Equal("load: localfolder://testlauncher/auth.html", launcher.Printed("load: "));
        }
    }
}
