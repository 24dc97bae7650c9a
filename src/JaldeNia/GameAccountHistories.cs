/*
 * Counts game starts for each game and account. Instance loads the whole map from the registry
 * value game_account_histories once, and "{}" stands in when that value is absent. StartingGame
 * updates one entry and writes the map back, and getAll returns a copy of one game's list. Every
 * access takes the same lock as Instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace JaldeNia
{
    // how often and when each game account started a game, kept in the registry
    public class GameAccountHistories
    {
        public class GameAccountHistory
        {
            public string GameAccount;
            public int RunGameCount;
            public DateTime LastRunGame;
        }

        private static GameAccountHistories instance;
        private static readonly object instanceLock = new object();
        private Dictionary<Games.GameType, List<GameAccountHistory>> histories;

        public static GameAccountHistories Instance()
        {
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new GameAccountHistories
                    {
                        histories = JsonConvert.DeserializeObject<Dictionary<Games.GameType, List<GameAccountHistory>>>(
                            Settings.LoadFromRegistry("game_account_histories") ?? "{}"),
                    };
                }
                return instance;
            }
        }

        public List<GameAccountHistory> getAll(Games.GameType game)
        {
            lock (instanceLock)
            {
                // The list is a copy, but its entries are the same objects that StartingGame
                // changes.
                return histories.TryGetValue(game, out var list) ? new List<GameAccountHistory>(list) : new List<GameAccountHistory>();
            }
        }

        public void StartingGame(Games.GameType game, string account)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, account);
            lock (instanceLock)
            {
                if (!histories.TryGetValue(game, out var list))
                {
                    histories[game] = list = new List<GameAccountHistory>();
                }
                // Accounts match by exact, case-sensitive comparison. A new entry starts at zero
                // runs, so the increment below makes its count 1.
                var history = list.Find(h => h.GameAccount == account);
                if (history == null)
                {
                    history = new GameAccountHistory { GameAccount = account };
                    list.Add(history);
                }
                history.RunGameCount++;
                history.LastRunGame = DateTime.Now;
                // The whole map is rewritten on each start, inside the lock, so two saves can't
                // overlap.
                Settings.SaveToRegistry("game_account_histories", JsonConvert.SerializeObject(histories));
            }
        }
    }
}
