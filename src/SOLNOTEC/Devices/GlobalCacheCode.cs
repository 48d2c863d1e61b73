using System;
using System.Linq;

namespace SOLNOTEC.Devices
{
  public static class GlobalCacheCode
  {

    // ── Normalization ───────────────────────────────────────

    /// <summary>
    /// Normalizes an IR code to the comma-separated Global Cache capture form. Input is either
    /// a comma-separated capture (an optional leading "0000" triple is dropped) or a PRONTO
    /// hex capture of space-separated words.
    /// Returns null when the code cannot be normalized.
    /// </summary>
    public static string normalize(string code)
    {
      var t = (code ?? string.Empty).Trim().TrimEnd('\r', '\n');
      if (t == string.Empty)
      {
        return null;
      }

      // Already a comma-separated capture payload.
      if (t.IndexOf(',') >= 0)
      {
        // Each part is trimmed. An empty part, as in "1,,2" or a trailing comma, rejects the whole
        // code.
        var parts = t.Split(',').Select(part => part.Trim()).ToList();
        if (parts.Any(part => part == string.Empty))
        {
          return null;
        }
        // A leading "0000" marks a preamble of three values, which is dropped.
        if (parts[0].Equals("0000", StringComparison.OrdinalIgnoreCase))
        {
          // The preamble is dropped only if something follows it; the count check below then needs
          // five values left.
          if (parts.Count < 4)
          {
            return null;
          }
          parts.RemoveRange(0, 3);
        }

        // At least five values are needed: three header values and at least one pair.
        if (parts.Count < 5)
        {
          return null;
        }

        // The first three values must be decimal integers >= 1.
        for (var i = 0; i < 3; i++)
        {
          int parsed;
          // Only the three header values are checked; the remaining values pass through unchanged.
          if (!int.TryParse(parts[i], out parsed) || parsed < 1)
          {
            return null;
          }
        }

        return string.Join(",", parts);
      }

      // Raw PRONTO hex capture.
      return normalizeHex(t);
    }

    /// <summary>
    /// Converts a PRONTO hex capture to the Global Cache capture form:
    /// frequency = round(1000000 / (word1 * 0.241246)), followed by a repeat count of 1, the repeat offset and
    /// the burst pairs declared by the intro and repeat counts in words 2 and 3.
    /// </summary>
    private static string normalizeHex(string text)
    {
      var words = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
      // At least six words are needed: "0000", the frequency word, two counts and at least one
      // pair.
      if (words.Length < 6 || words[0] != "0000")
      {
        return null;
      }

      int[] hex = new int[words.Length];
      for (var i = 0; i < words.Length; i++)
      {
        int value;
        // Each word must be exactly four hex digits, so "6D" is refused where "006D" is accepted.
        if (words[i].Length != 4 ||
          !int.TryParse(words[i], System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out value))
        {
          return null;
        }

        hex[i] = value;
      }

      if (hex[1] == 0)
      {
        return null;
      }

      // For example, word 1 of 006D (109) gives 1000000 / (109 × 0.241246) ≈ 38029.
      int frequency = (int)System.Math.Round(1000000.0 / (hex[1] * 0.241246));

      // Intro/repeat pair counts live in words 2 and 3; each pair is two values.
      var intro = hex[2];
      var repeat = hex[3];
      // For example, intro 2 and repeat 1 give 6 values, so at least 10 words are needed. Words
      // beyond the declared pairs are dropped.
      var pairs = (intro + repeat) * 2;

      // pairs is below 2 only when both counts are zero.
      if (pairs < 2 || hex.Length < 4 + pairs)
      {
        return null;
      }

      // The repeat section starts after the intro values; 1 when there is none.
      int intros = intro > 0 && repeat > 0 ? 1 + intro * 2 : 1;
      // With intro 2 and repeat 1 the offset is 5, giving "freq,1,5,v1,...,v6". An intro with no
      // repeat section still uses offset 1.
      var payload = string.Join(",", hex.Skip(4).Take(pairs).Select(part => part.ToString(System.Globalization.CultureInfo.InvariantCulture)));
      return string.Format("{0},1,{1},{2}", frequency, intros, payload);
    }
  }
}
