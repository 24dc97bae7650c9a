/*
 * Reads saved login data for the browser page and cleans up after a game download. Per-game size
 * and file counters live in dictionaries keyed by game type. Download cleanup deletes the
 * temporary folder and checks a game still marked downloading. It then sends progress to the page
 * and resets the pause and back controls.
 */
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = System.IO.File;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using CefSharp;

namespace JaldeNia
{
	public partial class CallbackObjectForJs
	{
		/// <summary>
		/// Each game from Games.GetGames() gets an entry starting at zero, so a lookup for any
		/// listed game finds a key.
		/// </summary>
		private readonly Dictionary<Games.GameType, long> total_size = Games.GetGames().ToDictionary(game => game, game => 0L);
		private readonly Dictionary<Games.GameType, long> processed_size = Games.GetGames().ToDictionary(game => game, game => 0L);
		private readonly Dictionary<Games.GameType, uint> files_left = Games.GetGames().ToDictionary(game => game, game => 0u);

		// the login, password and server answer that authorization saved in data_inf.bin
		public string get_saved_credentials()
		{
			Logger.Method(MethodBase.GetCurrentMethod());
			var credentials = new FrontendAPI.saved_credentials { email = "", password = "", server_answer = "" };
			var local_user_data_path = AppDomain.CurrentDomain.BaseDirectory + "\\data_inf.bin";
			try
			{
				if (File.Exists(local_user_data_path))
				{
					// Each line is Base64-decoded, then run through EncodeDecrypt with
					// Settings.secretKey. If the file has fewer than three lines, indexing throws
					// and the catch logs it. Fields not yet set stay empty: with two lines,
					// server_answer stays "".
					var lines = File.ReadAllLines(local_user_data_path, Encoding.Default)
						.Select(line => CryptoAndCodecs.EncodeDecrypt(CryptoAndCodecs.Base64Decode(line), Settings.secretKey))
						.ToArray();
					credentials.email = lines[0];
					credentials.password = lines[1];
					credentials.server_answer = lines[2];
				}
			}
			catch (Exception ex)
			{
				Logger.Exception(MethodBase.GetCurrentMethod(), ex);
			}
			return JObject.FromObject(credentials).ToString(Formatting.None);
		}

		// the end of a download, finished, failed, paused or stopped
		void startGameDownloadAsyncFinallyActions(Games.GameType gameType, DirectoryInfo tmpDFolder)
		{
			Logger.Method(MethodBase.GetCurrentMethod(), gameType, tmpDFolder);
			try
			{
				// Delete errors are only logged, so the screensaver and UI reset below still run.
				if (Directory.Exists(tmpDFolder.FullName))
					Directory.Delete(tmpDFolder.FullName, true);
			}
			catch (Exception ex)
			{
				Logger.Exception(MethodBase.GetCurrentMethod(), ex);
			}
			fenlator.ScreenSaverDisabler.prevent_screensaver(false);
			// The version is recorded only when the fast check leaves the game ready to play.
			if (Games.Status(gameType) == Games.GameStatus.downloading)
			{
				start_game_check(gameType, fenlator.GameCheckMode.Fast);
				if (Games.Status(gameType) == Games.GameStatus.readytoplay)
					setGameLastVersion(gameType);
			}
			Form1.chromeBrowser.ExecuteScriptAsync("setDownloadDataAmount('" + getGameLoadPercent(gameType) + "')");
			// Invoke runs the control changes on the form's UI thread.
			_form.Invoke(new Action(() =>
			{
				_form.btnPause.BackgroundImage = null;
				_form.btnPause.Enabled = false;
				_form.back.Visible = true;
				_form.back.Enabled = true;
			}));
		}
	}
}
