using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SOLNOTEC.Devices
{
  public class GlobalCacheBeacon
  {

    private GlobalCacheFamily abl;
    private string abh = string.Empty;
    private string abi = string.Empty;
    private string abj = string.Empty;
    private string abk = string.Empty;

    public GlobalCacheBeacon() { }

    /// <summary>Device IPv4 address as reported in the beacon (falls back to the packet source address).</summary>
    public string Address { get { return abh; } private set { abh = value; } }

    /// <summary>MAC address, upper-case.</summary>
    public string MAC { get { return abi; } private set { abi = value; } }

    /// <summary>Hardware model string. Selects the family.</summary>
    public string Model { get { return abj; } private set { abj = value; } }

    /// <summary>Firmware revision.</summary>
    public string Revision { get { return abk; } private set { abk = value; } }

    /// <summary>Runtime family selected from the beacon model prefix.</summary>
    public GlobalCacheFamily Family { get { return abl; } private set { abl = value; } }

    private static readonly Regex abm = new Regex(@"(?<key>[-A-Za-z]+)>(?<val>[^<]*)");

    private static readonly Regex abn = new Regex(@"(?i)(?:\b|:)[0-9a-f]{2}(?::[0-9a-f]{2}){5}\b");

    private static readonly Regex abo = new Regex(@"pcb\s+address\s*is\s*([0-9.]+)", RegexOptions.IgnoreCase);

    // ── Parsing ─────────────────────────────────────────────

    /// <summary>
    /// Parses a device beacon datagram. Returns null when the text is not a device beacon.
    /// </summary>
    public static GlobalCacheBeacon Parse(string text, IPEndPoint from)
    {
      if (string.IsNullOrEmpty(text) || !text.StartsWith("AMXB") ||
        text.IndexOf("DEVICEDISCOVERY", StringComparison.OrdinalIgnoreCase) < 0)
      {
        return null;
      }

      var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (Match m in abm.Matches(text))
      {
        tags[m.Groups["key"].Value.Trim()] = m.Groups["val"].Value.Trim();
      }

      var b = new GlobalCacheBeacon();

      string raw;
      if (tags.TryGetValue("-UUID", out raw))
      {
        var m = abn.Match(raw);
        if (m.Success)
        {
          b.MAC = m.Value.ToUpperInvariant();
        }
      }

      if (tags.TryGetValue("-Model", out raw))
      {
        b.Model = raw;
      }

      if (tags.TryGetValue("-Revision", out raw))
      {
        b.Revision = raw;
      }

      if (tags.TryGetValue("-Config-URL", out raw))
      {
        var m = abo.Match(raw);
        IPAddress ip;
        if (m.Success && IPAddress.TryParse(m.Groups[1].Value.TrimEnd('.'), out ip))
        {
          b.Address = ip.ToString();
        }
      }

      if (string.IsNullOrEmpty(b.Address) && from != null)
      {
        b.Address = from.Address.ToString();
      }

      string make;
      tags.TryGetValue("-SDKClass", out make);
      if (b.Model.StartsWith("GC-1", StringComparison.OrdinalIgnoreCase))
      {
        b.Family = GlobalCacheFamily.gc100;
      }
      else if ((make ?? string.Empty).IndexOf("Flex", StringComparison.OrdinalIgnoreCase) >= 0 ||
        b.Model.IndexOf("Flex", StringComparison.OrdinalIgnoreCase) >= 0)
      {
        b.Family = GlobalCacheFamily.flex;
      }
      else if (b.Model.StartsWith("iTach", StringComparison.OrdinalIgnoreCase))
      {
        b.Family = GlobalCacheFamily.iTach;
      }

      return b.Address == string.Empty ? null : b;
    }

    public override string ToString()
    {
      return Model + " " + Address + " " + MAC + " " + Revision;
    }
  }
}
