/*
 * Turns a discovery beacon datagram into a device record. Parse rejects text without the "AMXB"
 * prefix or the DEVICEDISCOVERY marker, collects every "key>value" tag into a case-insensitive
 * dictionary, and copies the MAC, model, revision and address from it. The address is read from
 * the config URL tag, or else taken from the packet's source endpoint. The family is then chosen
 * from the model and SDK class, and a beacon that ends up with no address is discarded.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SOLNOTEC.Devices
{
  public class GlobalCacheBeacon
  {

    private GlobalCacheFamily family;
    private string address = string.Empty;
    private string mac = string.Empty;
    private string model = string.Empty;
    private string revision = string.Empty;

    public GlobalCacheBeacon() { }

    /// <summary>Device IPv4 address as reported in the beacon (falls back to the packet source address).</summary>
    public string Address { get { return address; } private set { address = value; } }

    /// <summary>MAC address, upper-case.</summary>
    public string MAC { get { return mac; } private set { mac = value; } }

    /// <summary>Hardware model string. Selects the family.</summary>
    public string Model { get { return model; } private set { model = value; } }

    /// <summary>Firmware revision.</summary>
    public string Revision { get { return revision; } private set { revision = value; } }

    /// <summary>Runtime family selected from the beacon model prefix.</summary>
    public GlobalCacheFamily Family { get { return family; } private set { family = value; } }

    /// <summary>
    /// A key is letters and hyphens, and its value runs up to the next '&lt;'; for example
    /// "-Model&gt;iTach" gives key "-Model" and value "iTach".
    /// </summary>
    private static readonly Regex tagPattern = new Regex(@"(?<key>[-A-Za-z]+)>(?<val>[^<]*)");

    /// <summary>
    /// Matches six colon-separated hex byte pairs, in either case, inside the UUID tag value.
    /// </summary>
    private static readonly Regex macPattern = new Regex(@"(?i)(?:\b|:)[0-9a-f]{2}(?::[0-9a-f]{2}){5}\b");

    /// <summary>
    /// Captures the run of digits and dots after "pcb address is"; the capture can include a
    /// trailing dot, which is trimmed before parsing.
    /// </summary>
    private static readonly Regex addressPattern = new Regex(@"pcb\s+address\s*is\s*([0-9.]+)", RegexOptions.IgnoreCase);

    // ── Parsing ─────────────────────────────────────────────

    /// <summary>
    /// Parses a device beacon datagram. Returns null when the text is not a device beacon.
    /// </summary>
    public static GlobalCacheBeacon Parse(string text, IPEndPoint from)
    {
      // Null or empty text, a missing "AMXB" prefix, or no DEVICEDISCOVERY marker all give null
      // before any tag is read.
      if (string.IsNullOrEmpty(text) || !text.StartsWith("AMXB") ||
        text.IndexOf("DEVICEDISCOVERY", StringComparison.OrdinalIgnoreCase) < 0)
      {
        return null;
      }

      var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (Match m in tagPattern.Matches(text))
      {
        // Keys and values are trimmed; when a key repeats, the last match overwrites the earlier
        // ones.
        tags[m.Groups["key"].Value.Trim()] = m.Groups["val"].Value.Trim();
      }

      var beacon = new GlobalCacheBeacon();

      string raw;
      // MAC stays empty unless the UUID value contains a full six-pair match.
      if (tags.TryGetValue("-UUID", out raw))
      {
        var m = macPattern.Match(raw);
        if (m.Success)
        {
          beacon.MAC = m.Value.ToUpperInvariant();
        }
      }

      if (tags.TryGetValue("-Model", out raw))
      {
        beacon.Model = raw;
      }

      if (tags.TryGetValue("-Revision", out raw))
      {
        beacon.Revision = raw;
      }

      if (tags.TryGetValue("-Config-URL", out raw))
      {
        var m = addressPattern.Match(raw);
        IPAddress ip;
        // "PCB Address is 192.168.1.70." captures "192.168.1.70.", and trimming the dot lets
        // TryParse accept it; ip.ToString() stores the normalized form.
        if (m.Success && IPAddress.TryParse(m.Groups[1].Value.TrimEnd('.'), out ip))
        {
          beacon.Address = ip.ToString();
        }
      }

      // Falls back to the sender's address only when the tag gave no valid IP.
      if (string.IsNullOrEmpty(beacon.Address) && from != null)
      {
        beacon.Address = from.Address.ToString();
      }

      string sdkClass;
      tags.TryGetValue("-SDKClass", out sdkClass);
      // The order decides ties: a "GC-1..." model is gc100 even if its SDK class mentions Flex. If
      // no branch matches, Family keeps the enum's default value.
      if (beacon.Model.StartsWith("GC-1", StringComparison.OrdinalIgnoreCase))
      {
        beacon.Family = GlobalCacheFamily.gc100;
      }
      else if ((sdkClass ?? string.Empty).IndexOf("Flex", StringComparison.OrdinalIgnoreCase) >= 0 ||
        beacon.Model.IndexOf("Flex", StringComparison.OrdinalIgnoreCase) >= 0)
      {
        beacon.Family = GlobalCacheFamily.flex;
      }
      else if (beacon.Model.StartsWith("iTach", StringComparison.OrdinalIgnoreCase))
      {
        beacon.Family = GlobalCacheFamily.iTach;
      }

      // Null is returned only when neither the tag nor the endpoint supplied an address.
      return beacon.Address == string.Empty ? null : beacon;
    }

    public override string ToString()
    {
      return Model + " " + Address + " " + MAC + " " + Revision;
    }
  }
}
