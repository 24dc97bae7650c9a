/*
 * Keeps master account logins with an encrypted password and a use count. Instance loads the list
 * once from the registry value maccounts. Used, Remove and Reset change the list and write all of
 * it back through Save while they hold the lock. GetAll returns a copy of the list.
 */
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace JaldeNia
{
    // the master accounts saved at authorization, kept in the registry
    public class ListMAccounts
    {
        public class MAccount
        {
            public string Login;
            public string Password; // as authorization stores it: Base64 of EncodeDecrypt(password, Settings.secretKey)
            public int UseCount;
        }

        private static ListMAccounts instance;
        private static readonly object instanceLock = new object();
        private List<MAccount> accounts;

        public static ListMAccounts Instance()
        {
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new ListMAccounts
                    {
                        accounts = JsonConvert.DeserializeObject<List<MAccount>>(Settings.LoadFromRegistry("maccounts") ?? "[]"),
                    };
                }
                return instance;
            }
        }

        public List<MAccount> GetAll()
        {
            lock (instanceLock)
            {
                // The new list holds the same objects, so later changes to an entry's fields show
                // through it.
                return new List<MAccount>(accounts);
            }
        }

        public void Used(string login)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), login);
            lock (instanceLock)
            {
                var account = accounts.Find(a => a.Login == login);
                if (account == null)
                {
                    account = new MAccount { Login = login };
                    accounts.Add(account);
                }
                // The password comes from Form1.master_account_password, not from a parameter, so
                // that field must be set before Used is called. The result replaces any password
                // stored before.
                account.Password = CryptoAndCodecs.Base64Encode(CryptoAndCodecs.EncodeDecrypt(Form1.master_account_password, Settings.secretKey));
                account.UseCount++;
                Save();
            }
        }

        public void Remove(string login)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), login);
            lock (instanceLock)
            {
                // Removes every entry with that login. An unknown login changes nothing, but the
                // list is still saved.
                accounts.RemoveAll(a => a.Login == login);
                Save();
            }
        }

        public void Reset()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            lock (instanceLock)
            {
                accounts.Clear();
                Save();
            }
        }

        /// <summary>
        /// Called only while the lock is held, so the list can't change while it is serialized.
        /// </summary>
        private void Save()
        {
            Settings.SaveToRegistry("maccounts", JsonConvert.SerializeObject(accounts));
        }
    }
}
