/*
 * Exercises the metadata service end to end against a shared database: classifiers, entity types,
 * domain assignments, traits and trait assignments are created, updated, read back and refused on
 * bad input. Setup goes through the Registry helpers with fresh identifiers, while
 * TestDatabase.Execute reads or writes rows directly to check what was stored or to prepare states
 * the service cannot create. After updates, most tests reload the static DTOCache before reading
 * back, so the assertions do not depend on whether the update also refreshed the cache.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MinoTia.EIS.Cache;
using MinoTia.EIS.FaultContracts;
using MinoTia.EIS.ServiceGenericImplementation;
using MinoTia.HL7.ITS.Extension.EIS;
using Xunit;

namespace MinoTia.EIS.Tests
{
    public class MetadataTests
    {
        /// <summary>
        /// The same instance the Registry helpers use, so setup and the calls under test go through
        /// one service object.
        /// </summary>
        private readonly ServiceMetadataManagementImpl metadata = Registry.Metadata;

        [Fact]
        public void ClassifierIsCreatedUpdatedAndRetrieved()
        {
            string id = TestDatabase.NewId("classifier");
            // The value is read back straight after creation with no cache reload, unlike after
            // the update below.
            metadata.CreateEntityTypeClassifier(new EntityTypeClassifier { Identifier = id, Name = "Person", Status = TestDatabase.Code("active") });
            Assert.Equal("Person", metadata.RetrieveEntityTypeClassifierDefinition(id).Name);

            // The update sends no Status; only the name and description are asserted afterwards.
            metadata.UpdateEntityTypeClassifierDefinition(new EntityTypeClassifier { Identifier = id, Name = "People", Description = "All" });
            DTOCache.LoadCache();
            EntityTypeClassifier stored = metadata.RetrieveEntityTypeClassifierDefinition(id);
            Assert.Equal("People", stored.Name);
            Assert.Equal("All", stored.Description);
        }

        [Fact]
        public void EntityTypeIsCreatedWithItsDomainsUpdatedAndRetrieved()
        {
            string first = Registry.Domain();
            string second = Registry.Domain();
            string classifier = Registry.Classifier(TestDatabase.NewId("classifier"));
            string id = Registry.EntityType(classifier, first, second);

            // The update carries a different, newly created classifier and no domain list, yet the
            // assertions below expect the original classifier and both original domains: the
            // update is expected to leave these untouched.
            metadata.UpdateEntityTypeDefinition(new EntityType
            {
                Identifier = id, Name = "Patient", Description = "Cared for", Status = TestDatabase.Code("active"),
                EntityTypeClassifierIdentifier = Registry.Classifier(TestDatabase.NewId("classifier"))
            });

            DTOCache.LoadCache();
            EntityType stored = metadata.RetrieveEntityTypeDefinition(id);
            Assert.Equal("Patient", stored.Name);
            Assert.Equal("Cared for", stored.Description);
            Assert.Equal("active", stored.Status.code);
            Assert.Equal(classifier, stored.EntityTypeClassifierIdentifier);
            // The list comparison is ordered, so the domains must come back in the order they were
            // given at creation.
            Assert.Equal(new List<string> { first, second }, stored.DomainIdentifiers);
        }

        [Fact]
        public void EntityTypeIsAssignedToADomainAndRemovedFromIt()
        {
            string domain = Registry.Domain();
            string type = Registry.EntityType(Registry.Classifier(TestDatabase.NewId("classifier")));

            metadata.AssignEntityTypeToDomain(type, domain);
            DTOCache.LoadCache();
            Assert.Equal(new List<string> { domain }, metadata.RetrieveEntityTypeDefinition(type).DomainIdentifiers);

            metadata.RemoveEntityTypeFromDomain(type, domain);
            DTOCache.LoadCache();
            // After removing the only domain, the list is expected to be empty rather than null.
            Assert.Empty(metadata.RetrieveEntityTypeDefinition(type).DomainIdentifiers);
        }

        [Fact]
        public void TraitIsCreatedUpdatedAndRetrieved()
        {
            string id = Registry.Trait("ST");
            Assert.Equal("ST", metadata.RetrieveTraitDefinition(id).DataType.code);

            metadata.UpdateTraitDefinition(new Trait
            {
                Identifier = id, Name = "Birth date", Status = TestDatabase.Code("active"), DataType = TestDatabase.Code("TS")
            });
            DTOCache.LoadCache();
            Trait stored = metadata.RetrieveTraitDefinition(id);
            Assert.Equal("Birth date", stored.Name);
            Assert.Equal("TS", stored.DataType.code);
            Assert.Equal("active", stored.Status.code);
        }

        [Fact]
        public void TraitAssignmentIsCreatedUpdatedAndRemoved()
        {
            string type = Registry.EntityType(Registry.Classifier(TestDatabase.NewId("classifier")));
            string trait = Registry.Trait("INT");
            List<string> noDomains = new List<string>();

            // The empty domain list goes with a single flag, true, which sets the assignment as
            // mandatory.
            metadata.CreateTraitAssignments(trait, type, noDomains, new List<bool> { true });
            Assert.Equal(true, IsMandatory(trait, type));

            metadata.UpdateTraitAssignments(trait, type, noDomains, new List<bool> { false });
            Assert.Equal(false, IsMandatory(trait, type));

            metadata.RemoveTraitAssignments(trait, type, noDomains);
            // IsMandatory returns null when no row matches, so null here means the assignment row
            // is gone.
            Assert.Null(IsMandatory(trait, type));
            // No cache reload precedes this check, so the removal must also have taken the row out
            // of the cached TRAIT_ASSIGNMENT table.
            Assert.Empty(DTOCache.TraitAssignmentDS.TRAIT_ASSIGNMENT.Select("TRAIT_IDENTIFIER = '" + trait + "'"));
        }

        [Fact]
        public void TakenIdentifiersAreRefused()
        {
            string classifier = Registry.Classifier(TestDatabase.NewId("classifier"));
            string type = Registry.EntityType(classifier);
            string trait = Registry.Trait("ST");

            // Re-registering an identifier that is already taken must fail in the same way for
            // classifiers, entity types and traits.
            Assert.Throws<FaultException<IdentifierMustBeUnique>>(() => Registry.Classifier(classifier));
            Assert.Throws<FaultException<IdentifierMustBeUnique>>(
                () => metadata.CreateEntityType(new EntityType { Identifier = type, EntityTypeClassifierIdentifier = classifier }));
            Assert.Throws<FaultException<IdentifierMustBeUnique>>(
                () => metadata.CreateTrait(new Trait { Identifier = trait, Status = TestDatabase.Code("active"), DataType = TestDatabase.Code("ST") }));
        }

        [Fact]
        public void EntityTypeWithAnUnknownClassifierOrDomainIsNotWritten()
        {
            string domain = Registry.Domain();
            string classifier = Registry.Classifier(TestDatabase.NewId("classifier"));
            // These two are entity type identifiers, named after the reason each creation fails.
            string unknownClassifier = TestDatabase.NewId("type");
            string unknownDomain = TestDatabase.NewId("type");

            FaultException<EntityTypeClassifierIdentifierDoesNotExist> noClassifier = Assert.Throws<FaultException<EntityTypeClassifierIdentifierDoesNotExist>>(
                () => metadata.CreateEntityType(new EntityType { Identifier = unknownClassifier, EntityTypeClassifierIdentifier = TestDatabase.NewId("classifier") }));
            // One domain in the list exists and one does not; the fault must name the missing one.
            FaultException<DomainIdentifierDoesNotExist> noDomain = Assert.Throws<FaultException<DomainIdentifierDoesNotExist>>(
                () => metadata.CreateEntityType(new EntityType
                {
                    Identifier = unknownDomain, EntityTypeClassifierIdentifier = classifier,
                    DomainIdentifiers = new List<string> { domain, "missing-" + unknownDomain }
                }));
            Assert.Equal("missing-" + unknownDomain, noDomain.Detail.Identifier);

            // count(*) comes back as a 64-bit integer, hence 0L. Neither failed creation may have
            // left an entity type row.
            Assert.Equal(0L, TestDatabase.Execute("SELECT count(*) FROM \"ENTITY_TYPE\" WHERE \"IDENTIFIER\" IN ($1, $2)", unknownClassifier, unknownDomain));
            // The valid domain in the second attempt must not have been linked either, so the
            // failed creation leaves no partial writes.
            Assert.Equal(0L, TestDatabase.Execute("SELECT count(*) FROM \"ENTITY_TYPE_ON_DOMAIN\" WHERE \"ENTITY_TYPE_IDENTIFIER\" = $1", unknownDomain));
        }

        [Fact]
        public void AssigningTwiceAndRemovingWhatIsNotAssignedAreRefused()
        {
            string domain = Registry.Domain();
            string type = Registry.EntityType(Registry.Classifier(TestDatabase.NewId("classifier")), domain);
            string other = Registry.Domain();

            // A repeated assignment is reported as an UnexpectedError, and the test checks its
            // message text.
            FaultException<UnexpectedError> twice = Assert.Throws<FaultException<UnexpectedError>>(() => metadata.AssignEntityTypeToDomain(type, domain));
            Assert.Equal("Assign already exists", twice.Detail.Message);
            FaultException<EntityTypeNotAssignedToDomain> missing = Assert.Throws<FaultException<EntityTypeNotAssignedToDomain>>(
                () => metadata.RemoveEntityTypeFromDomain(type, other));
            Assert.Equal(other, missing.Detail.DomainIdentifier);
        }

        [Fact]
        public void TraitDataTypeStatusAndDataTypeAreChecked()
        {
            string id = Registry.Trait("BYTE");

            // BYTE was accepted on creation above, while CD is refused on creation.
            Assert.Throws<FaultException<InvalidDataTypeForTrait>>(() => Registry.Trait("CD"));
            // Changing an existing trait to BYTE through an update is refused, and the fault
            // reports the data type.
            FaultException<InvalidDataTypeForTrait> byteUpdate = Assert.Throws<FaultException<InvalidDataTypeForTrait>>(
                () => metadata.UpdateTraitDefinition(new Trait { Identifier = id, Status = TestDatabase.Code("active"), DataType = TestDatabase.Code("BYTE") }));
            Assert.Equal("BYTE", byteUpdate.Detail.DataType);
            // A trait with no Status is refused on creation, and one with no DataType is refused
            // on update, both with the same fault.
            Assert.Throws<FaultException<NullMethodeParameterOrNoValueStored>>(
                () => metadata.CreateTrait(new Trait { Identifier = TestDatabase.NewId("trait"), DataType = TestDatabase.Code("ST") }));
            Assert.Throws<FaultException<NullMethodeParameterOrNoValueStored>>(
                () => metadata.UpdateTraitDefinition(new Trait { Identifier = id, Status = TestDatabase.Code("active") }));
        }

        [Fact]
        public void RimEntityTypeTakesATraitThatIsNotATraitValueOnlyThroughTypeTrait()
        {
            // ON CONFLICT DO NOTHING lets this fixed classifier survive repeated runs on the same
            // database. The cache reload that follows makes the service see a row it did not
            // write.
            TestDatabase.Execute("INSERT INTO \"ENTITY_TYPE_CLASSIFIER\" (\"IDENTIFIER\") VALUES ('HL7-RIM-V3-Entity') ON CONFLICT DO NOTHING");
            DTOCache.LoadCache();
            string rimType = Registry.EntityType("HL7-RIM-V3-Entity");
            string refused = TestDatabase.NewId("trait");
            string allowed = TestDatabase.NewId("trait");
            // Both traits are written with IS_TRAIT_VALUE false. Only the second gets a TYPE_TRAIT
            // row for the RIM entity type, and the cache is reloaded after both inserts.
            TestDatabase.Execute("INSERT INTO \"TRAIT\" (\"IDENTIFIER\", \"DATA_TYPE_CODE\", \"IS_TRAIT_VALUE\") VALUES ($1, 'ST', false), ($2, 'ST', false)", refused, allowed);
            // The insert gives no column list, so the values follow the table's column order:
            // entity type first, then trait.
            TestDatabase.Execute("INSERT INTO \"TYPE_TRAIT\" VALUES ($1, $2)", rimType, allowed);
            DTOCache.LoadCache();

            Assert.Throws<FaultException<UnexpectedError>>(() => metadata.CreateTraitAssignment(refused, rimType, false));
            metadata.CreateTraitAssignment(allowed, rimType, false);
            Assert.Equal(false, IsMandatory(allowed, rimType));
            Assert.Null(IsMandatory(refused, rimType));
        }

        [Fact]
        public void UpdateTraitAssignmentChangesOnlyWhetherItIsMandatory()
        {
            string type = Registry.EntityType(Registry.Classifier(TestDatabase.NewId("classifier")));
            string trait = Registry.Trait("ST");
            metadata.CreateTraitAssignment(trait, type, false);
            // The status is changed directly in the database. This is safe to match on the trait
            // alone because the trait is fresh and has a single assignment.
            TestDatabase.Execute("UPDATE \"TRAIT_ASSIGNMENT\" SET \"STATUS_CODE\" = 'suspended' WHERE \"TRAIT_IDENTIFIER\" = $1", trait);

            metadata.UpdateTraitAssignment(trait, type, true);

            Assert.Equal(true, IsMandatory(trait, type));
            // The mandatory flag changed, but the directly written status must still be there.
            Assert.Equal("suspended", TestDatabase.Execute("SELECT \"STATUS_CODE\" FROM \"TRAIT_ASSIGNMENT\" WHERE \"TRAIT_IDENTIFIER\" = $1", trait));
        }

        /// <summary>
        /// Reads the flag straight from the database: a boxed bool when the assignment row exists,
        /// null from ExecuteScalar when it does not.
        /// </summary>
        private static object IsMandatory(string trait, string type)
        {
            return TestDatabase.Execute("SELECT \"IS_MANDATORY\" FROM \"TRAIT_ASSIGNMENT\" WHERE \"TRAIT_IDENTIFIER\" = $1 AND \"ENTITY_TYPE_IDENTIFIER\" = $2", trait, type);
        }
    }
}
