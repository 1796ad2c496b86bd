using System;

namespace ERechnungMain;

/// <summary>
/// Rundungsregeln der Rechnungsbeträge: kaufmännisch auf Cent.
/// </summary>
internal static class Rechnungsbetraege
{
    public static decimal Runden(decimal betrag) => Math.Round(betrag, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Nachlass einer Zeile: gerundeter Nachlassprozentsatz von der gerundeten Menge mal Preis.
    /// </summary>
    public static decimal PositionsNachlass(decimal menge, decimal preis, decimal nachlassProzent) =>
        Runden(Runden(menge * preis) * nachlassProzent / 100);

    /// <summary>
    /// Netto einer Zeile: gerundete Menge mal Preis abzüglich des gerundeten Nachlasses.
    /// </summary>
    public static decimal PositionsNetto(decimal menge, decimal preis, decimal nachlassProzent) =>
        Runden(menge * preis) - PositionsNachlass(menge, preis, nachlassProzent);
}
