/*
 * Builds a RechnungsParteien object for an e-invoice from the database. The issuing Mandant given
 * by ID is loaded first, then at most one recipient, with SepaID taking precedence over KID, MiID
 * or MaID. Each lookup is an SQL string run through Conn.Fill into a DataTable, and private Fill
 * helpers copy the first row into the RechnungsParteien object, which is passed along by ref. SEPA
 * direct-debit data comes from one of two places: an explicit mandate, which GetSepaFehler must
 * accept first, or the customer's newest mandate that is already in effect. Most empty results
 * leave the matching fields at their defaults rather than throwing.
 */
using System;
using BJ.DB;
using ERechnungDto;
using System.Data;
using s2industries.ZUGFeRD;

namespace ERechnungPartein
{
    public static class RechnungsParteinFunktionen {

        // Höchstens eine der IDs KID/MiID/MaID (Kunde/Mitarbeiter/Mandant) darf gesetzt sein
        public static RechnungsParteien GetRechnungsPartein(IDbConnection Conn, int ID, int KID = -1, int MiID = -1, int MaID = -1, int SepaID = -1) {

            // SepaID is not counted here, so it may be combined with one of the three recipient
            // IDs; in that case the SEPA path below wins and the other ID is ignored.
            int anzahlEmpfaenger = 0;
            if (KID >= 0)
                anzahlEmpfaenger++;
            if (MiID >= 0)
                anzahlEmpfaenger++;
            if (MaID >= 0)
                anzahlEmpfaenger++;
            if (anzahlEmpfaenger > 1)
                throw new ArgumentException("Nur einer von KID, MiID und MaID darf gesetzt sein.");

            // Name falls back to 'Ohne Namen' when NULL, and the issuer always comes from the
            // Mandanten row keyed by ID.
            string checkRechnungsSteller = $@"
            SELECT ISNULL(m.Name, 'Ohne Namen') AS Name, m.ID, m.Nummer, 
		          m.Ort, m.Strasse, m.Hausnummer, m.Postleitzahl, m.Telefon, m.EMail, m.Steuernummer, CAST(NULL AS varchar(20)) AS UmsatzsteuerID
	          FROM Mandanten m
              WHERE m.ID = {ID}";

            // Returns up to 100 candidate rows joining the customer, its persons and their e-mail
            // entries, but only the first is used. The ORDER BY therefore picks the recipient: the
            // customer's own Person ranks 0, a person with PersonArt 1 ranks 1, any other person
            // ranks 2, and ties go to the lowest person ID. A person with several e-mail entries
            // yields several rows.
            string checkRechnungsEmpfaenger = $@"
            SELECT TOP 100 k.ID, k.Nummer, p.Vorname, p.Name, kp.Typ,
                k.Postleitzahl, k.Ort, k.Strasse, k.Hausnummer, k.AdressZusatz, kuk.Art, kuk.Nummer AS EMail,
                ISNULL(p.PersonArt, -1) AS Prio
              FROM Kunden k
              LEFT JOIN KundenPersonen kp ON k.ID = kp.KundenID
              LEFT JOIN Person p ON p.ID = k.Person OR (k.Person IS NULL AND p.ID = kp.PersonID)
              LEFT JOIN KUKommunikation kuk ON p.ID = kuk.Person
                AND kuk.Art LIKE '%E-Mail%'
                AND kuk.Person IS NOT NULL
              WHERE k.ID = {KID}
              ORDER BY CASE
                WHEN p.ID = k.Person THEN 0
                WHEN ISNULL(p.PersonArt, -1) = 1 THEN 1
                ELSE 2
              END, p.ID";

            // OUTER APPLY takes the e-mail entry with the highest ID, so an employee without
            // e-mail still returns one row, with a NULL EMail.
            string checkRechnungsEmpfaengerMitarbeiter = $@"
            SELECT TOP 1 mi.ID AS MiID, p.Vorname, p.Name,
		            mi.Postleitzahl, mi.Ort, mi.Strasse, mi.Hausnummer, mi.Zusatz AS AdressZusatz, mail.Nummer AS EMail
	            FROM Mitarbeiter mi
	            LEFT JOIN Person p ON p.ID = mi.Person
                OUTER APPLY (SELECT TOP 1 Nummer FROM MAKOMMUNIKATION WHERE MITARBEITER = mi.ID AND Art LIKE '%E-Mail%' ORDER BY ID DESC) mail
	            WHERE mi.ID = {MiID}";

            // AdressZusatz is an empty literal so that FillRechnungsempfaenger can read the same
            // columns for every recipient kind; the MaID alias is what marks this table as a
            // Mandant recipient there.
            string checkRechnungsEmpfaengerMandant = $@"
            SELECT TOP 1 m.ID AS MaID, m.Name,
		            m.Postleitzahl, m.Ort, m.Strasse, m.Hausnummer, '' AS AdressZusatz, m.EMail
	            FROM Mandanten m
	            WHERE m.ID = {MaID}";

            // Used when the mandate's bank connection names a Person. The inner joins keep only
            // rows where that person is linked to a customer through KundenPersonen, and without
            // an ORDER BY the query does not fix which row comes first.
            string checkRechnungsEmpfaengerMitSepaMandatPerson = $@"
            SELECT sepa.ID AS SepaID, k.ID AS KID, k.Nummer, p.Vorname, p.Name, kp.Typ,
		            k.Postleitzahl, k.Ort, k.Strasse, k.Hausnummer, k.AdressZusatz, kuk.Art, kuk.Nummer AS EMail
	            FROM SepaMandat sepa
	            JOIN KUBankverbindung kub ON sepa.Konto = kub.ID
	            JOIN Person p ON kub.Person = p.ID
	            JOIN KundenPersonen kp ON kp.PersonID = p.ID
	            JOIN Kunden k ON kub.Kunden = k.ID
	            LEFT JOIN KUKommunikation kuk ON p.ID = kuk.Person 
		            AND kuk.Art LIKE '%E-Mail%' -- TODO: alle arten von emails?
	            WHERE sepa.ID = {SepaID};";

            // Used when the bank connection has no Person: the recipient is resolved from the
            // connection's customer, with the same person ranking as the plain customer query.
            string checkRechnungsEmpfaengerMitSepaMandat = $@"
            SELECT sepa.ID AS SepaID, k.ID AS KID, k.Nummer, p.Vorname, p.Name, kp.Typ,
                k.Postleitzahl, k.Ort, k.Strasse, k.Hausnummer, k.AdressZusatz, kuk.Art, kuk.Nummer AS EMail,
                ISNULL(p.PersonArt, -1) AS Prio
              FROM SepaMandat sepa
              JOIN KUBankverbindung kub ON sepa.Konto = kub.ID
              JOIN Kunden k ON kub.Kunden = k.ID
              LEFT JOIN KundenPersonen kp ON k.ID = kp.KundenID
              LEFT JOIN Person p ON p.ID = k.Person OR (k.Person IS NULL AND p.ID = kp.PersonID)
              LEFT JOIN KUKommunikation kuk ON p.ID = kuk.Person
                AND kuk.Art LIKE '%E-Mail%'	-- TODO: alle arten von emails?
                AND kuk.Person IS NOT NULL
              WHERE sepa.ID = {SepaID}
              ORDER BY CASE
                WHEN p.ID = k.Person THEN 0
                WHEN ISNULL(p.PersonArt, -1) = 1 THEN 1
                ELSE 2
              END, p.ID;";

            // Picks this customer's newest mandate under this Mandant whose reference date lies in
            // the past, with the higher ID winning on equal dates. The creditor ID comes from the
            // Mandant setting with Art 41 and is NULL when that setting is missing.
            string checkSepaMandatFürKunde = $@"
            SELECT TOP 1 sepa.ID AS SepaID, me.Wert As GläubigerID, sepa.Mandatsreferenz
              FROM SepaMandat sepa
              JOIN KUBankverbindung kub ON kub.ID = sepa.Konto
              LEFT JOIN MandantenEinstellungen me ON me.Mandanten = sepa.Mandanten
                AND me.Art = 41
              WHERE sepa.MandatsreferenzSeit < GETDATE()
                AND sepa.Mandanten = {ID}
                AND kub.Kunden = {KID}
              ORDER BY sepa.MandatsreferenzSeit DESC, sepa.ID DESC;";

            // Loads the mandate by ID alone, with no filter on Mandant or date, so GetSepaFehler
            // can report why it is unusable. IstGueltig is 1 only when MandatsreferenzSeit is
            // before now; it is also 0 when the date is NULL.
            string checkSepaMandatFürMS = $@"
            SELECT TOP 1 sepa.ID AS SepaID, sepa.Mandanten, sepa.MandatsreferenzSeit, me.Wert As GläubigerID, sepa.Mandatsreferenz, CASE WHEN sepa.MandatsreferenzSeit < GETDATE() THEN 1 ELSE 0 END AS IstGueltig
              FROM SepaMandat sepa
              LEFT JOIN MandantenEinstellungen me ON me.Mandanten = sepa.Mandanten
                AND me.Art = 41
              WHERE sepa.ID = {SepaID}
              ORDER BY sepa.MandatsreferenzSeit DESC, sepa.ID DESC;";

            var rechnungsStellerDt = Conn.Fill(checkRechnungsSteller);
            RechnungsParteien rechnungsParteien = new RechnungsParteien();

            // Without a Mandant row the method returns a fresh empty object and runs no recipient
            // query.
            if (rechnungsStellerDt.Rows.Count <= 0)
                return new RechnungsParteien();

            // The issuer is filled before the SEPA check, so a result carrying a SEPA error still
            // names the issuer.
            FillRechnungssteller(ref rechnungsParteien, rechnungsStellerDt);

            if(SepaID >= 0) {
                // Sepa Mandat für Empfänger finden
                var sepaDt = Conn.Fill(checkSepaMandatFürMS);

                var sepaFehler = GetSepaFehler(sepaDt, ID);

                // A rejected mandate ends the call with only the issuer and the error text filled;
                // no recipient is loaded.
                if(sepaFehler != null) {
                    rechnungsParteien.lastschriftFehler = $"Lastschrift mit SEPA-Mandat {SepaID} nicht möglich: {sepaFehler}";
                    return rechnungsParteien;
                }

                FillSepaDaten(ref rechnungsParteien, sepaDt);
            }


            // With no recipient ID and no mandate ID, the result holds only the issuer.
            if (KID < 0 && MiID < 0 && MaID < 0 && SepaID < 0)
                return rechnungsParteien;

            DataTable rechnungsEmpfaengerDt;
            if(SepaID >= 0) {
                // Empfaenger von SepaID
                if(PersonOderKundenIDVonSepaID(Conn, SepaID)){
                    rechnungsEmpfaengerDt = Conn.Fill(checkRechnungsEmpfaengerMitSepaMandatPerson);
                    // The unboxing cast requires the KID column to come back as a decimal.
                    if (rechnungsEmpfaengerDt.Rows.Count > 0)
                        rechnungsParteien.kundenID = (decimal?)rechnungsEmpfaengerDt.Rows[0]["KID"];
                }
                else
                {
                    rechnungsEmpfaengerDt = Conn.Fill(checkRechnungsEmpfaengerMitSepaMandat);
                    if (rechnungsEmpfaengerDt.Rows.Count > 0)
                        rechnungsParteien.kundenID = (decimal?)rechnungsEmpfaengerDt.Rows[0]["KID"];
                }
            }
            else
            {
                if (KID >= 0)
                {
                    rechnungsEmpfaengerDt = Conn.Fill(checkRechnungsEmpfaenger);
                    // kundenID is set from the argument even when the query finds no customer row.
                    rechnungsParteien.kundenID = KID;
                    // Unlike the SepaID path, no error is reported here: FillSepaDaten leaves the
                    // SEPA fields unset when no mandate is in effect or its creditor ID or
                    // reference is empty.
                    FillSepaDaten(ref rechnungsParteien, Conn.Fill(checkSepaMandatFürKunde));
                }
                else if (MiID >= 0)
                {
                    rechnungsEmpfaengerDt = Conn.Fill(checkRechnungsEmpfaengerMitarbeiter);
                    rechnungsParteien.mitarbeiterID = MiID;
                }
                else if (MaID >= 0)
                {
                    rechnungsEmpfaengerDt = Conn.Fill(checkRechnungsEmpfaengerMandant);
                    rechnungsParteien.empfMandantenID = MaID;
                }
                else
                {
                    return rechnungsParteien;
                }
            }

            // An empty recipient result leaves the recipient fields at their defaults, while any
            // ID set above stays.
            if (rechnungsEmpfaengerDt.Rows.Count > 0)
            {
                FillRechnungsempfaenger(ref rechnungsParteien, rechnungsEmpfaengerDt);
            }

            return rechnungsParteien;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first one that fails returns its message; null
        /// means the mandate can be used. Example: a mandate of Mandant 3 requested for issuer 5
        /// returns the ownership message before any date is checked.
        /// </summary>
        private static string? GetSepaFehler(DataTable sepaDt, int mandantenID) {
            if (sepaDt.Rows.Count == 0)
                return "Das Mandat wurde nicht gefunden.";

            var sepaZeile = sepaDt.Rows[0];

            if (sepaZeile["Mandanten"] == DBNull.Value)
                return "Dem Mandat ist kein Mandant zugeordnet. Bitte die Mandantenzuordnung im SEPA-Mandat ergänzen.";

            if (Convert.ToInt32(sepaZeile["Mandanten"]) != mandantenID)
                return $"Das Mandat gehört zu Mandant {sepaZeile["Mandanten"]}, der ausgewählte Rechnungssteller ist Mandant {mandantenID}.";

            if (sepaZeile["MandatsreferenzSeit"] == DBNull.Value)
                return "Im Mandat fehlt das Gültigkeitsdatum der Mandatsreferenz.";

            // IstGueltig is computed in SQL. This line is reached only with a non-NULL date, so
            // the message always has a date to format as dd.MM.yyyy.
            if (Convert.ToInt32(sepaZeile["IstGueltig"]) == 0)
                return $"Das Mandat ist erst ab {Convert.ToDateTime(sepaZeile["MandatsreferenzSeit"]):dd.MM.yyyy} gültig.";

            // DBNull gives an empty string from ToString, so a missing settings row fails here
            // just as a blank value does.
            if (String.IsNullOrWhiteSpace(sepaZeile["GläubigerID"].ToString()))
                return "Beim Mandanten ist keine Gläubiger-ID hinterlegt.";

            if (String.IsNullOrWhiteSpace(sepaZeile["Mandatsreferenz"].ToString()))
                return "Im Mandat fehlt die Mandatsreferenz.";

            return null;
        }

        /// <summary>
        /// Copies the mandate ID, creditor ID and reference from the first row, so the three fields
        /// are set together or not at all. Unlike GetSepaFehler, only exactly empty strings are
        /// rejected, not whitespace.
        /// </summary>
        private static void FillSepaDaten(ref RechnungsParteien rechnungsParteien, DataTable sepaDt) {
            if (!(sepaDt.Rows.Count > 0))
                return;

            if (sepaDt.Rows[0]["GläubigerID"].ToString() == "" || sepaDt.Rows[0]["Mandatsreferenz"].ToString() == "")
                return;

            rechnungsParteien.sepaMandatsID = decimal.Parse(sepaDt.Rows[0]["SepaID"].ToString());
            rechnungsParteien.bezahlmethode.glaeubigerIdNummer = sepaDt.Rows[0]["GläubigerID"].ToString();
            rechnungsParteien.bezahlmethode.mandatesreferenz = sepaDt.Rows[0]["Mandatsreferenz"].ToString();
            return;
        }

        private static void FillRechnungssteller(ref RechnungsParteien rechnungsParteien, DataTable stellerDt) 
        {
            // The unboxing cast requires the ID column to arrive as a decimal; any other numeric
            // type throws.
            rechnungsParteien.mandantenID = (decimal)stellerDt.Rows[0]["ID"];
            rechnungsParteien.rechnungssteller.name = stellerDt.Rows[0]["Name"].ToString();
            var ort = stellerDt.Rows[0]["Ort"].ToString();
            var hausnummer = stellerDt.Rows[0]["Hausnummer"].ToString();
            var strasse = stellerDt.Rows[0]["Strasse"].ToString();
            rechnungsParteien.rechnungssteller.stadt = ort;
            rechnungsParteien.rechnungssteller.strasse = CombineStrasseUndHausnummer(strasse, hausnummer);
            rechnungsParteien.rechnungssteller.postleitzahl = stellerDt.Rows[0]["Postleitzahl"].ToString();
            // The Mandant's name doubles as the contact name, and its e-mail fills both the
            // contact and the electronic address.
            rechnungsParteien.kontaktRechnungssteller.name = stellerDt.Rows[0]["Name"].ToString();
            rechnungsParteien.kontaktRechnungssteller.telefonnummer = stellerDt.Rows[0]["Telefon"].ToString();
            rechnungsParteien.kontaktRechnungssteller.emailAdresse = stellerDt.Rows[0]["EMail"].ToString();
            rechnungsParteien.eAdresseRechnungssteller.adresse = stellerDt.Rows[0]["EMail"].ToString();
            // The type code is always FC (tax number) here. The VAT ID column is always NULL in the
            // query, so umsatzsteuerIdRechnungssteller ends up as an empty string.
            rechnungsParteien.steuerRegistrierungRechnungssteller = new SteuerRegistrierung
            {
                steuerNummer = stellerDt.Rows[0]["Steuernummer"].ToString()?.Trim(),
                steuerTypCode = (int)TaxRegistrationSchemeID.FC
            };
            rechnungsParteien.umsatzsteuerIdRechnungssteller = stellerDt.Rows[0]["UmsatzsteuerID"].ToString()?.Trim();
        }

        private static void FillRechnungsempfaenger(ref RechnungsParteien rechnungsParteien, DataTable empfaengerDt)
        {
            // Only the first row is read, so the query's ORDER BY decides which person supplies
            // the name and e-mail.
            var row = empfaengerDt.Rows[0];

            // The source query is recognised by its columns: MaID marks a Mandant, MiID an
            // employee, and anything else one of the customer or SEPA queries.
            if (empfaengerDt.Columns.Contains("MaID"))
            {
                rechnungsParteien.rechnungsempfaenger.name = row["Name"].ToString();
            }
            else if (empfaengerDt.Columns.Contains("MiID"))
            {
                var firstName = row["Vorname"].ToString();
                var lastName = row["Name"].ToString();
                // Trim removes the stray space when one name part is empty; for example, a NULL
                // Vorname with Name 'Meier' gives 'Meier'.
                rechnungsParteien.rechnungsempfaenger.name = (firstName + " " + lastName).Trim();
            }
            else
            {
                var firstName = row["Vorname"].ToString();
                var lastName = row["Name"].ToString();
                var typ = row["Typ"].ToString();

                // Typ comes from KundenPersonen and is NULL when the customer has no linked person
                // row, which falls through to the placeholder. 'Haushalt' joins the names without
                // trimming, so an empty first name leaves a leading space.
                if (typ == "Firma")
                    rechnungsParteien.rechnungsempfaenger.name = lastName;
                else if (typ == "Haushalt")
                    rechnungsParteien.rechnungsempfaenger.name = firstName + " " + lastName;
                else
                    rechnungsParteien.rechnungsempfaenger.name = "Keine Person/Firma gefunden";
            }

            var ort = row["Ort"].ToString();
            var hausnummer = row["Hausnummer"].ToString();
            var strasse = row["Strasse"].ToString();
            rechnungsParteien.rechnungsempfaenger.stadt = ort;
            rechnungsParteien.rechnungsempfaenger.strasse = CombineStrasseUndHausnummer(strasse, hausnummer);
            rechnungsParteien.rechnungsempfaenger.postleitzahl = row["Postleitzahl"].ToString();
            // AdressZusatz exists in every recipient query: it is aliased from Zusatz for
            // employees and is an empty literal for Mandanten.
            rechnungsParteien.rechnungsempfaenger.extraAdresszeile = row["AdressZusatz"].ToString();
            rechnungsParteien.eAdresseRechnungsempfaenger.adresse = row["EMail"].ToString();
        }

        /// <summary>
        /// Example: ' Hauptstr. ' and '5 ' give 'Hauptstr. 5'. With no house number the street is
        /// returned untrimmed, and with no street the house number is returned untrimmed.
        /// </summary>
        private static string CombineStrasseUndHausnummer(string strasse, string hausnummer)
        {
            if (string.IsNullOrWhiteSpace(hausnummer))
                return strasse ?? "";

            if (string.IsNullOrWhiteSpace(strasse))
                return hausnummer;

            return strasse.Trim() + " " + hausnummer.Trim();
        }

        /// <summary>
        /// Returns true when the mandate's bank connection names a Person. ISNULL maps both a NULL
        /// Person and a missing connection from the LEFT JOIN to -1, which gives false.
        /// </summary>
        private static bool PersonOderKundenIDVonSepaID(IDbConnection Conn, int ID) {
            var query = $@"SELECT ISNULL(kub.Person, -1) AS Person
	                      FROM SepaMandat sepa
	                      LEFT JOIN KUBankverbindung kub ON sepa.Konto = kub.ID
	                      WHERE sepa.ID = {ID}";

            DataTable dt = Conn.Fill(query);
            // Convert accepts any integer or numeric column type. A missing mandate row makes
            // Rows[0] throw, because this runs before any row check.
            if (Convert.ToInt64(dt.Rows[0]["Person"]) < 0)
                return false;
            return true;
        }
    }
}
