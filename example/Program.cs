/*
 * Drives the library end to end against one store. It creates a domain, a classifier, an entity
 * type tied to both, a text trait and that trait's assignment to the type, then two patient
 * entities carrying the trait, links them and prints what the query service returns. Each
 * definition is created before anything that names its identifier, and every identifier shares one
 * run suffix. The last step creates the same domain again to show a duplicate identifier coming
 * back as a typed fault.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MinoTia.EIS.Cache;
using MinoTia.EIS.FaultContracts;
using MinoTia.EIS.ServiceGenericImplementation;
using MinoTia.HL7.ITS;
using MinoTia.HL7.ITS.Extension.EIS;

namespace MinoTia.EIS.Example
{
    /// <summary>
    /// The library's caller: loads the cache, registers a patient twice under fresh identifiers,
    /// links the two records and lists what the registry returns.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            // The "N" format gives 32 hex digits without hyphens, and the first eight become the
            // suffix. An illustrative run of 3f2a9c1b yields hospital-3f2a9c1b, person-3f2a9c1b
            // and so on, so one run's identifiers differ from an earlier run's on the same store.
            string run = Guid.NewGuid().ToString("N").Substring(0, 8);
            string domainIdentifier = "hospital-" + run;
            string classifierIdentifier = "person-" + run;
            string entityTypeIdentifier = "patient-" + run;
            string traitIdentifier = "name-" + run;

            ServiceMetadataManagementImpl metadata = new ServiceMetadataManagementImpl();
            EntityManagementImpl entities = new EntityManagementImpl();
            QueryFunctionsImpl queries = new QueryFunctionsImpl();

            DTOCache.LoadCache();

            Domain domain = new Domain();
            domain.Identifier = domainIdentifier;
            domain.Name = "Hospital";
            domain.Status = Code("active");
            metadata.CreateDomain(domain);

            EntityTypeClassifier classifier = new EntityTypeClassifier();
            classifier.Identifier = classifierIdentifier;
            classifier.Name = "Person";
            metadata.CreateEntityTypeClassifier(classifier);

            EntityType entityType = new EntityType();
            entityType.Identifier = entityTypeIdentifier;
            entityType.Name = "Patient";
            entityType.EntityTypeClassifierIdentifier = classifierIdentifier;
            entityType.DomainIdentifiers = new List<string> { domainIdentifier };
            metadata.CreateEntityType(entityType);

            Trait trait = new Trait();
            trait.Identifier = traitIdentifier;
            trait.Name = "Name";
            trait.Status = Code("active");
            trait.DataType = Code("ST");
            metadata.CreateTrait(trait);
            // The trait identifier comes first, then the entity type identifier, then the flag
            // true; both identifiers were created just above.
            metadata.CreateTraitAssignment(traitIdentifier, entityTypeIdentifier, true);

            // Each call returns a string identifier that the link and the query below use; the two
            // patients differ only in entity identifier and name.
            string first = entities.CreateEntity(Patient("patient-1-" + run, "Ada Lovelace", domainIdentifier, entityTypeIdentifier, traitIdentifier));
            string second = entities.CreateEntity(Patient("patient-2-" + run, "Ada King", domainIdentifier, entityTypeIdentifier, traitIdentifier));

            // Two records of one domain and entity type are linked as a conflict.
            entities.LinkEntities(domainIdentifier, entityTypeIdentifier, first, domainIdentifier, entityTypeIdentifier, second);
            foreach (Entity linked in queries.ListLinkedEntities(domainIdentifier, entityTypeIdentifier, first, null, "CONFLICT"))
            {
                Console.WriteLine("Linked to " + first + ": " + linked.Identifier + " (domain " + linked.DomainIdentifier +
                                  ", entity type " + linked.EntityTypeIdentifier + ")");
            }

            foreach (SupportDomain supported in queries.ListSupportedDomains())
            {
                // The returned list may hold domains other than this run's, so those are skipped.
                if (supported.domain.Identifier != domainIdentifier) continue;
                foreach (AssociatedEntityType associated in supported.EntityTypeList)
                {
                    Console.WriteLine("Supported domain " + supported.domain.Identifier + " (" + supported.domain.Name + "): entity type " +
                                      associated.EntityTypeIdentifier + " (" + associated.EntityTypeName + "), classifier " +
                                      associated.ClassifierIdentifier + " (" + associated.ClassifierName + ")");
                }
            }

            // The same domain object, with the same identifier, is created a second time. Only the
            // IdentifierMustBeUnique fault is caught, so any other exception ends Main.
            try
            {
                metadata.CreateDomain(domain);
            }
            catch (FaultException<IdentifierMustBeUnique> fault)
            {
                Console.WriteLine("Fault IdentifierMustBeUnique: " + fault.Detail.Identifier);
            }
        }

        /// <summary>
        /// Builds an entity with a single trait value, the name as ST text under the given trait
        /// identifier, with status active.
        /// </summary>
        private static Entity Patient(string identifier, string name, string domainIdentifier, string entityTypeIdentifier, string traitIdentifier)
        {
            ST value = new ST();
            value.text = name;
            IdentifierValuePair pair = new IdentifierValuePair();
            pair.TraitIdentifier = traitIdentifier;
            pair.TraitValue = value;

            Entity entity = new Entity();
            entity.Identifier = identifier;
            entity.DomainIdentifier = domainIdentifier;
            entity.EntityTypeIdentifier = entityTypeIdentifier;
            entity.Status = Code("active");
            entity.TraitList = new List<IdentifierValuePair> { pair };
            return entity;
        }

        /// <summary>
        /// Code and display name get the same string, so Code("ST") yields code ST and display name
        /// ST.
        /// </summary>
        private static CE Code(string code)
        {
            CE ce = new CE();
            ce.code = code;
            ce.displayName = code;
            return ce;
        }
    }
}
