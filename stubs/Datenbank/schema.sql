-- Stand-in for the host's SQL Server database: only the tables and columns the library's queries
-- use, plus the T-SQL functions, operators and the cast they rely on, on PostgreSQL.
CREATE SCHEMA dbo;
CREATE SCHEMA sys;
SET search_path = dbo, public;

-- T-SQL built-ins
CREATE FUNCTION public.isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE FUNCTION public.getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT LOCALTIMESTAMP';
CREATE FUNCTION public.text_plus_text(text, text) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1 || $2';
CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.text_plus_text);
-- '105' + 1 = 106, as SQL Server converts the text to a number.
CREATE FUNCTION public.text_plus_int(text, integer) RETURNS integer LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1::integer + $2';
CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = integer, FUNCTION = public.text_plus_int);
-- Bytes sent for an xml column are UTF-8 text.
CREATE FUNCTION public.bytea_als_xml(bytea) RETURNS xml LANGUAGE sql IMMUTABLE STRICT AS $$SELECT XMLPARSE(DOCUMENT convert_from($1, 'UTF8'))$$;
CREATE CAST (bytea AS xml) WITH FUNCTION public.bytea_als_xml(bytea) AS ASSIGNMENT;

-- The host's split function: one row per list entry.
CREATE FUNCTION dbo.list2tbl(liste text, trenner text) RETURNS TABLE (token text) LANGUAGE sql IMMUTABLE
  AS 'SELECT unnest(string_to_array(liste, trenner))';

-- Application locks on PostgreSQL's session advisory locks; 0 = granted, -1 = timeout.
CREATE FUNCTION sys.sp_getapplock(resource text, lockmode text, lockowner text, locktimeout integer) RETURNS integer LANGUAGE plpgsql AS $$
DECLARE
  ende timestamptz := clock_timestamp() + locktimeout * interval '1 millisecond';
BEGIN
  LOOP
    IF pg_try_advisory_lock(hashtext(resource)) THEN
      RETURN 0;
    END IF;
    IF clock_timestamp() >= ende THEN
      RETURN -1;
    END IF;
    PERFORM pg_sleep(0.05);
  END LOOP;
END $$;
CREATE FUNCTION sys.sp_releaseapplock(resource text, lockowner text) RETURNS integer LANGUAGE sql
  AS 'SELECT CASE WHEN pg_advisory_unlock(hashtext(resource)) THEN 0 ELSE -999 END';

CREATE TABLE Mandanten (ID numeric PRIMARY KEY, Nummer text, Name text, Ort text, Strasse text, Hausnummer text,
  Postleitzahl text, Telefon text, EMail text, Steuernummer text);
CREATE TABLE MandantenBankverbindung (ID serial PRIMARY KEY, Mandanten numeric, Institut text, BIC text, IBAN text);
CREATE TABLE MandantenEinstellungen (ID serial PRIMARY KEY, Mandanten numeric, Art integer, Wert text);
CREATE TABLE UserRollen (ID serial PRIMARY KEY, Mandanten numeric, Rollentypen integer, Usernamen numeric);
CREATE TABLE Person (ID integer PRIMARY KEY, Vorname text, Name text, PersonArt integer);
CREATE TABLE Kunden (ID numeric PRIMARY KEY, Nummer text, Vorname text, Name text, Art text, Postleitzahl text, Ort text,
  Strasse text, Hausnummer text, AdressZusatz text, Person integer);
CREATE TABLE KundenPersonen (ID serial PRIMARY KEY, KundenID numeric, PersonID integer, Typ text);
CREATE TABLE KUKommunikation (ID serial PRIMARY KEY, Kunden numeric, Person integer, Art text, Nummer text);
CREATE TABLE KUBankverbindung (ID integer PRIMARY KEY, Kunden numeric, Person integer, Kreditinstitut text, BIC text, IBAN text, Kontoinhaber text);
CREATE TABLE Firmendetails (ID serial PRIMARY KEY, Kunden numeric, revDebitorenkonto text);
CREATE TABLE SepaMandat (ID integer PRIMARY KEY, Mandanten numeric, Konto integer, Mandatsreferenz text, MandatsreferenzSeit timestamp);
CREATE TABLE Mitarbeiter (ID integer PRIMARY KEY, Person integer, Postleitzahl text, Ort text, Strasse text, Hausnummer text, Zusatz text, Datev text);
CREATE TABLE MAKOMMUNIKATION (ID serial PRIMARY KEY, MITARBEITER numeric, Art text, Nummer text);
CREATE TABLE MABankverbindung (ID serial PRIMARY KEY, Mitarbeiter integer, Kontoinhaber text, IBAN text, BIC text);
CREATE TABLE Gesellschaften (ID integer PRIMARY KEY, Name text);
CREATE TABLE Sparten (Nummer text PRIMARY KEY, Steuer numeric);
CREATE TABLE Produkte (ID integer PRIMARY KEY, Nummer text, Tarif text, Kurzbezeichnung text, Langbezeichnung text, Bemerkung text, Sparte text);
CREATE TABLE Vertraege (ID integer PRIMARY KEY, Mandanten numeric, Kunden numeric, Person integer, Produkte integer, Gesellschaften integer,
  Policenummer text, Antragsnummer text, Beitrag numeric, Zahlweise text, Hauptfaelligkeit timestamp, Beginndatum timestamp, Endedatum timestamp);
CREATE TABLE Rechnungslauf (ID serial PRIMARY KEY, MandantenID numeric);
CREATE TABLE Rechnungen (ID serial PRIMARY KEY, Rechnungsnummer text, Ersteller numeric);
CREATE TABLE Rechnungsausgangsbuch (ID serial PRIMARY KEY, Mandanten numeric, XRechnung xml, ZUGFeRD bytea, Format integer,
  Beschreibung text, EmpfKunden numeric, EmpfMitarbeiter numeric, EmpfMandanten numeric, Rechnungsnummer text, Rechnungsdatum timestamp,
  Brutto numeric, Netto numeric, SepaMandat integer, Username text, Erstelldatum timestamp, RechnungslaufID integer,
  LeistungszeitraumVon timestamp, LeistungszeitraumBis timestamp);
