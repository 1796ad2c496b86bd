/*
 * Models a document-level allowance or charge expressed as a percentage of a base amount, together
 * with its tax and reason text. The amount is always derived, never set directly: the constructor
 * and UpdateGrundbetrag both compute betrag = grundBetrag * prozent / 100. An object created with
 * base 0 can have its base supplied later through UpdateGrundbetrag. The two subclasses only pass
 * their arguments to the base constructor, so they differ in type alone.
 */
using System;
using s2industries.ZUGFeRD;

namespace ElektronischeRechnungNachlaesseAbgaben
{
    abstract class AbstractDokumentNachlassAbgabe
    {
        public decimal betrag
        {
            get;
            private set;
        }
        public decimal grundBetrag
        {
            get;
            private set;
        }
        public decimal prozent
        {
            get;
        }
        public Tax steuer
        {
            get;
        }
        public string begruendung
        {
            get;
        }

        protected AbstractDokumentNachlassAbgabe(decimal grundBetrag, decimal prozent, Tax steuer, string begruendung)
        {
            this.grundBetrag = grundBetrag;
            this.prozent = prozent;
            this.steuer = steuer;
            this.begruendung = begruendung;
            // Example: a base of 200 at 5 percent gives 200 * 0.05 = 10.
            betrag = grundBetrag * (prozent / 100);
        }

        public void UpdateGrundbetrag(decimal grundBetrag)
        {
            // Only a zero base may be replaced; once a non-zero base is set, every further call
            // throws.
            if (this.grundBetrag != 0)
                throw new InvalidOperationException("grundBetrag ist nicht 0. Diese Funktion dient nur dazu den Grundbetrag auf die gesamtSummeOhneUmst zu setzen");
            this.grundBetrag = grundBetrag;
            betrag = grundBetrag * (prozent / 100);
        }
    }
    internal class DokumentNachlass : AbstractDokumentNachlassAbgabe
    {
        public DokumentNachlass(decimal grundBetrag, decimal prozent, Tax steuer, string begruendung) : base(grundBetrag, prozent, steuer, begruendung) { }
    }
    internal class DokumentAbgabe : AbstractDokumentNachlassAbgabe
    {
        public DokumentAbgabe(decimal grundBetrag, decimal prozent, Tax steuer, string begruendung) : base(grundBetrag, prozent, steuer, begruendung) { }
    }
}
