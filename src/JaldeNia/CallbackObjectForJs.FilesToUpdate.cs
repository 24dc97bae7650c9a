/*
 * Works out which game files must be downloaded. It fetches the file list from the server, deletes
 * the files the server marks for deletion, then checks each listed file on disk against the
 * server's size, MD5 hash and write time, as set by the check mode. Files that are missing or fail
 * a check are copied into game_file_data_from_server entries and returned. The browser page gets
 * progress through checkPercentChanged. A server path is acted on only if IsInsideGameFolder finds
 * that it resolves inside the game folder.
 */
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
		/// <summary>
		/// Returns an empty list if the response is empty. If parsing or reading the top-level JSON
		/// fails, it returns the entries found up to that point. An error on a single file is
		/// logged and that file is skipped.
		/// </summary>
		private List<game_file_data_from_server> get_files_to_update(Games.GameType gameType, GameCheckMode gameCheckMode)
		{
			Logger.Method(MethodBase.GetCurrentMethod(), gameType, gameCheckMode);
			List<game_file_data_from_server> files = new List<game_file_data_from_server>();
			int checkedCount = 0;
			string gamePath = Games.GamePath(gameType);
			JObject request = JObject.FromObject(new serverRequest.list_game_files_request { game = gameType.ToString(), mode = "get_files", hwid = userFunctions.getHardwareUid(), is_release = 0 });
			string response = serverRequest.makeRequest(request.ToString(Newtonsoft.Json.Formatting.None), serverRequest.get_game_update, gameType + "_list_of_files");
			if (response == "")
			{
				Logger.Debug("Ошибка при получении списка файлов");
				return files;
			}
			try
			{
				JObject json = JObject.Parse(response);
				// A code of "2" only shows the session-expired alert in the page; the file lists
				// are still processed.
				if ((string)json["code"] == "2")
				{
					Form1.chromeBrowser.ExecuteScriptAsync("showSessionExpiredAlert()");
				}
				bool needUpdate = false;
				int filesCount = 0;
				// This counting pass gives the total that is used as the denominator for the
				// progress percentage.
				foreach (dynamic file in json["result_json_files_arr"])
				{
					filesCount++;
				}
				int filesForDeleteCount = 0;
				JToken filesForDelete = json["files_for_delete"];
				foreach (dynamic file in filesForDelete)
				{
					filesForDeleteCount++;
				}
				Logger.Debug("Игра, " + gameType.ToString() + ", число файлов на удаление " + filesForDeleteCount);
				foreach (dynamic file in filesForDelete)
				{
					try
					{
						// A local_name such as "..\\x" that resolves outside the game folder is
						// ignored and never deleted.
						if (IsInsideGameFolder(gamePath, (string)file.local_name) && File.Exists(gamePath + "\\" + (string)file.local_name))
						{
							Logger.Debug("Игра, " + gameType.ToString() + ", обнаружен файл для удаления " + (string)file.local_name + ", удаляем");
							File.Delete(gamePath + "\\" + (string)file.local_name);
						}
					}
					catch (Exception ex)
					{
						Logger.Exception(MethodBase.GetCurrentMethod(), ex);
					}
				}
				DateTime lastProgressTime = DateTime.Now;
				foreach (dynamic file in json["result_json_files_arr"])
				{
					// The counter is incremented before any skip, so skipped files still move the
					// progress toward 100%.
					checkedCount++;
					needUpdate = false;
					try
					{
						if (!IsInsideGameFolder(gamePath, (string)file.local_name))
						{
							continue;
						}
						if (File.Exists(gamePath + "\\" + (string)file.local_name))
						{
							long sizeOnDisk = new FileInfo(gamePath + "\\" + (string)file.local_name).Length;
							switch (gameCheckMode)
							{
								case GameCheckMode.Full:
									// Full mode compares sizes first and computes the MD5 only
									// when the sizes agree. When a file passes both checks, its
									// write time is set to the server's time, so later Fast and
									// VeryFast checks can accept it on its timestamp alone.
									if (Convert.ToInt64((string)file.size) != sizeOnDisk)
									{
										needUpdate = true;
										Logger.Debug("full Не совпадает размер" + gamePath + "\\" + (string)file.local_name + ", file_size_from_disk=" + sizeOnDisk + ", file_size_from_server=" + (string)file.size);
									}
									else if (CryptoAndCodecs.ComputeMD5Checksum(gamePath + "\\" + (string)file.local_name) != (string)file.md5_hash)
									{
										needUpdate = true;
										Logger.Debug("full Не совпадает хэш " + gamePath + "\\" + (string)file.local_name);
									}
									else
									{
										try
										{
											File.SetLastWriteTime(gamePath + "\\" + file.local_name.ToString(), userFunctions.UnixTimeStampToDateTime(double.Parse(file.file_time_last_writed.ToString())));
										}
										catch (Exception ex)
										{
											Logger.Exception(MethodBase.GetCurrentMethod(), ex);
										}
									}
									break;
								case GameCheckMode.Fast:
									// A file marked is_except "1" that exists on disk is never
									// updated in this mode, whatever its size.
									if (file.is_except == "1")
									{
										needUpdate = false;
									}
									else if (Convert.ToInt64((string)file.size) != sizeOnDisk)
									{
										needUpdate = true;
										Logger.Debug("fast Не совпадает размер " + gamePath + "\\" + (string)file.local_name);
									}
									else
									{
										string lastWriteTime = ((DateTimeOffset)File.GetLastWriteTime(gamePath + "\\" + (string)file.local_name)).ToUnixTimeSeconds().ToString();
										string serverLastWriteTime = (string)file.file_time_last_writed;
										// Timestamps within 3 seconds count as equal. For example,
										// server 1000 and local 1002 differ by 2, so no hash is
										// computed. When the times differ by more, only files with
										// is_important equal to 1 are hashed; other files pass.
										if (!lastWriteTime.Equals(serverLastWriteTime) && Math.Abs(int.Parse(serverLastWriteTime) - int.Parse(lastWriteTime)) > 3)
										{
											if ((bool)(file.is_important == 1))
											{
												if (CryptoAndCodecs.ComputeMD5Checksum(gamePath + "\\" + (string)file.local_name) != (string)file.md5_hash)
												{
													needUpdate = true;
													Logger.Debug("fast Не совпадает хэш " + gamePath + "\\" + (string)file.local_name);
												}
											}
										}
									}
									break;
								case GameCheckMode.VeryFast:
									if (file.is_except == "1")
									{
										needUpdate = false;
									}
									else if (Convert.ToInt64((string)file.size) != sizeOnDisk)
									{
										needUpdate = true;
										Logger.Debug("Не совпадает размер " + gamePath + "\\" + (string)file.local_name);
									}
									else
									{
										string lastWriteTime = ((DateTimeOffset)File.GetLastWriteTime(gamePath + "\\" + (string)file.local_name)).ToUnixTimeSeconds().ToString();
										string serverLastWriteTime = (string)file.file_time_last_writed;
										if (!lastWriteTime.Equals(serverLastWriteTime) && Math.Abs(int.Parse(serverLastWriteTime) - int.Parse(lastWriteTime)) > 3)
										{
											if ((bool)(file.is_important == 1))
											{
												// VeryFast works like Fast, but it hashes only files
												// under 1048576 bytes. A larger important file whose
												// size matches but whose time differs is treated as
												// up to date.
												if (file.size < 1048576 && CryptoAndCodecs.ComputeMD5Checksum(gamePath + "\\" + (string)file.local_name) != (string)file.md5_hash)
												{
													needUpdate = true;
													Logger.Debug("Не совпадает хэш " + gamePath + "\\" + (string)file.local_name);
												}
											}
										}
									}
									break;
							}
						}
						else
						{
							// A missing file is always queued, in every mode, even if it is marked
							// is_except.
							needUpdate = true;
							Logger.Debug(gameCheckMode.ToString() + " Файл не найден в папке " + gamePath + "\\" + (string)file.local_name);
						}
						if (needUpdate)
						{
							game_file_data_from_server fileData = default(game_file_data_from_server);
							// The type field receives the local name, the same value as
							// local_name.
							fileData.type = (string)file.local_name;
							fileData.server_name = (string)file.server_name;
							fileData.local_name = (string)file.local_name;
							fileData.crc = (string)file.crc;
							fileData.crc_zip = (string)file.crc_zip;
							fileData.is_force = (string)file.is_force;
							fileData.size = (long)file.size;
							fileData.zip_size = (long)file.zip_size;
							fileData.already_downloaded = (long)file.already_downloaded;
							fileData.prev_downloaded = (long)file.prev_downloaded;
							fileData.file_time_last_writed = (string)file.file_time_last_writed;
							fileData.is_important = (int)file.is_important;
							files.Add(fileData);
						}
						// Progress is sent to the page only when more than 100 ms have passed
						// since the last update, so the page is not flooded with calls on large
						// file lists.
						if ((DateTime.Now - lastProgressTime).TotalMilliseconds > 100.0)
						{
							Form1.chromeBrowser.ExecuteScriptAsync("checkPercentChanged('" + gameType.ToString() + "', '" + userFunctions.calculatePercent(checkedCount, filesCount).ToString() + "')");
							lastProgressTime = DateTime.Now;
						}
					}
					catch (Exception ex)
					{
						Logger.Exception(MethodBase.GetCurrentMethod(), ex);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Exception(MethodBase.GetCurrentMethod(), ex);
			}
			return files;
		}

		/// <summary>
		/// Both paths are resolved to absolute form and compared case-insensitively. The trailing
		/// separator on the base stops a sibling folder from matching. For example, with folder
		/// C:\G and localName ..\G2\a, the full path is C:\G2\a and the base is C:\G\, so the
		/// result is false.
		/// </summary>
		private static bool IsInsideGameFolder(string folder, string localName)
		{
			string basePath = Path.GetFullPath(folder + "\\");
			string fullPath = Path.GetFullPath(folder + "\\" + localName);
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}
	}
}
