using System.IO;
using Xunit;

namespace Launcher.Tests
{
    [Collection("launcher")]
    public class GameLanguageTests
    {
        private readonly LauncherFixture launcher;

        public GameLanguageTests(LauncherFixture launcher)
        {
            this.launcher = launcher;
        }

        // a game folder holding system/<name> with text, as the game's path
        private string GameIni(string game, string name, string text)
        {
            var folder = LauncherFixture.TempFolder();
            launcher.Call("setGamePath", game, folder);
            // TempFolder ends in a separator, so plain concatenation gives <folder>/system
            Directory.CreateDirectory(folder + "system");
            // with null text the folder gets no ini file at all
            if (text != null)
                File.WriteAllText(Path.Combine(folder, "system", name), text);
            return Path.Combine(folder, "system", name);
        }

        [Fact]
        public void LocalizationIniHoldsTheLanguageOfL2rOld()
        {
            // only the value under [LanguageSet] may change; the [Other] key, the comment line and
            // the CRLF endings must come back as written
            var ini = GameIni("l2rOld", "localization.ini", "; game\r\n[LanguageSet]\r\nLanguage=1\r\nFont=Arial\r\n\r\n[Other]\r\nLanguage=4\r\n");
            Assert.Equal("en", launcher.Call("getGameLanguage", "l2rOld"));

            launcher.Call("setGameLanguage", "l2rOld", "ru");
            Assert.Equal("ru", launcher.Call("getGameLanguage", "l2rOld"));
            Assert.Equal("; game\r\n[LanguageSet]\r\nLanguage=8\r\nFont=Arial\r\n\r\n[Other]\r\nLanguage=4\r\n", File.ReadAllText(ini));
        }

        [Fact]
        public void OptionIniHoldsTheLanguageOfEssence()
        {
            // Essence keeps its language as the IsNative flag under [Control]
            var ini = GameIni("Essence", "option.ini", "[Control]\nIsNative=False\n");
            Assert.Equal("en", launcher.Call("getGameLanguage", "Essence"));

            launcher.Call("setGameLanguage", "Essence", "ru");
            Assert.Equal("ru", launcher.Call("getGameLanguage", "Essence"));
            Assert.Equal("[Control]\nIsNative=True\n", File.ReadAllText(ini));
        }

        [Fact]
        public void AMissingKeyOrSectionIsAdded()
        {
            var ini = GameIni("Essence", "option.ini", "[Video]\nWidth=800\n");

            launcher.Call("setGameLanguage", "Essence", "en");
            Assert.Equal("en", launcher.Call("getGameLanguage", "Essence"));
            // a missing section is appended after the existing text, with \n endings
            Assert.Equal("[Video]\nWidth=800\n[Control]\nIsNative=False\n", File.ReadAllText(ini));
        }

        [Fact]
        public void AnUnknownOrMissingLanguageSetReadsAsRu()
        {
            // a value the launcher does not map and a missing file both read as ru; each GameIni
            // call points the game at a new folder
            GameIni("RemasteredNew", "localization.ini", "[LanguageSet]\nLanguage=5\n");
            Assert.Equal("ru", launcher.Call("getGameLanguage", "RemasteredNew"));

            GameIni("RemasteredNew", "localization.ini", null);
            Assert.Equal("ru", launcher.Call("getGameLanguage", "RemasteredNew"));
        }
    }
}
