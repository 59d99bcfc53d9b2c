/*
 * Resolves IP addresses to MAC addresses by reading the operating system's neighbour (ARP) table.
 * On a cache miss, GetMacForIp sends a short ping so the OS may create an entry, then rebuilds the
 * whole table by running a platform command and parsing its output with a regex. The cache lives
 * in one instance and is replaced wholesale on every miss. The static GetMacByIp builds a new
 * instance per call, so those calls share no cache. VerifyOrFindNewIp only reads the cache, so it
 * relies on an earlier GetMacForIp call on the same instance.
 */
using Microsoft.AspNetCore.Http.Features;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace CommonClasses.Devices.Utils.Network
{
    public class MacUtils
    {
        /// <summary>
        /// Maps IP text to a MAC in upper-case, dash-separated form. It stays null until the first
        /// lookup that misses.
        /// </summary>
        private Dictionary<string, string>? _arpTable;

        /// <summary>
        /// Отримати MAC-адресу для IP-адреси.
        /// Синхронно. Може займати кілька мс.
        /// </summary>
        public string? GetMacForIp(string ipAddress)
        {
            // Null or blank input returns null without pinging or running any command.
            if (string.IsNullOrWhiteSpace(ipAddress))
                return null;

            // Якщо є в кеші — одразу віддаємо
            if (_arpTable != null && _arpTable.TryGetValue(ipAddress, out var cachedMac))
                return cachedMac;

            // Робимо швидкий вебечний пінг (50-100 мс)
            try
            {
                using var ping = new Ping();
                // The reply is ignored; the ping exists only to prompt an ARP entry, and it waits
                // at most 100 ms.
                ping.Send(ipAddress, 100);
            }
            catch
            {
                // ігноруємо будь-які помилки, ARP все одно може мати запис
            }

            // Оновлюємо ARP після пінгу
            _arpTable = LoadArpTable();

            // If the IP is still missing after the reload, the result is null. The miss is not
            // remembered, so the next call for that IP pings and reloads again.
            _arpTable.TryGetValue(ipAddress, out var mac);
            return mac;
        }

        /// <summary>
        /// A null IPAddress becomes a null string here and returns null through the blank check.
        /// </summary>
        public string? GetMacForIp(IPAddress ip) => GetMacForIp(ip?.ToString());

        public static string? GetMacByIp(IPAddress ipAddress)
        {
            return GetMacByIp(ipAddress.ToString());
        }

        public static string? GetMacByIp(string ipAddress)
        {
            MacUtils utils = new MacUtils();
            var mac = utils.GetMacForIp(ipAddress);
            return mac;
        }

        /// <summary>
        /// Перевіряє, чи IP відповідає MAC-адресі, або шукає новий IP із такою MAC
        /// </summary>
        public string? VerifyOrFindNewIp(string ip, string mac)
        {
            // Brings the MAC into the stored format, for example "aa:bb:cc:dd:ee:ff" becomes
            // "AA-BB-CC-DD-EE-FF", so the equality checks below can match.
            mac = mac.ToUpper().Replace(":", "-");

            if (_arpTable != null && _arpTable.TryGetValue(ip, out var foundMac) && foundMac == mac)
                return ip;

            // Returns the first IP, in dictionary order, whose MAC matches. With no cache the loop
            // sees an empty dictionary and the method returns null.
            foreach (var entry in _arpTable ?? new Dictionary<string, string?>())
            {
                if (entry.Value == mac)
                    return entry.Key;
            }

            return null;
        }

        // -----------------------------
        // Кеш ARP-таблиці
        // -----------------------------
        private Dictionary<string, string?> LoadArpTable()
        {
            var table = new Dictionary<string, string?>();

            // --- Визначення платформи ---
            string fileName;
            string arguments;
            string regex;

            // Picks the command and output pattern from the GetTypeOS result: linux, mac, or
            // everything else.
            switch (Environment.OSVersion.GetTypeOS())
            {
                case typeOS.linux:
                    fileName = "ip";
                    arguments = "neigh show";
                    // Matches lines shaped "<ipv4> dev <iface> lladdr <17 hex/colon chars>".
                    // Entries without lladdr, such as incomplete ones, don't match and are
                    // skipped.
                    regex = @"(\d+\.\d+\.\d+\.\d+)\s+dev\s+\S+\s+lladdr\s+([a-f0-9:]{17})";
                    break;

                case typeOS.mac:
                    fileName = "arp";
                    arguments = "-n";
                    regex = @"\((\d+\.\d+\.\d+\.\d+)\)\s+at\s+([a-f0-9:]{17})";
                    break;

                default: // Windows і FreeBSD
                    fileName = "arp";
                    arguments = "-a";
                    // The character class also accepts dashes, because Windows prints MACs with
                    // hyphens.
                    regex = @"(\d+\.\d+\.\d+\.\d+)\s+([a-f0-9:-]{17})";
                    break;
            }

            // --- Запуск процесу ---
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // Runs synchronously and reads stdout to the end before WaitForExit, which avoids
            // blocking on a full output pipe. If the command can't be started, Start throws, and
            // nothing here catches it.
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // --- Парсинг ---
            var rx = new Regex(regex, RegexOptions.IgnoreCase);
            foreach (Match match in rx.Matches(output))
            {
                var ip = match.Groups[1].Value;
                // Because the regex is case-insensitive, upper-case hex also matches; every MAC is
                // then normalized to upper case with dashes.
                var mac = match.Groups[2].Value.ToUpper().Replace(":", "-");
                // When an IP appears on several lines, the first line wins.
                if (!table.ContainsKey(ip))
                    table[ip] = mac;
            }

            return table;
        }

    }

}
