/*
 * Each helper builds its own metadata object, names it with a fixed prefix plus the identifier,
 * and returns the identifier for later calls.
 */
using System.Collections.Generic;
using MinoTia.EIS.ServiceGenericImplementation;
using MinoTia.HL7.ITS.Extension.EIS;

namespace MinoTia.EIS.Tests
{
    /// <summary>
    /// Sets up metadata with fresh identifiers through ServiceMetadataManagementImpl.
    /// </summary>
    internal static class Registry
    {
        /// <summary>
        /// Shared with MetadataTests, which calls the service through this same object.
        /// </summary>
        public static readonly ServiceMetadataManagementImpl Metadata = new ServiceMetadataManagementImpl();

        public static string Domain()
        {
            string id = TestDatabase.NewId("domain");
            Metadata.CreateDomain(new Domain { Identifier = id, Name = "Domain " + id, Status = TestDatabase.Code("active") });
            return id;
        }

        /// <summary>
        /// The caller supplies the identifier, so a test can register the same one again to provoke
        /// a duplicate fault.
        /// </summary>
        public static string Classifier(string id)
        {
            Metadata.CreateEntityTypeClassifier(new EntityTypeClassifier { Identifier = id, Name = "Classifier " + id });
            return id;
        }

        /// <summary>
        /// Domains are optional; with none given, the type is created with an empty domain list.
        /// </summary>
        public static string EntityType(string classifier, params string[] domains)
        {
            string id = TestDatabase.NewId("type");
            Metadata.CreateEntityType(new EntityType
            {
                Identifier = id, Name = "Type " + id, EntityTypeClassifierIdentifier = classifier,
                DomainIdentifiers = new List<string>(domains)
            });
            return id;
        }

        /// <summary>
        /// The data type code is passed through unchecked, so the service's validation applies.
        /// </summary>
        public static string Trait(string dataType)
        {
            string id = TestDatabase.NewId("trait");
            Metadata.CreateTrait(new Trait
            {
                Identifier = id, Name = "Trait " + id, Status = TestDatabase.Code("active"), DataType = TestDatabase.Code(dataType)
            });
            return id;
        }
    }
}
