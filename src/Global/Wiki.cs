/*
 * Wiki data as pairs of interface and class. A Gliederung points to its Bereich through BereichId,
 * and a Beitrag points to its Gliederung through GliederungId. Each class only implements its
 * interface with auto-properties. Beitrag adds Schlagworte, which is null until set, and
 * Published, which starts false.
 */
using System;
using System.Collections.Generic;

namespace valmetra.Standard.Global.Wiki
{
    public interface IGliederung
    {
        Guid Id { get; set; }
        Guid BereichId { get; set; }
        string Titel { get; set; }
    }

    public class Gliederung : IGliederung
    {
        public Guid Id { get; set; }
        public Guid BereichId { get; set; }
        public string Titel { get; set; }
    }

    public interface IBeitrag
    {
        Guid Id { get; set; }
        Guid GliederungId { get; set; }
        string Titel { get; set; }
        string Content { get; set; }
        List<string> Schlagworte { get; set; }
        bool Published { get; set; }
    }

    public class Beitrag : IBeitrag
    {
        public Guid Id { get; set; }
        public Guid GliederungId { get; set; }
        public string Titel { get; set; }
        public string Content { get; set; }
        public List<string> Schlagworte { get; set; }
        public bool Published { get; set; }
    }
}
