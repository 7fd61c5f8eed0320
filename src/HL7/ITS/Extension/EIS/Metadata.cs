/*
 * Definitions of a domain, an entity type classifier, an entity type and a trait, each with an
 * identifier, name, description and coded status. A trait also has a coded data type, and an
 * entity type names its classifier and lists its domains.
 */
using System.Collections.Generic;
using MinoTia.HL7.ITS;

namespace MinoTia.HL7.ITS.Extension.EIS
{
    public class Domain
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public CE Status { get; set; }
    }

    public class EntityTypeClassifier
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public CE Status { get; set; }
    }

    public class EntityType
    {
        /// <summary>
        /// Only EntityType creates its Status up front, so a caller can set Status.code at once.
        /// DomainIdentifiers stays null until it is set.
        /// </summary>
        public EntityType()
        {
            Status = new CE();
        }

        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string EntityTypeClassifierIdentifier { get; set; }
        public List<string> DomainIdentifiers { get; set; }
        public CE Status { get; set; }
    }

    public class Trait
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public CE Status { get; set; }
        public CE DataType { get; set; }
    }
}
