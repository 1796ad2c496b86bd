using System.Collections.Generic;

namespace ERechnungMain;


public static class DictionaryExtensions
{
    /// <summary>
    /// Creates the list on first use of a (kategorie, satz) key, then appends, so entries sharing a
    /// key keep their insertion order.
    /// </summary>
    public static void AddOrUpdate(this Dictionary<(int kategorie, decimal satz), List<ERechnungDto.Rechnungsposition>> targetDictionary, (int kategorie, decimal satz) key, ERechnungDto.Rechnungsposition entry)
    {
        if (!targetDictionary.ContainsKey(key))
        {
            targetDictionary.Add(key, new List<ERechnungDto.Rechnungsposition>());
        }
        targetDictionary[key].Add(entry);
    }
}
