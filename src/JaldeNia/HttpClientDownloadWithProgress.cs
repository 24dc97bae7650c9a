/*
 * Downloads a file by resolving the host's A records itself and connecting to a chosen IP address,
 * while sending the original host name in the Host header. GetIP tries the DNS servers of active
 * network interfaces, then servers from app settings, then a JSON reply from serverRequest, and
 * adds each address to a static speed table shared by all instances. GetServerIP picks an address
 * from that table: an untried one first, otherwise a random pick among the fastest tier relative
 * to the median. ProcessContentStream runs the WebClient download, writes measured speed back into
 * the table for later picks, and raises throttled progress events that can abort the transfer.
 */
using DnsClient;
using DnsClient.Protocol;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace JaldeNia
{
  public class HttpClientDownloadWithProgress : IDisposable
  {
    /// <summary>
    /// The handler may set isNeedToAbort to true to cancel the running download.
    /// </summary>
    public delegate void ProgressChangedHandler(long fileSize, long totalBytesDownloaded, double progressPercentage, ref bool isNeedToAbort);

    public event ProgressChangedHandler ProgressChanged;

    private readonly WebClient client = new WebClient();

    /// <summary>
    /// Maps server IP to last measured speed in kilobits per second. A value of 0 marks an address
    /// never picked, and 1 marks one handed out but not yet measured.
    /// </summary>
    public static ConcurrentDictionary<IPAddress, uint> _serverSpeedList = new ConcurrentDictionary<IPAddress, uint>();

    /// <summary>
    /// Not readonly because StartDownload replaces the host name with the chosen IP address.
    /// </summary>
    private Uri _downloadUri;
    private readonly string _downloadHost;
    private readonly string _destinationFilePath;

    private readonly Random random = new Random();

    /// <summary>
    /// Written from the progress handler each time a new speed sample is taken.
    /// </summary>
    public uint LastSpeed;

    public HttpClientDownloadWithProgress(string downloadUrl, string destinationFilePath)
    {
      Logger.Method(MethodBase.GetCurrentMethod(), downloadUrl, destinationFilePath);
      _downloadUri = new Uri(downloadUrl);
      _downloadHost = _downloadUri.Host;
      _destinationFilePath = destinationFilePath;
    }

    /// <summary>
    /// Collects IPv4 DNS servers only from interfaces that are up. The HashSet drops servers shared
    /// by several adapters. The result can be an empty array.
    /// </summary>
    private static IPAddress[] GetUserProviderDNSs()
    {
      var interfaces = NetworkInterface.GetAllNetworkInterfaces();
      var dnsAddresses = new HashSet<IPAddress>();
      foreach (var nic in interfaces)
      {
        if (nic.OperationalStatus == OperationalStatus.Up)
        {
          foreach (var ip in nic.GetIPProperties().DnsAddresses)
          {
            if (ip.AddressFamily == AddressFamily.InterNetwork && !ip.ToString().Equals(""))
            {
              dnsAddresses.Add(ip);
            }
          }
        }
      }
      return dnsAddresses.ToArray();
    }

    private IPAddress GetServerIP()
    {
      IPAddress serverIP = null;
      var list = _serverSpeedList.ToList();
      if (list.Count == 0)
      {
        Logger.Error("_serverSpeedList is empty");
      }
      else
      {
        // Ищем IP адреса которые никогда не использовали (для них значение равно 0)
        var untested = list.FirstOrDefault(x => x.Value == 0);
        if (untested.Key != null)
        {
          // Moving the value from 0 to 1 keeps later callers from treating this address as
          // untried. The address is returned even if another thread changed the value first.
          _serverSpeedList.TryUpdate(untested.Key, 1, 0);
          serverIP = untested.Key;
        }
        else
        {
          // Сортируем IP по скорости выдачи
          list = list.OrderByDescending(x => x.Value).ToList();
          // вычисляем медианное значение скорости, которую нам выдал сервер
          uint median;
          // Example with speeds sorted as 800, 400, 200, 100: even count, so median = (400 + 200)
          // / 2 = 300. With 900, 300, 50 the middle entry, 300, is used.
          if (list.Count % 2 == 0)
          {
            median = (Convert.ToUInt32(list[list.Count / 2 - 1].Value + list[list.Count / 2].Value)) / 2;
          }
          else
          {
            median = list[((list.Count - 1) / 2)].Value;
          }
          // Если у всех серверов медианная скорость == 0, то магии нет, используем первый сервер
          if (median == 0)
          {
            // The list is sorted descending, so this is the entry with the highest recorded speed.
            serverIP = list[0].Key;
          }
          else
          {
            // Выбираем сервера которые выдают скорости в десять раз выше медианной
            var serversBest = new List<IPAddress>();
            // Выбираем сервера которые выдают скорости не ниже половины медианной
            var serversGood = new List<IPAddress>();
            // With median 300, speeds of 3000 or more go to the best tier and 150 to 2999 to the
            // good tier. Slower servers are picked only if both tiers are empty.
            foreach (var entry in list)
            {
              if (entry.Value >= (median * 10))
              {
                serversBest.Add(entry.Key);
              }
              else
              {
                if (entry.Value >= (median / 2))
                {
                  serversGood.Add(entry.Key);
                }
              }
            }
            if (serversBest.Count > 0)
            {
              // A random pick within a tier spreads downloads across servers of similar speed.
              serverIP = serversBest[random.Next(serversBest.Count)];
            }
            else
            {
              if (serversGood.Count > 0)
              {
                serverIP = serversGood[random.Next(serversGood.Count)];
              }
              else
              {
                serverIP = list[random.Next(list.Count)].Key;
              }
            }
          }
        }
      }
      return serverIP;
    }

    /// <summary>
    /// Each source is tried only when the previous one produced no records. Its exceptions are
    /// swallowed or logged so the next source still runs. Returns null only when the shared table
    /// is still empty. Addresses left from earlier calls let this succeed even if nothing resolved
    /// now.
    /// </summary>
    private IPAddress GetIP()
    {
      var records = new List<IPAddress>();

      try
      {
        IDnsQuery dnsClient = new LookupClient(GetUserProviderDNSs());
        records = dnsClient.Query(_downloadHost, QueryType.A, QueryClass.IN).Answers.
        ARecords().
        Select(x => x.Address).
        ToList();
      }
      catch (ThreadAbortException) { }
      catch (DnsResponseException) { }
      catch (Exception ex)
      {
        Logger.Exception(MethodBase.GetCurrentMethod(), ex, _downloadHost);
      }
      if (records.Count == 0)
      {
        Logger.Debug("С DNS провайдера не вышло, используем 8.8.8.8/8.8.4.4");
        try
        {
          // Expects a comma-separated list of IP addresses. A missing key or an unparsable entry
          // throws into the catch below.
          var dnsServers = System.Configuration.ConfigurationManager.AppSettings["FallbackDnsServers"].Split(',').Select(IPAddress.Parse).ToArray();
          IDnsQuery dnsClient = new LookupClient(dnsServers);
          records = dnsClient.Query(_downloadHost, QueryType.A, QueryClass.IN).Answers.
          ARecords().
          Select(x => x.Address).
          ToList();
        }
        catch (ThreadAbortException) { }
        catch (DnsResponseException) { }
        catch (Exception ex)
        {
          Logger.Exception(MethodBase.GetCurrentMethod(), ex, _downloadHost);
        }
      }
      if (records.Count == 0)
      {
        Logger.Debug("С Google тоже не вышло, запрос DNS у сервера лаунчера");
        var ips = "";
        try
        {
          // The reply is parsed as JSON with an "all_a_records" array whose items carry an
          // "a_record" string.
          ips = serverRequest.makeRequest("{}", serverRequest.dns_records, "dns_records");
          Logger.Debug("Сервер лаунчера сказал: " + ips.ToString());
          var a_records = JObject.Parse(ips)["all_a_records"];
          foreach (dynamic record in a_records)
          {
            records.Add(IPAddress.Parse((string)record.a_record));
          }
        }
        catch (Exception e)
        {
          Logger.Exception(MethodBase.GetCurrentMethod(), e, ips);
        }
      }
      Logger.Debug("Все А записи: " + records.ToString());
      foreach (var r in records)
      {
        // TryAdd keeps the speed already stored for a known address instead of resetting it to 0.
        _serverSpeedList.TryAdd(r, 0);
      }
      if (_serverSpeedList.Count == 0)
      {
        Logger.Error("DNS dosn't work. Cannot continue process.");
        return null;
      }
      return GetServerIP();
    }

    public async Task<bool> StartDownload(CancellationToken? cancellationToken)
    {
      Logger.Method(MethodBase.GetCurrentMethod());
      // IP адрес, к которому мы будем обращаться. Сделано, чтобы обойти блокировки по DNS
      var ip_address = GetIP();
      if (ip_address == null)
      {
        Logger.Error("ip_address is null");
        return false;
      }
      // Only the scheme and path are kept, so the port and query string of the original URL are
      // not carried over.
      _downloadUri = new Uri(_downloadUri.Scheme + "://" + ip_address + _downloadUri.LocalPath);
      Logger.Debug("Качаем файл с " + _downloadUri.AbsoluteUri + ", http заголовок HOST: " + _downloadHost);

      return await ProcessContentStream(cancellationToken);
    }

    private async Task<bool> ProcessContentStream(CancellationToken? cancellationToken)
    {
      Logger.Method(MethodBase.GetCurrentMethod());
      var status = false;
      DateTime lastSpeedCalculateTime = DateTime.Now;
      DateTime lastEventNotifyTime = DateTime.Now;
      object lockDownloadProgressChanged = new object();
      long lastBytesReceived = 0;
      // The request goes to an IP address, so the Host header restores the original host name for
      // the server.
      client.Headers.Add("Host", _downloadHost);
      client.DownloadProgressChanged += (sender, e) =>
      {
        // TryEnter skips an overlapping event instead of queueing it, so the counters are never
        // updated concurrently.
        if (Monitor.TryEnter(lockDownloadProgressChanged))
        {
          try
          {
            var speedCalculateTimeDiff = DateTime.Now - lastSpeedCalculateTime;
            // A sample is taken at most once per second. Example: 512000 bytes in 2 s gives 512000
            // / 2 / 1024 * 8 = 2000 kbit/s.
            if (speedCalculateTimeDiff.TotalSeconds >= 1 && e.BytesReceived > lastBytesReceived)
            {
              var speedBytesReceived = e.BytesReceived - lastBytesReceived;
              LastSpeed = Convert.ToUInt32(speedBytesReceived / speedCalculateTimeDiff.TotalSeconds / 1024 * 8);
              lastSpeedCalculateTime = DateTime.Now;
              // The URI host is the IP chosen in StartDownload, so parsing it yields the table key
              // for this server.
              IPAddress.TryParse(_downloadUri.Host, out var serverIP);
              _serverSpeedList.AddOrUpdate(serverIP, LastSpeed, (key, value) => LastSpeed);
              lastBytesReceived = e.BytesReceived;
            }
            var eventNotifyTimeDiff = DateTime.Now - lastEventNotifyTime;
            if (ProgressChanged != null && eventNotifyTimeDiff.TotalMilliseconds >= 100) // Отправляем событие только если с последнего прошло более 100 мсек
            {
              var isNeedToAbort = false; // Установив isNeedToAbort в true мы сможем прервать загрузку из обработчика события
              ProgressChanged(e.TotalBytesToReceive, e.BytesReceived, e.ProgressPercentage, ref isNeedToAbort);
              lastEventNotifyTime = DateTime.Now;
              // CancelAsync makes the completion event report Cancelled, and the awaited download
              // then ends as cancelled.
              if (isNeedToAbort)
                ((WebClient)sender).CancelAsync();
            }
          }
          catch (Exception ex)
          {
            Logger.Exception(MethodBase.GetCurrentMethod(), ex);
          }
          finally
          {
            Monitor.Exit(lockDownloadProgressChanged);
          }
        }
      };
      // On cancellation or error, the partly written file is deleted and status stays false.
      client.DownloadFileCompleted += (sender, e) =>
      {
        Logger.Method(MethodBase.GetCurrentMethod(), sender, e);
        if (e.Cancelled || e.Error != null)
        {
          if (File.Exists(_destinationFilePath))
          {
            File.Delete(_destinationFilePath);
          }
          client?.Dispose();
          return;
        }
        status = true;
      };
      if (cancellationToken.HasValue)
        cancellationToken.Value.Register(() => client?.CancelAsync());
      try
      {
        await client.DownloadFileTaskAsync(_downloadUri, _destinationFilePath);
      }
      catch (WebException ex) when (ex.Status == WebExceptionStatus.RequestCanceled)
      {
        // Cancellation can surface as a WebException with RequestCanceled or as a
        // TaskCanceledException. Both become OperationCanceledException, so callers catch one
        // type.
        throw new OperationCanceledException();
      }
      catch (TaskCanceledException)
      {
        throw new OperationCanceledException();
      }
      catch (Exception ex)
      {
        throw ex;
      }
      // True only when the completion event saw neither cancellation nor an error.
      return status;
    }

    public void Abort()
    {
      Logger.Method(MethodBase.GetCurrentMethod());
      // Asynchronous: the download ends later through the completion event and the cancellation
      // exceptions above.
      client.CancelAsync();
    }

    public void Dispose()
    {
      Logger.Method(MethodBase.GetCurrentMethod());
      // Frees the WebClient, so this instance cannot start another download afterwards.
      client?.Dispose();
    }
  }
}
