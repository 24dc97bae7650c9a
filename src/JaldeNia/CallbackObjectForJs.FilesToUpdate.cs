using CefSharp;
using DnsClient;
using DnsClient.Protocol;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using fenlator;
using Application = System.Windows.Forms.Application;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Timer = System.Threading.Timer;

namespace JaldeNia
{
	public partial class CallbackObjectForJs
	{
		private List<game_file_data_from_server> get_files_to_update(Games.GameType gameType, GameCheckMode gameCheckMode)
		{
			Logger.Method(MethodBase.GetCurrentMethod(), gameType, gameCheckMode);
			List<game_file_data_from_server> list = new List<game_file_data_from_server>();
			int num = 0;
			string text = Games.GamePath(gameType);
			JObject val = JObject.FromObject(new serverRequest.list_game_files_request { game = gameType.ToString(), mode = "get_files", hwid = userFunctions.getHardwareUid(), is_release = 0 });
			string text2 = serverRequest.makeRequest(val.ToString(Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonConverter[0]), serverRequest.get_game_update, gameType + "_list_of_files");
			if (text2 == "")
			{
				Logger.Debug("Ошибка при получении списка файлов");
				return list;
			}
			try
			{
				JObject val2 = JObject.Parse(text2);
				if ((string)val2["code"] == "2")
				{
					Form1.chromeBrowser.ExecuteScriptAsync("showSessionExpiredAlert()");
				}
				bool flag = false;
				int num4 = 0;
				foreach (dynamic item3 in val2["result_json_files_arr"])
				{
					num4++;
				}
				int num2 = 0;
				JToken val3 = val2["files_for_delete"];
				foreach (dynamic item4 in val3)
				{
					num2++;
				}
				Logger.Debug("Игра, " + gameType.ToString() + ", число файлов на удаление " + num2);
				foreach (dynamic item5 in val3)
				{
					try
					{
						if (IsInsideGameFolder(text, (string)item5.local_name) && (bool)File.Exists(text + "\\" + (string)item5.local_name))
						{
							Logger.Debug("Игра, " + gameType.ToString() + ", обнаружен файл для удаления " + (string)item5.local_name + ", удаляем");
							File.Delete(text + "\\" + (string)item5.local_name);
						}
					}
					catch (Exception ex)
					{
						Logger.Exception(MethodBase.GetCurrentMethod(), ex);
					}
				}
				DateTime now = DateTime.Now;
				foreach (dynamic item6 in val2["result_json_files_arr"])
				{
					num++;
					flag = false;
					try
					{
						if (!IsInsideGameFolder(text, (string)item6.local_name))
						{
							continue;
						}
						if ((bool)File.Exists(text + "\\" + (string)item6.local_name))
						{
							long num3 = new FileInfo(text + "\\" + (string)item6.local_name).Length;
							switch (gameCheckMode)
							{
								case GameCheckMode.Full:
									if (Convert.ToInt64((string)item6.size) != num3)
									{
										flag = true;
										Logger.Debug("full Не совпадает размер" + text + "\\" + (string)item6.local_name + ", file_size_from_disk=" + num3 + ", file_size_from_server=" + (string)item6.size);
									}
									else if ((string)CryptoAndCodecs.ComputeMD5Checksum(text + "\\" + (string)item6.local_name) != (string)item6.md5_hash)
									{
										flag = true;
										Logger.Debug("full Не совпадает хэш " + text + "\\" + (string)item6.local_name);
									}
									else
									{
										try
										{
											File.SetLastWriteTime(text + "\\" + item6.local_name.ToString(), userFunctions.UnixTimeStampToDateTime(double.Parse(item6.file_time_last_writed.ToString())));
										}
										catch (Exception ex4)
										{
											Logger.Exception(MethodBase.GetCurrentMethod(), ex4);
										}
									}
									break;
								case GameCheckMode.Fast:
									if (item6.is_except == "1")
									{
										flag = false;
									}
									else if (Convert.ToInt64((string)item6.size) != num3)
									{
										flag = true;
										Logger.Debug("fast Не совпадает размер " + text + "\\" + (string)item6.local_name);
									}
									else
									{
										string result = ((DateTimeOffset)File.GetLastWriteTime(text + "\\" + (string)item6.local_name)).ToUnixTimeSeconds().ToString();
										string text3 = (string)item6.file_time_last_writed;
										if (!result.Equals(text3) && Math.Abs(int.Parse(text3) - int.Parse(result)) > 3)
										{
											if ((bool)(item6.is_important == 1))
											{
												if ((string)CryptoAndCodecs.ComputeMD5Checksum(text + "\\" + (string)item6.local_name) != (string)item6.md5_hash)
												{
													flag = true;
													Logger.Debug("fast Не совпадает хэш " + text + "\\" + (string)item6.local_name);
												}
											}
										}
									}
									break;
								case GameCheckMode.VeryFast:
									if (item6.is_except == "1")
									{
										flag = false;
									}
									else if (Convert.ToInt64((string)item6.size) != num3)
									{
										flag = true;
										Logger.Debug("Не совпадает размер " + text + "\\" + (string)item6.local_name);
									}
									else
									{
										string result2 = ((DateTimeOffset)File.GetLastWriteTime(text + "\\" + (string)item6.local_name)).ToUnixTimeSeconds().ToString();
										string text4 = (string)item6.file_time_last_writed;
										if (!result2.Equals(text4) && Math.Abs(int.Parse(text4) - int.Parse(result2)) > 3)
										{
											if ((bool)(item6.is_important == 1))
											{
												if (item6.size < 1048576 && (string)CryptoAndCodecs.ComputeMD5Checksum(text + "\\" + (string)item6.local_name) != (string)item6.md5_hash)
												{
													flag = true;
													Logger.Debug("Не совпадает хэш " + text + "\\" + (string)item6.local_name);
												}
											}
										}
									}
									break;
							}
						}
						else
						{
							flag = true;
							Logger.Debug(gameCheckMode.ToString() + " Файл не найден в папке " + text + "\\" + (string)item6.local_name);
						}
						if (flag)
						{
							game_file_data_from_server fileData = default(game_file_data_from_server);
							fileData.type = (string)item6.local_name;
							fileData.server_name = (string)item6.server_name;
							fileData.local_name = (string)item6.local_name;
							fileData.crc = (string)item6.crc;
							fileData.crc_zip = (string)item6.crc_zip;
							fileData.is_force = (string)item6.is_force;
							fileData.size = (long)item6.size;
							fileData.zip_size = (long)item6.zip_size;
							fileData.already_downloaded = (long)item6.already_downloaded;
							fileData.prev_downloaded = (long)item6.prev_downloaded;
							fileData.file_time_last_writed = (string)item6.file_time_last_writed;
							fileData.is_important = (int)item6.is_important;
							game_file_data_from_server newFile = fileData;
							list.Add(newFile);
						}
						if ((DateTime.Now - now).TotalMilliseconds > 100.0)
						{
							Form1.chromeBrowser.ExecuteScriptAsync("checkPercentChanged('" + gameType.ToString() + "', '" + userFunctions.calculatePercent(num, num4).ToString() + "')");
							now = DateTime.Now;
						}
					}
					catch (Exception ex2)
					{
						Logger.Exception(MethodBase.GetCurrentMethod(), ex2);
					}
				}
			}
			catch (Exception ex3)
			{
				Logger.Exception(MethodBase.GetCurrentMethod(), ex3);
			}
			return list;
		}

		private static bool IsInsideGameFolder(string folder, string localName)
		{
			string basePath = Path.GetFullPath(folder + "\\");
			string fullPath = Path.GetFullPath(folder + "\\" + localName);
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}
	}
}
