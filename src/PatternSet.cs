/*
 * Parses a comma-separated list into five buckets according to where its asterisks fall. Matches
 * then tests a name against the buckets in turn, cheapest first, and stops at the first hit. Every
 * comparison is ordinal and ignores case.
 */
using System;
using System.Collections.Generic;

namespace PredatorsHunt;

/// <summary>
/// Name patterns for prefab lists. A bare name matches exactly;
/// `Boar_*` matches every boar variant; `Wolf*` also matches WolfBite_projectile; `*hatter*` matches
/// SkeletonHatter. Entries are comma-separated and case-insensitive.
/// </summary>
internal sealed class PatternSet
{
    private readonly HashSet<string> exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> prefixes = new List<string>();
    private readonly List<string> suffixes = new List<string>();
    private readonly List<string> contains = new List<string>();
    private readonly List<string> globs = new List<string>();

    internal int Count => exact.Count + prefixes.Count + suffixes.Count + contains.Count + globs.Count;

    internal static PatternSet Parse(string text)
    {
        PatternSet result = new PatternSet();
        if (string.IsNullOrEmpty(text))
        {
            return result;
        }
        foreach (string piece in text.Split(','))
        {
            string entry = piece.Trim();
            if (entry.Length == 0)
            {
                continue;
            }
            // The stars decide the bucket: "Boar_*" is a prefix, "*hatter*" a contains and "*Bite"
            // a suffix. Any star left inside the trimmed core, as in "Wolf*Bite", makes the entry
            // a glob.
            bool lead = entry[0] == '*';
            bool trail = entry[entry.Length - 1] == '*';
            // Trim strips every outer star, so "**Boar" becomes the suffix "Boar".
            string core = entry.Trim('*');
            // An entry made only of stars, such as "*", is skipped, so it matches nothing rather
            // than everything.
            if (core.Length == 0)
            {
                continue;
            }
            if (core.IndexOf('*') >= 0)
            {
                // Globs keep the untrimmed entry, so outer stars survive as empty parts when
                // GlobMatch splits it.
                result.globs.Add(entry);
            }
            else if (lead && trail)
            {
                result.contains.Add(core);
            }
            else if (trail)
            {
                result.prefixes.Add(core);
            }
            else if (lead)
            {
                result.suffixes.Add(core);
            }
            else
            {
                result.exact.Add(core);
            }
        }
        return result;
    }

    internal bool Matches(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        // The set was built with an ignore-case comparer, so this lookup ignores case too.
        if (exact.Contains(name))
        {
            return true;
        }
        for (int i = 0; i < prefixes.Count; i++)
        {
            if (name.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        for (int i = 0; i < suffixes.Count; i++)
        {
            if (name.EndsWith(suffixes[i], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        for (int i = 0; i < contains.Count; i++)
        {
            if (name.IndexOf(contains[i], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        for (int i = 0; i < globs.Count; i++)
        {
            if (GlobMatch(globs[i], name))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Anchors the first part at the start of the name and the last part at the end, and finds
    /// middle parts left to right from the previous match. For "Wolf*Bite*" against
    /// "WolfBite_projectile", "Wolf" leaves position 4 and "Bite" is found at 4, leaving 8. The
    /// trailing empty part is skipped, and the final return yields true.
    /// </summary>
    private static bool GlobMatch(string pattern, string name)
    {
        string[] parts = pattern.Split('*');
        int position = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            if (part.Length == 0)
            {
                continue;
            }
            if (i == 0)
            {
                if (!name.StartsWith(part, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                position = part.Length;
            }
            else if (i == parts.Length - 1)
            {
                // The end part must not overlap text already consumed: "A*B" against "A" fails
                // because 1 - 1 is less than position 1.
                return name.Length - part.Length >= position
                    && name.EndsWith(part, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                int found = name.IndexOf(part, position, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    return false;
                }
                position = found + part.Length;
            }
        }
        // Reached when the pattern ends with a star; any star gives more than one part, so the
        // rest of the name is left unchecked.
        return parts.Length > 1 || position == name.Length;
    }
}
