/*
 * An entity as it crosses the service: its own identifier, its domain, its type and a coded
 * status. Its trait values are typed as ANY so that ByteValue fits beside the standard data types.
 */
using System.Collections.Generic;
using MinoTia.HL7.ITS;

namespace MinoTia.HL7.ITS.Extension.EIS
{
    public class Entity
    {
        public string Identifier { get; set; }
        public string DomainIdentifier { get; set; }
        public string EntityTypeIdentifier { get; set; }
        public CE Status { get; set; }
        public List<IdentifierValuePair> TraitList { get; set; }
    }

    public class IdentifierValuePair
    {
        public string TraitIdentifier { get; set; }
        public ANY TraitValue { get; set; }
    }

    public class ByteValue : ANY
    {
        public byte[] Value { get; set; }
    }
}
