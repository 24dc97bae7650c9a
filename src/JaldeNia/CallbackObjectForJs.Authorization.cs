/*
 * Signs a user in against the remote API when the page's JavaScript asks, and reports the result
 * by running a named JavaScript callback in the embedded Chromium view. All work runs on a new
 * thread, so the call returns before the request finishes. The server's JSON has single quotes
 * stripped and several user_data sections nulled, and is then escaped and handed to the callback.
 * If the reply has a non-empty session id, the credentials and session id go into shared state and
 * are optionally written to a local file. On any exception, stored credentials are checked so that
 * a saved server answer can be replayed.
 */
using CefSharp;
using Elasticsearch.Net;
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using File = System.IO.File;
using Logger = JaldeNia.Logger;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
		public void authorization(string email, string password, Boolean save_password, String callback_function, String phone = "", String phone_code = "")
        {
			// The password is masked in the log as "*****".
			Logger.Method(MethodBase.GetCurrentMethod(), email, "*****", save_password, callback_function, phone, phone_code);
			Thread thread = new Thread(() =>
            {
				String local_email = email;
				String local_password = password;
				// This stays empty until a reply has been built, and the catch block relies on
				// that to decide whether to send the connection error.
				String answerToJs = "";
				try
                {
					Logger.Debug("запуск авторизации");
					    send_ga("login_launcher", email);
                        RestSharp.RestRequest request = new RestSharp.RestRequest("app/signin");
                        request.AddParameter("launcher_key", Settings.ApiLauncherKey);

                        request.AddParameter("hwid", userFunctions.getHardwareUid());
						// An empty phone selects email login; any other value sends phone and
						// phone_code instead, and no email is sent.
						if (phone == "")
                        {
							request.AddParameter("email", email);
							request.AddParameter("type_login", "email");
						}
                        else
                        {
							request.AddParameter("phone", phone);
							request.AddParameter("phone_code", phone_code);
							request.AddParameter("type_login", "phone");
						}


						request.AddParameter("password", password);
						request.AddParameter("sid", Form1.global_game_server);
						request.AddParameter("remember-me", "on");
						request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());


						// Single quotes are stripped because the answer is placed between single
						// quotes in the script text, e.g. callback "onAuth" yields
						// onAuth('{...}').
						String api_response = serverRequest.makeApiRequest(request, "");
						//чистим от одинарных кавычек
						api_response = api_response.Replace("'", "");

						// An empty reply is treated as a lost connection.
						if (api_response == "")
						{
							answerToJs = "{\"text\":\"bad.internet.connection\",\"input\":null,\"status\":\"error\"}";
						}
						else
						{
							dynamic answer = Newtonsoft.Json.Linq.JObject.Parse(api_response);
							// If user_data is absent, assigning to it throws
							// RuntimeBinderException, which is ignored so the answer passes
							// through unchanged.
							try
							{
								dynamic user_data = answer.user_data;
								user_data.account = null;
								user_data.logs = null;
								user_data.support = null;
								user_data.manager = null;
								user_data.invoice = null;
								user_data.social = null;
								user_data.market = null;
							}
							catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
							{
								//если данных нет, то ниче не меняем
							}
							catch (Exception exp)
							{
							Logger.Exception(MethodBase.GetCurrentMethod(), exp);
						}

							answerToJs = EscapeStringValue(Newtonsoft.Json.Linq.JObject.FromObject(answer).ToString(Newtonsoft.Json.Formatting.None));
						}

						//отправляем ответ в веб-интерфейс
						Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + answerToJs + "')");
						//проверяем, есть ли ошибки
						dynamic response = Newtonsoft.Json.Linq.JObject.Parse(api_response);

						// The response was parsed again just above from the quote-stripped text.
						// An empty reply makes that parse throw, which sends control to the catch
						// block.
						dynamic session_data = response.session_data;

						dynamic data = response.user_data;

						if (session_data == null)
						{
							return;
						}
						// Code "2" only shows the alert, and execution still goes on to the
						// session id check.
						if ((String)session_data["code"] == "2")
						{
							//значит сессия просто истекла, нужно запустить алерт, что не то написал
							Form1.chromeBrowser.ExecuteScriptAsync("showSessionExpiredAlert()");
						}

						if (!((String)session_data["session_id"]).Equals(""))
						{
							Form1.master_account_email = email;
							Form1.master_account_password = password;
							//обновляем логин и пароль для дальнейших коннектов
							Settings set = Settings.Instance();
							set.SessionId = (String)session_data["session_id"];

							//смотрим, есть есть ежедневные призы
							try
							{
								// daily_rewards is compared with the string "false", and any other
								// value is serialized into Form1.daily_rewards_info.
								if (data.daily_rewards != "false")
								{
									Form1.daily_rewards_info = Newtonsoft.Json.Linq.JObject.FromObject(data.daily_rewards).ToString(Newtonsoft.Json.Formatting.None);
								}
							}
							catch (Exception exp)
							{
							Logger.Exception(MethodBase.GetCurrentMethod(), exp);
						}
						Logger.Debug("auth, " + Form1.daily_rewards_info);


							//если все хорошо, то сохраняем пароль, если надо
							String local_user_data_path = AppDomain.CurrentDomain.BaseDirectory + "\\data_inf.bin";
							// The file is overwritten with three lines: email, password and the
							// full server reply, each run through EncodeDecrypt with
							// Settings.secretKey and then Base64. The email is then marked as used
							// in ListMAccounts.
							if (save_password)
							{
								String tempString;//временная строка для шифровки

							using (StreamWriter sw = new StreamWriter(local_user_data_path, false, System.Text.Encoding.Default))
								{
									//логин
									tempString = CryptoAndCodecs.Base64Encode(CryptoAndCodecs.EncodeDecrypt(local_email, Settings.secretKey));
									sw.WriteLine(tempString);
									tempString = CryptoAndCodecs.Base64Encode(CryptoAndCodecs.EncodeDecrypt(local_password, Settings.secretKey));
									sw.WriteLine(tempString);
									tempString = CryptoAndCodecs.Base64Encode(CryptoAndCodecs.EncodeDecrypt(api_response, Settings.secretKey));
									sw.WriteLine(tempString);

								}
								ListMAccounts.Instance().Used(local_email);
							}
							else
							{
								// When saving is declined, any earlier saved file is removed.
								if (File.Exists(local_user_data_path))
								{
									File.Delete(local_user_data_path);
								}
							}
						}
				}
				catch (Exception exp)
				{
					// If the typed email and password match the saved ones, the stored server
					// answer is sent to the callback. Otherwise the connection error is sent only
					// if no reply went out yet.
					Logger.Exception(MethodBase.GetCurrentMethod(), exp);
                //проверка сохраенных данных
                dynamic output = Newtonsoft.Json.Linq.JObject.Parse(get_saved_credentials());
					String saved_login = output.email;
					String saved_password = output.password;
					String saved_api_response = output.server_answer;

					if (local_email.Equals(saved_login) && local_password.Equals(saved_password))
					{
						//отправляем ответ в веб-интерфейс
						Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + saved_api_response + "')");
					}
					else if (answerToJs == "")
					{
						Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('{\"text\":\"bad.internet.connection\",\"input\":null,\"status\":\"error\"}')");
					}
				}

			});
            // The thread is started here, and the result reaches the page only through the
            // callback.
            thread.Start();
        }//public void authrization


	}
}
