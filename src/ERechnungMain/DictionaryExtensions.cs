using System.Collections.Generic;

namespace ERechnungMain;


public static class DictionaryExtensions
{
    /// <summary>
    /// Creates the list on first use of a (Kst, usSteuer) key, then appends, so entries sharing a
    /// key keep their insertion order.
    /// </summary>
    public static void AddOrUpdate(this Dictionary<(int Kst, decimal usSteuer), List<ERechnungDto.Rechnungsposition>> targetDictionary, (int Kst, decimal usSteuer) key, ERechnungDto.Rechnungsposition entry)
    {
        if (!targetDictionary.ContainsKey(key))
        {
            targetDictionary.Add(key, new List<ERechnungDto.Rechnungsposition>());
        }
        targetDictionary[key].Add(entry);
    }
}
