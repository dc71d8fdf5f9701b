/*
 * Plain data classes for the API's records, grouped into namespaces for application status and
 * Mandant, Stammdaten, Projekt, Tickets, ERP documents and mail templates. Most records are keyed
 * by an int Code, while Ticket uses a Guid Id and EMailVorlage a string Id. Records point to each
 * other through these keys, for example KundenAnsprechpartner.KundenCode, Projekt.GruppeCode,
 * ProjektVerteiler.ProjektCode and ProjektVerteilerEintrag.VerteilerCode, not through object
 * references. The seven ERP document classes derive from one abstract base.
 */
using System;
using System.Collections.Generic;
using valmetra.Standard.Base.Enums;

namespace valmetra.Standard.Global.Entities.Application
{
    public class ServerStatus
    {
        public string Version { get; set; }
        public DateTime ServerTime { get; set; }
    }

    public class Mandant
    {
        public int Code { get; set; }
        public string Name { get; set; }
    }
}

namespace valmetra.Standard.Global.Entities.Stammdaten
{
    public class Kunde
    {
        public int Code { get; set; }
        public string Name { get; set; }
    }

    public class KundenAnsprechpartner
    {
        public int Code { get; set; }
        public int KundenCode { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}

namespace valmetra.Standard.Global.Entities.Projekt
{
    public class Projekt
    {
        public int Code { get; set; }
        public string Name { get; set; }
        public int GruppeCode { get; set; }
    }

    public class ProjektGruppe
    {
        public int Code { get; set; }
        public string Name { get; set; }
    }

    public class ProjektVerteiler
    {
        public int Code { get; set; }
        public int ProjektCode { get; set; }
        public string Name { get; set; }
    }

    public class ProjektVerteilerEintrag
    {
        public int Code { get; set; }
        public int VerteilerCode { get; set; }
        public string Email { get; set; }
    }
}

namespace valmetra.Standard.Global.Entities.Bewegungsdaten.Tickets
{
    public class Ticket
    {
        public Guid Id { get; set; }
        public string Titel { get; set; }
        public string Beschreibung { get; set; }
    }
}

namespace valmetra.Standard.Global.Entities.Bewegungsdaten.ERP
{
    /// <summary>
    /// Base of the seven document classes below. Each subclass only overrides BzObjType with its
    /// matching enum member, so the document type can be read from any instance.
    /// </summary>
    public abstract class BzObject
    {
        public int Code { get; set; }
        /// <summary>
        /// Abstract and get-only, so no setter exists: JSON deserialization cannot set it, and its
        /// value always follows the concrete class.
        /// </summary>
        public abstract BzObjType BzObjType { get; }
        public int SdObjMemberCode { get; set; }
        public SdObjType SdObjType { get; set; }
        /// <summary>
        /// Not initialized, so it stays null on a new object until it is assigned or read from
        /// JSON.
        /// </summary>
        public List<Position> Positionen { get; set; }
    }

    public class Angebot : BzObject
    {
        public override BzObjType BzObjType => BzObjType.Angebot;
    }

    public class Auftrag : BzObject
    {
        public override BzObjType BzObjType => BzObjType.Auftrag;
    }

    public class Bestellung : BzObject
    {
        public override BzObjType BzObjType => BzObjType.Bestellung;
    }

    public class Eingangslieferschein : BzObject
    {
        public override BzObjType BzObjType => BzObjType.Eingangslieferschein;
    }

    public class Kalkulation : BzObject
    {
        public override BzObjType BzObjType => BzObjType.Kalkulation;
    }

    public class Lieferschein : BzObject
    {
        public override BzObjType BzObjType => BzObjType.Lieferschein;
    }

    public class Rechnung : BzObject
    {
        public override BzObjType BzObjType => BzObjType.Rechnung;
    }

    public class Position
    {
        public ErpPositionsArt PositionsArt { get; set; }
        public int ArtikelCode { get; set; }
        /// <summary>
        /// A decimal keeps fractional values such as 2.5 exact, without binary rounding.
        /// </summary>
        public decimal Anzahl { get; set; }
    }
}

namespace valmetra.Standard.Global.Entities.Mail
{
    public class EMailVorlage
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Betreff { get; set; }
        public string Html { get; set; }
    }
}
