/*
 * Result shapes that pair metadata with what it is assigned to: a domain with its entity types, a
 * classifier with its entity types, an entity type with its domains, and a trait with its entity
 * types. The constructors create the nested lists and status objects, so a caller filling one of
 * these can add to the lists and set status fields without checking for null first.
 */
using System.Collections.Generic;
using MinoTia.HL7.ITS;

namespace MinoTia.HL7.ITS.Extension.EIS
{
    /// <summary>
    /// A domain with the entity types assigned to it.
    /// </summary>
    public class SupportDomain
    {
        public SupportDomain()
        {
            // Domain creates no Status of its own, so domain.Status stays null here until it is
            // set.
            domain = new Domain();
            EntityTypeList = new List<AssociatedEntityType>();
        }

        public Domain domain { get; set; }
        public List<AssociatedEntityType> EntityTypeList { get; set; }
    }

    /// <summary>
    /// Carries the same four values as a row of the ENTITY_TYPE table in DTOGetSupportedDomains,
    /// minus the domain, which the enclosing SupportDomain gives.
    /// </summary>
    public class AssociatedEntityType
    {
        public string EntityTypeIdentifier { get; set; }
        public string EntityTypeName { get; set; }
        public string ClassifierIdentifier { get; set; }
        public string ClassifierName { get; set; }
    }

    /// <summary>
    /// A classifier with its entity types.
    /// </summary>
    public class SupportedEntityClassifier
    {
        public SupportedEntityClassifier()
        {
            Status = new CE();
            SupportedEntityTypes = new List<SupportedEntityType>();
        }

        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public CE Status { get; set; }
        public List<SupportedEntityType> SupportedEntityTypes { get; set; }
    }

    /// <summary>
    /// An entity type with the domains it is assigned to.
    /// </summary>
    public class SupportedEntityType
    {
        public SupportedEntityType()
        {
            Status = new CE();
            AssociatedDomains = new List<AssociatedDomain>();
        }

        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public CE Status { get; set; }
        public List<AssociatedDomain> AssociatedDomains { get; set; }
    }

    public class AssociatedDomain
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A trait with the entity types it is assigned to.
    /// </summary>
    public class SupportedTrait
    {
        public SupportedTrait()
        {
            trait = new Trait();
            // Trait's own constructor creates neither Status nor DataType, so both are made here.
            trait.Status = new CE();
            trait.DataType = new CE();
            AssignedEntityTypes = new List<AssignedEntityTypeAndDomain>();
        }

        public Trait trait { get; set; }
        public List<AssignedEntityTypeAndDomain> AssignedEntityTypes { get; set; }
    }

    public class AssignedEntityTypeAndDomain
    {
        public string EntityTypeIdentifier { get; set; }
        public string EntityTypeName { get; set; }
    }
}
