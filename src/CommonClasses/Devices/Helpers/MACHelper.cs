/*
 * Finds MAC addresses for IPv4 hosts. It pings them so the operating system's neighbor cache
 * fills, then runs the platform's ARP command and parses its output into an IP-to-MAC dictionary
 * held in _arpTable. RefreshArpForDevices pings every address under each distinct three-octet
 * prefix among the given devices and loads the table once; GetMacForIp pings one address and
 * reloads the table itself. VerifyOrFindNewIp only reads the cached table, so one of those two
 * must run first on the same instance. MACs are kept uppercase with hyphens, e.g.
 * AA-BB-CC-DD-EE-FF.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace CommonClasses.Devices.Helpers
{
    public class MACHelper
    {
        /// <summary>
        /// Null until the first load, then replaced as a whole on every load; keys are IP strings
        /// and values are normalized MACs.
        /// </summary>
        private Dictionary<string, string> _arpTable;

        /// <summary>
        /// Пингует подсети всех устройств, затем обновляет ARP таблицу
        /// </summary>
        public void RefreshArpForDevices(IEnumerable<(string Ip, string Mac)> devices)
        {
            // Собираем уникальные подсети
            var subnets = new HashSet<string>();
            foreach (var device in devices)
            {
                if (!string.IsNullOrWhiteSpace(device.Ip))
                {
                    try
                    {
                        string subnet = GetSubnetPrefix(device.Ip);
                        subnets.Add(subnet);
                    }
                    catch { }
                }
            }

            // Пингуем все уникальные подсети
            foreach (var subnet in subnets)
            {
                // Blocks on each sweep in turn, so N distinct prefixes take N rounds of up to 254
                // concurrent pings with a 150 ms timeout each.
                PingSubnetAsync(subnet).GetAwaiter().GetResult();
            }

            // Обновляем ARP таблицу один раз
            _arpTable = LoadArpTable();
        }

        /// <summary>
        /// Извлекает префикс подсети из IP адреса (например, "192.168.1.")
        /// </summary>
        public static string GetSubnetPrefix(string ipAddress)
        {
            string[] parts = ipAddress.Split('.');
            if (parts.Length != 4)
            {
                throw new ArgumentException($"Невірна IP адреса: {ipAddress}");
            }
            return $"{parts[0]}.{parts[1]}.{parts[2]}.";
        }

        /// <summary>
        /// Пингует все IP адреса в подсети (последние цифры 1-254)
        /// </summary>
        private void PingSubnet(string subnet)
        {
            // The upper bound of Parallel.For is exclusive, so hosts 1 to 254 are pinged, at most
            // 50 at a time, with a 50 ms timeout.
            Parallel.For(1, 255, new ParallelOptions { MaxDegreeOfParallelism = 50 }, i =>
            {
                try
                {
                    using (var ping = new Ping())
                    {
                        // Короткий таймаут для быстрого сканирования
                        ping.Send($"{subnet}{i}", 50);
                    }
                }
                catch
                {
                    // Игнорируем ошибки при пинге адресов без устройств
                }
            });
        }
        private async Task PingSubnetAsync(string subnet)
        {
            // Создаем потокобезопасную коллекцию
            ConcurrentBag<PingResultInfo> results = new ConcurrentBag<PingResultInfo>();

            // One slot per host 1 to 254, stored at i-1; all pings start together without
            // throttling.
            Task[] tasks = new Task[254];
            for (int i = 1; i < 255; i++)
            {
                string ip = subnet + i;
                tasks[i - 1] = PingSafeAsync(ip, 150, results);
            }

            await Task.WhenAll(tasks);

            // Выводим результаты после завершения всех пингов
            foreach (PingResultInfo r in results.OrderBy(r => r.IP))
            {
                Console.WriteLine(
                    r.IP + " | Status: " + r.Status + " | " +
                    $"Success: {r.Success} | " +
                    $"Time: {r.RoundtripTime} ms | " +
                    "Error: " + r.Error
                );
            }
        }

        private static async Task PingSafeAsync(string ip, int timeoutMs, ConcurrentBag<PingResultInfo> results)
        {
            // Never throws: an exception is recorded in the result, so every address adds exactly
            // one entry to the bag.
            PingResultInfo result = new PingResultInfo { IP = ip };

            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = await ping.SendPingAsync(ip, timeoutMs);
                    result.Success = reply.Status == IPStatus.Success;
                    result.Status = reply.Status.ToString();
                    result.RoundtripTime = reply.RoundtripTime;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Status = "Exception";
                result.Error = ex.Message;
            }

            results.Add(result);
        }

        /// <summary>
        /// Загружает ARP таблицу в словарь IP -> MAC
        /// </summary>
        private Dictionary<string, string> LoadArpTable()
        {
            Dictionary<string, string> table = new Dictionary<string, string>();

            string command;
            string args;
            string regex;

            // Any OS value other than linux or mac takes the Windows branch.
            switch (Environment.OSVersion.GetTypeOS())
            {
                case typeOS.linux:
                    command = "ip";
                    args = "neigh show";
                    // Формат Linux: 192.168.1.1 dev eth0 lladdr AA:BB:CC:DD:EE:FF REACHABLE
                    regex = @"(\d+\.\d+\.\d+\.\d+)\s+dev\s+\S+\s+lladdr\s+([a-f0-9:]{17})";
                    break;
                case typeOS.mac:
                    command = "arp";
                    args = "-n";
                    // Формат macOS: ? (192.168.1.1) at aa:bb:cc:dd:ee:ff on en0 ifscope [ethernet]
                    regex = @"\((\d+\.\d+\.\d+\.\d+)\)\s+at\s+([a-f0-9:]{17})";
                    break;
                default: // Windows
                    command = "arp";
                    args = "-a";
                    // Формат Windows: 192.168.1.1 AA-BB-CC-DD-EE-FF dynamic
                    regex = @"(\d+\.\d+\.\d+\.\d+)\s+([a-f0-9:-]{17})";
                    break;
            }

            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();


            // IgnoreCase lets the lowercase hex classes match uppercase output; MACs are then
            // normalized, e.g. aa:bb:cc:dd:ee:ff becomes AA-BB-CC-DD-EE-FF.
            Regex re = new Regex(regex, RegexOptions.IgnoreCase);
            foreach (Match match in re.Matches(output))
            {
                var ip = match.Groups[1].Value;
                var mac = match.Groups[2].Value.ToUpper().Replace(":", "-");
                // The first line for an IP wins; later lines for the same IP, e.g. from another
                // interface, are ignored.
                if (!table.ContainsKey(ip))
                {
                    table[ip] = mac;
                }
            }

            return table;
        }

        /// <summary>
        /// Sends one ping with a 100 ms timeout, waits a second, then reloads the whole table,
        /// which also refreshes the cache used by VerifyOrFindNewIp. A MAC is returned only if the
        /// ping succeeded, so a silent host gives null even when the table lists it.
        /// </summary>
        public string GetMacForIp(string ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                return null;

            bool pingSuccess = false;
            try
            {
                using (Ping ping = new Ping())
                {
                    pingSuccess = (ping.Send(ipAddress, 100).Status == IPStatus.Success);
                }
            }
            catch { }

            Thread.Sleep(1000);
            _arpTable = LoadArpTable();
            if (pingSuccess && _arpTable != null && _arpTable.TryGetValue(ipAddress, out string mac))
                return mac;

            return null;
        }

        public string GetMacForIp(IPAddress ip)
        {
            // A null IPAddress becomes a null string, which returns null.
            return GetMacForIp(ip?.ToString());
        }

        public static string GetMacByIp(string ipAddress)
        {
            // Uses a fresh instance on each call, so no table is kept between calls.
            MACHelper helper=new MACHelper();
            string mac = helper.GetMacForIp(ipAddress);
            
            return mac;
        }

        /// <summary>
        /// Обресчує всі IP в підмережі (наприклад: 192.168.1.)
        /// </summary>
        private static IEnumerable<string> GetAllIpsInSubnet(string subnet)
        {
            for (int i = 1; i < 255; i++)
                yield return subnet + i;
        }

        /// <summary>
        /// Перевіряє, чи MAC зберігся або шукає новий IP з цим MAC
        /// </summary>
        public string VerifyOrFindNewIp(string ip, string mac)
        {
            // The MAC is normalized to the table's form so "aa:bb:…" matches "AA-BB-…".
            mac = mac.ToUpper().Replace(":", "-");

            // Спочатку перевірка current IP
            if (_arpTable != null && _arpTable.TryGetValue(ip, out string currentMac) && currentMac == mac)
                return ip;

            // Пошук нового IP на ARP таблиці з таким MAC
            foreach (var kvp in _arpTable ?? new Dictionary<string, string>())
            {
                // Returns the first IP in dictionary enumeration order that carries this MAC; with
                // no table loaded, or no such MAC, the result is null.
                if (kvp.Value == mac)
                    return kvp.Key;
            }

            // Якщо MAC не знайдений – повертаємо null
            return null;
        }

        /// <summary>
        /// Holds the result of one ping; Error is set only when an exception occurred, and
        /// RoundtripTime stays 0 in that case.
        /// </summary>
        private class PingResultInfo
        {
            public string IP { get; set; }
            public bool Success { get; set; }
            public string Status { get; set; }
            public long RoundtripTime { get; set; }
            public string Error { get; set; }
        }
    }
}
