/*
 * Integration tests of entity management against a live database. xUnit builds a new instance for
 * each test, so each test gets a fresh domain, classifier and entity type on that domain. Each
 * also gets an ST trait assigned with true, which the creation test shows to be required: an
 * entity without it fails with InsufficientTraits. Tests create entities through
 * EntityManagementImpl, using helpers that fill in the domain, the type and an active status. They
 * then check the results with SQL on the ENTITY, TRAIT_VALUE and ENTITY_LINK tables, or by the
 * fault the service raises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;
using MinoTia.EIS.Cache;
using MinoTia.EIS.FaultContracts;
using MinoTia.EIS.ServiceGenericImplementation;
using MinoTia.HL7.ITS;
using MinoTia.HL7.ITS.Extension.EIS;
using Xunit;

namespace MinoTia.EIS.Tests
{
    public class EntityTests
    {
        private readonly EntityManagementImpl entities = new EntityManagementImpl();
        /// <summary>
        /// Field initializers run before the constructor body, so domain and name are already set
        /// when the constructor builds the type and assigns the trait.
        /// </summary>
        private readonly string domain = Registry.Domain();
        private readonly string type;
        private readonly string name = Registry.Trait("ST");

        public EntityTests()
        {
            type = Registry.EntityType(Registry.Classifier(TestDatabase.NewId("classifier")), domain);
            // The third argument is true here and false in Assigned, and only this trait makes a
            // creation without it fail.
            Registry.Metadata.CreateTraitAssignment(name, type, true);
        }

        [Fact]
        public void EntityIsCreatedWithATraitValueOfEachDataType()
        {
            // These traits are assigned as optional, so only the ones a test passes receive
            // values.
            string real = Assigned("REAL");
            string integer = Assigned("INT");
            string time = Assigned("TS");
            string bytes = Assigned("BYTE");

            string id = Create(Pair(name, new ST { text = "Ada" }), Pair(real, new REAL { value = "1.5" }), Pair(integer, new INT { value = "42" }),
                               Pair(time, new TS { value = "2020-01-02T03:04:05Z" }), Pair(bytes, new ByteValue { Value = new byte[] { 1, 2, 3 } }));

            // The ENTITY row keeps the status code of the created entity, which the Entity helper
            // sets to active.
            Assert.Equal("active", TestDatabase.Execute("SELECT \"STATUS_CODE\" FROM \"ENTITY\" WHERE \"IDENTIFIER\" = $1", id));
            Assert.Equal("Ada", Value("STRING", id, name));
            // Each data type lands in its own TRAIT_VALUE_ column. REAL comes back as a
            // single-precision float, hence 1.5f, and the TS string ending in Z comes back as that
            // UTC instant.
            Assert.Equal(1.5f, Value("REAL", id, real));
            Assert.Equal(42, Value("INTEGER", id, integer));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), Value("DATETIME", id, time));
            // The byte array is stored as given and compared element by element.
            Assert.Equal(new byte[] { 1, 2, 3 }, Value("BYTE", id, bytes));
        }

        [Theory]
        [InlineData("de-DE")]
        [InlineData("fa-IR")]
        public void TraitValuesAreReadAlikeUnderAnyServerCulture(string culture)
        {
            string real = Assigned("REAL");
            string integer = Assigned("INT");
            string time = Assigned("TS");
            CultureInfo serverCulture = CultureInfo.CurrentCulture;
            // The current culture is switched only around the service call. de-DE writes decimals
            // with a comma and fa-IR uses different calendar and formatting conventions, so
            // parsing that depended on the culture would misread 1.5, -7 or the date.
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try
            {
                string id = Create(Pair(name, new ST { text = "Ada" }), Pair(real, new REAL { value = "1.5" }), Pair(integer, new INT { value = "-7" }),
                                   Pair(time, new TS { value = "2020-01-02" }));

                Assert.Equal(1.5f, Value("REAL", id, real));
                // The negative value checks that the sign is read the same way under each culture.
                Assert.Equal(-7, Value("INTEGER", id, integer));
                // The date has no zone, so the expected value is midnight of that day in local
                // time converted to UTC; the DateTime constructor does not depend on the culture.
                Assert.Equal(new DateTime(2020, 1, 2).ToUniversalTime(), Value("DATETIME", id, time));
            }
            finally
            {
                // Restored in finally so that later tests on this thread run under the original
                // culture.
                CultureInfo.CurrentCulture = serverCulture;
            }
        }

        [Fact]
        public void TraitValuesAreSetAndAddedWhereTheEntityHadNone()
        {
            string integer = Assigned("INT");
            string id = Create(Pair(name, new ST { text = "Ada" }));

            // The update both replaces the existing name value and adds an integer value that the
            // entity did not have.
            entities.UpdateTraitValues(Entity(id, Pair(name, new ST { text = "Grace" }), Pair(integer, new INT { value = "7" })));

            Assert.Equal("Grace", Value("STRING", id, name));
            Assert.Equal(7, Value("INTEGER", id, integer));
        }

        [Fact]
        public void EntityIsInactivatedAndActivatedWithTimeAndTransaction()
        {
            string id = Create(Pair(name, new ST { text = "Ada" }));
            DateTime inactivated = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

            // Inactivation sets the status code to terminated and stores the given UTC time as
            // STATUS_TIME.
            entities.InactivateEntity(domain, type, id, inactivated, "tx-1");
            Assert.Equal("terminated", Status(id));
            Assert.Equal(inactivated, TestDatabase.Execute("SELECT \"STATUS_TIME\" FROM \"ENTITY\" WHERE \"IDENTIFIER\" = $1", id));

            // The transaction id read back is that of this latest change, tx-2.
            entities.ActivateEntity(domain, type, id, inactivated.AddDays(1), "tx-2");
            Assert.Equal("active", Status(id));
            Assert.Equal("tx-2", TestDatabase.Execute("SELECT \"TRANSACTION_ID\" FROM \"ENTITY\" WHERE \"IDENTIFIER\" = $1", id));
        }

        [Fact]
        public void MergeIsUndone()
        {
            string target = Create(Pair(name, new ST { text = "Ada" }));
            string deprecated = Create(Pair(name, new ST { text = "Ada L." }));

            // With true as the last argument, the deprecated entity ends up terminated and one
            // MERGE link joins the two entities.
            entities.MergeEntities(domain, type, target, deprecated, true);
            Assert.Equal("terminated", Status(deprecated));
            Assert.Equal(1L, Links(target, "MERGE"));

            // Undoing returns the deprecated identifier, reactivates that entity and removes the
            // MERGE link.
            Assert.Equal(deprecated, entities.UndoMergeEntities(domain, type, target, deprecated));
            Assert.Equal("active", Status(deprecated));
            Assert.Equal(0L, Links(target, "MERGE"));
        }

        [Fact]
        public void UnmergeLeavesTheDeprecatedEntityInactive()
        {
            string target = Create(Pair(name, new ST { text = "Ada" }));
            string deprecated = Create(Pair(name, new ST { text = "Ada L." }));
            entities.MergeEntities(domain, type, target, deprecated, true);

            // UnMergeEntities takes the deprecated entity before the target, the reverse of
            // UndoMergeEntities. It removes the link but leaves the deprecated entity terminated.
            Assert.Equal(deprecated, entities.UnMergeEntities(domain, type, deprecated, target));
            Assert.Equal("terminated", Status(deprecated));
            Assert.Equal(0L, Links(target, "MERGE"));
        }

        [Fact]
        public void MergeWithoutInactivationLeavesTheDeprecatedEntityActive()
        {
            string target = Create(Pair(name, new ST { text = "Ada" }));
            string deprecated = Create(Pair(name, new ST { text = "Ada L." }));

            // With false, the merge link is made but the deprecated entity keeps its active
            // status.
            entities.MergeEntities(domain, type, target, deprecated, false);
            Assert.Equal("active", Status(deprecated));
            Assert.Equal(1L, Links(target, "MERGE"));
        }

        [Fact]
        public void EntitiesAreLinkedAsConflictWithinTheirTypeAndUnlinked()
        {
            string otherDomain = Registry.Domain();
            // The type is assigned to a second domain so that an entity of the same type can exist
            // there.
            Registry.Metadata.AssignEntityTypeToDomain(type, otherDomain);
            string first = Create(Pair(name, new ST { text = "Ada" }));
            string second = Create(Pair(name, new ST { text = "Ada" }));
            string elsewhere = Create(otherDomain, Pair(name, new ST { text = "Ada" }));

            // Two entities of the same type on the same domain are linked as CONFLICT, while the
            // link across domains is stored as LINK, as the two counts show.
            entities.LinkEntities(domain, type, first, domain, type, second);
            entities.LinkEntities(domain, type, first, otherDomain, type, elsewhere);
            Assert.Equal(1L, Links(first, "CONFLICT"));
            Assert.Equal(1L, Links(first, "LINK"));

            // Unlinking with the entities in reverse order still removes the conflict, so a link
            // is found in either direction.
            entities.UnlinkEntities(domain, type, second, domain, type, first);
            Assert.Equal(0L, Links(first, "CONFLICT"));
        }

        [Fact]
        public void InactiveEntityIsPurgedWithItsTraitValues()
        {
            string id = Create(Pair(name, new ST { text = "Ada" }));
            // The entity is inactivated first, because purging an active entity raises
            // EntityIsActive.
            entities.InactivateEntity(domain, type, id, DateTime.UtcNow, "tx");

            new AdministrationImpl().PurgeEntity(domain, type, id);

            Assert.Equal(0L, TestDatabase.Execute("SELECT count(*) FROM \"ENTITY\" WHERE \"IDENTIFIER\" = $1", id));
            // Purging removes the entity row together with its trait value rows.
            Assert.Equal(0L, TestDatabase.Execute("SELECT count(*) FROM \"TRAIT_VALUE\" WHERE \"ENTITY_IDENTIFIER\" = $1", id));
        }

        [Fact]
        public void CreationChecksTraitsAndIdentifier()
        {
            string integer = Assigned("INT");

            // Only the optional integer trait is given, so the required name trait is missing.
            Assert.Throws<FaultException<InsufficientTraits>>(() => Create(Pair(integer, new INT { value = "1" })));
            // The same trait twice in one list raises TraitListDuplicates even though the two
            // values differ.
            Assert.Throws<FaultException<TraitListDuplicates>>(() => Create(Pair(name, new ST { text = "a" }), Pair(name, new ST { text = "b" })));
            // An INT value given for the ST trait raises DataTypeUnknown.
            Assert.Throws<FaultException<DataTypeUnknown>>(() => Create(Pair(name, new INT { value = "1" })));

            string id = Create(Pair(name, new ST { text = "Ada" }));
            // A second entity with an identifier already used for this type and domain is refused,
            // and the fault names that identifier.
            FaultException<EntityIdentifierMustBeUniqueForEntityTypeOnDomain> taken = Assert.Throws<FaultException<EntityIdentifierMustBeUniqueForEntityTypeOnDomain>>(
                () => entities.CreateEntity(Entity(id, Pair(name, new ST { text = "Ada" }))));
            Assert.Equal(id, taken.Detail.EntityIdentifier);
        }

        [Fact]
        public void StatusChangeToTheSameStatusIsRefused()
        {
            string id = Create(Pair(name, new ST { text = "Ada" }));

            // A freshly created entity is active, so activating it again is refused, and
            // inactivating it twice is refused in the same way.
            Assert.Throws<FaultException<EntityIsActive>>(() => entities.ActivateEntity(domain, type, id, DateTime.UtcNow, "tx"));
            entities.InactivateEntity(domain, type, id, DateTime.UtcNow, "tx");
            Assert.Throws<FaultException<EntityIsInactive>>(() => entities.InactivateEntity(domain, type, id, DateTime.UtcNow, "tx"));
        }

        [Fact]
        public void MergeRefusesTwiceAMissingMergeAndAMissingEntity()
        {
            string target = Create(Pair(name, new ST { text = "Ada" }));
            string deprecated = Create(Pair(name, new ST { text = "Ada L." }));
            string missing = TestDatabase.NewId("entity");

            // Undo before any merge finds no link.
            Assert.Throws<FaultException<LinkDoesNotExist>>(() => entities.UndoMergeEntities(domain, type, target, deprecated));
            entities.MergeEntities(domain, type, target, deprecated, true);
            // The second merge is refused because the link already exists.
            Assert.Throws<FaultException<LinkAlreadyExist>>(() => entities.MergeEntities(domain, type, target, deprecated, true));
            // A merge with an unknown deprecated entity names that entity in Identifier.
            FaultException<EntityIdentifierDoesNotExist> fault = Assert.Throws<FaultException<EntityIdentifierDoesNotExist>>(
                () => entities.MergeEntities(domain, type, target, missing, true));
            Assert.Equal(missing, fault.Detail.Identifier);
        }

        [Fact]
        public void LinkRefusesTwiceAMissingSecondEntityAndAMissingLink()
        {
            string first = Create(Pair(name, new ST { text = "Ada" }));
            string second = Create(Pair(name, new ST { text = "Ada" }));
            string missing = TestDatabase.NewId("entity");

            // Unlinking before any link has been made finds none.
            Assert.Throws<FaultException<LinkDoesNotExist>>(() => entities.UnlinkEntities(domain, type, first, domain, type, second));
            entities.LinkEntities(domain, type, first, domain, type, second);
            // Linking the same two entities in reverse order counts as the same link.
            Assert.Throws<FaultException<LinkAlreadyExist>>(() => entities.LinkEntities(domain, type, second, domain, type, first));
            // The unknown second entity is the one named in the fault.
            FaultException<EntityIdentifierDoesNotExist> fault = Assert.Throws<FaultException<EntityIdentifierDoesNotExist>>(
                () => entities.LinkEntities(domain, type, first, domain, type, missing));
            Assert.Equal(missing, fault.Detail.Identifier);
        }

        [Fact]
        public void PurgeRefusesAnActiveOrLinkedEntity()
        {
            AdministrationImpl administration = new AdministrationImpl();
            string id = Create(Pair(name, new ST { text = "Ada" }));
            string other = Create(Pair(name, new ST { text = "Ada" }));

            // Purging refuses an entity that is still active.
            Assert.Throws<FaultException<EntityIsActive>>(() => administration.PurgeEntity(domain, type, id));
            entities.LinkEntities(domain, type, id, domain, type, other);
            // The entity is linked first and inactivated after, so the only obstacle left is the
            // link, which purging reports as LinkAlreadyExist.
            entities.InactivateEntity(domain, type, id, DateTime.UtcNow, "tx");
            Assert.Throws<FaultException<LinkAlreadyExist>>(() => administration.PurgeEntity(domain, type, id));
        }

        [Fact]
        public void WithoutTheCacheTheDatabaseReportsAnUnknownDomain()
        {
            string unknown = TestDatabase.NewId("domain");
            // With the cache marked as unloaded, the domain check has to come from the database.
            // The finally block reloads the cache so later tests see it loaded.
            DTOCache.IsLoaded = false;
            try
            {
                // The trait list is empty and so lacks the required trait, yet the fault concerns
                // the domain, so the domain is checked first.
                FaultException<DomainIdentifierDoesNotExist> fault = Assert.Throws<FaultException<DomainIdentifierDoesNotExist>>(
                    () => entities.CreateEntity(new Entity { Identifier = "e", DomainIdentifier = unknown, EntityTypeIdentifier = type,
                                                            Status = TestDatabase.Code("active"), TraitList = new List<IdentifierValuePair>() }));
                Assert.Equal(unknown, fault.Detail.Identifier);
            }
            finally
            {
                DTOCache.LoadCache();
            }
        }

        /// <summary>
        /// Creates a trait of the given data type, assigns it to this test's type as optional and
        /// returns its identifier.
        /// </summary>
        private string Assigned(string dataType)
        {
            string trait = Registry.Trait(dataType);
            Registry.Metadata.CreateTraitAssignment(trait, type, false);
            return trait;
        }

        private string Create(params IdentifierValuePair[] traits)
        {
            return Create(domain, traits);
        }

        /// <summary>
        /// Builds the entity with a fresh identifier, overrides its domain and returns what
        /// CreateEntity returns, which the tests use as the entity's identifier.
        /// </summary>
        private string Create(string entityDomain, params IdentifierValuePair[] traits)
        {
            Entity entity = Entity(TestDatabase.NewId("entity"), traits);
            entity.DomainIdentifier = entityDomain;
            return entities.CreateEntity(entity);
        }

        private Entity Entity(string id, params IdentifierValuePair[] traits)
        {
            // The params array is copied into a new list, so each entity gets its own trait list.
            return new Entity
            {
                Identifier = id, DomainIdentifier = domain, EntityTypeIdentifier = type, Status = TestDatabase.Code("active"),
                TraitList = new List<IdentifierValuePair>(traits)
            };
        }

        private static IdentifierValuePair Pair(string trait, ANY value)
        {
            return new IdentifierValuePair { TraitIdentifier = trait, TraitValue = value };
        }

        private static object Value(string column, string entity, string trait)
        {
            // The column argument completes the column name, as STRING gives TRAIT_VALUE_STRING;
            // callers pass STRING, REAL, INTEGER, DATETIME or BYTE. The entity and trait
            // identifiers go in as query parameters.
            return TestDatabase.Execute("SELECT \"TRAIT_VALUE_" + column + "\" FROM \"TRAIT_VALUE\" WHERE \"ENTITY_IDENTIFIER\" = $1 AND \"TRAIT_IDENTIFIER\" = $2", entity, trait);
        }

        private static object Status(string entity)
        {
            return TestDatabase.Execute("SELECT \"STATUS_CODE\" FROM \"ENTITY\" WHERE \"IDENTIFIER\" = $1", entity);
        }

        private static object Links(string entity, string linkType)
        {
            // count(*) comes back as a long, hence the 1L and 0L comparisons. The IN list matches
            // the entity on either side of the link, so the direction in which a link was stored
            // does not matter.
            return TestDatabase.Execute("SELECT count(*) FROM \"ENTITY_LINK\" WHERE $1 IN (\"ENTITY_IDENTIFIER\", \"LINKED_ENTITY_IDENTIFIER\") AND \"LINK_TYPE\" = $2", entity, linkType);
        }
    }
}
