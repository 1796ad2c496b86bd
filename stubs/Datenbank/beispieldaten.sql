-- Sample rows of the database stand-in, shared by the tests and the example.
SET search_path = dbo, public;

-- Mandant 711 issues the invoices: bank account, creditor ID (Art 41) and user 5 with role 28.
INSERT INTO Mandanten VALUES (711, 'BL', 'Beispiel Makler GmbH', 'Stuttgart', 'Königstraße', '1', '70173', '0711 123456', 'rechnung@makler.example', '99/123/45678');
INSERT INTO MandantenBankverbindung (Mandanten, Institut, BIC, IBAN) VALUES (711, 'Commerzbank', 'COBADEFFXXX', 'DE89 3704 0044 0532 0130 00');
INSERT INTO MandantenEinstellungen (Mandanten, Art, Wert) VALUES (711, 41, 'DE98ZZZ09999999999');
INSERT INTO UserRollen (Mandanten, Rollentypen, Usernamen) VALUES (711, 28, 5);

-- Customer 1001, a household, with person 1, e-mail, bank account and a SEPA mandate.
INSERT INTO Person VALUES (1, 'Max', 'Kunde', 1), (2, 'Erika', 'Muster', 1);
INSERT INTO Kunden VALUES (1001, 'K-1001', 'Max', 'Kunde', 'Haushalt', '10115', 'Berlin', 'Hauptstraße', '5', 'Hinterhaus', 1);
INSERT INTO KundenPersonen (KundenID, PersonID, Typ) VALUES (1001, 1, 'Haushalt');
INSERT INTO KUKommunikation (Kunden, Person, Art, Nummer) VALUES (1001, 1, 'E-Mail privat', 'max@kunde.example');
INSERT INTO KUBankverbindung VALUES (1, 1001, 1, 'Deutsche Bank', 'DEUTDEFFXXX', 'DE02 1203 0000 0000 2020 51', 'Max Kunde');
INSERT INTO Firmendetails (Kunden, revDebitorenkonto) VALUES (1001, '10001');
INSERT INTO SepaMandat VALUES (1, 711, 1, 'MANDAT-1001', '2024-01-01');

-- Employee 31 (person 2) with address, e-mail, DATEV account and bank account.
INSERT INTO Mitarbeiter VALUES (31, 2, '70180', 'Stuttgart', 'Weinsteige', '12', '3. OG', '20031');
INSERT INTO MAKOMMUNIKATION (MITARBEITER, Art, Nummer) VALUES (31, 'E-Mail dienstlich', 'erika@makler.example');
INSERT INTO MABankverbindung (Mitarbeiter, Kontoinhaber, IBAN, BIC) VALUES (31, 'Erika Muster', 'DE75 5121 0800 1245 1261 99', 'SOGEDEFFXXX');

-- Contract 501 of customer 1001: quarterly premium 119.00 gross in a line with 19 % tax.
INSERT INTO Gesellschaften VALUES (1, 'Beispiel Versicherung AG');
INSERT INTO Sparten VALUES ('PHV', 19);
INSERT INTO Produkte VALUES (1, 'PHV-01', 'Privathaftpflicht Komfort', 'PHV', NULL, NULL, 'PHV');
INSERT INTO Vertraege VALUES (501, 711, 1001, 1, 1, 1, 'POL-501', NULL, 119.00, 'V', '2020-03-15', '2020-03-15', NULL);
