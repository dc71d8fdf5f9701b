/*
 * Enumerations shared by the entity and request types. No member has an explicit value, so each is
 * numbered from 0 in declaration order. Default Newtonsoft.Json serialization, as in ToJson,
 * writes these numbers, so reordering or inserting members changes the serialized value.
 */
namespace valmetra.Standard.Base.Enums
{
    public enum BzObjType
    {
        Angebot,
        Auftrag,
        Bestellung,
        Bestellanfrage,
        Eingangslieferschein,
        Kalkulation,
        Lieferschein,
        Rechnung
    }

    public enum SdObjType
    {
        Kunde,
        Lieferant
    }

    public enum ErpPositionsArt
    {
        Artikel,
        Text
    }

    public enum LookupType
    {
        Anrede,
        Land
    }

    public enum FileRequestType
    {
        Kunde,
        Projekt,
        Ticket
    }

    public enum CreateUserResultType
    {
        Success,
        UserExists,
        UnknownError
    }
}
