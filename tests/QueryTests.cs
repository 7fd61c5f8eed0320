/*
 * Checks the query service against entities, links and metadata set up through the entity and
 * metadata services. xUnit builds a new instance for each test, so every test gets its own two
 * domains, its own classifier and one entity type attached to both domains. Entities are made by
 * Create and linked through EntityManagementImpl before the queries run. Tests that clear
 * DTOCache.IsLoaded reload the cache in a finally block, so a failing assertion cannot leave the
 * cache unloaded for the tests that follow.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using MinoTia.EIS.Cache;
using MinoTia.EIS.FaultContracts;
using MinoTia.EIS.ServiceGenericImplementation;
using MinoTia.HL7.ITS.Extension.EIS;
using Xunit;

namespace MinoTia.EIS.Tests
{
    public class QueryTests
    {
        private readonly QueryFunctionsImpl queries = new QueryFunctionsImpl();
        private readonly EntityManagementImpl entities = new EntityManagementImpl();
        /// <summary>
        /// Field initializers run in textual order before the constructor body, so both domains and
        /// the classifier exist by the time the type is created.
        /// </summary>
        private readonly string domain = Registry.Domain();
        private readonly string otherDomain = Registry.Domain();
        private readonly string classifier = Registry.Classifier(TestDatabase.NewId("classifier"));
        private readonly string type;

        public QueryTests()
        {
            type = Registry.EntityType(classifier, domain, otherDomain);
        }

        [Fact]
        public void LinkedEntitiesAreListedFromEitherSide()
        {
            string first = Create(domain);
            string second = Create(otherDomain);
            entities.LinkEntities(domain, type, first, otherDomain, type, second);

            // The link was created from the first entity's side. Querying from the second entity
            // must return the first, with its own domain and type. A null filter means no domain
            // restriction.
            Entity linked = Assert.Single(queries.ListLinkedEntities(otherDomain, type, second, null));
            Assert.Equal(first, linked.Identifier);
            Assert.Equal(domain, linked.DomainIdentifier);
            Assert.Equal(type, linked.EntityTypeIdentifier);
        }

        [Fact]
        public void ConflictingEntitiesAreListed()
        {
            string first = Create(domain);
            string second = Create(domain);
            // Both entities are in the same domain, so the link is expected to show up as a
            // conflict and not as a linked entity.
            entities.LinkEntities(domain, type, first, domain, type, second);

            Assert.Equal(second, Assert.Single(queries.ListConflictingEntities(domain, type, first, new List<string>())).Identifier);
            Assert.Empty(queries.ListLinkedEntities(domain, type, first, null));
        }

        [Fact]
        public void ConflictsOfATypeAreListedWithinTheDomains()
        {
            string first = Create(domain);
            string second = Create(domain);
            string third = Create(otherDomain);
            string fourth = Create(otherDomain);
            entities.LinkEntities(domain, type, first, domain, type, second);
            entities.LinkEntities(otherDomain, type, third, otherDomain, type, fourth);

            // Filtering on one domain yields only the first pair, keyed by the first entity of the
            // link. A null domain list covers both domains, giving 2; the type is fresh, so no
            // other test's conflicts are counted.
            KeyValuePair<Entity, Entity> conflict = Assert.Single(queries.ListConflicts(new List<string> { domain }, type));
            Assert.Equal(first, conflict.Key.Identifier);
            Assert.Equal(second, conflict.Value.Identifier);
            Assert.Equal(domain, conflict.Value.DomainIdentifier);
            Assert.Equal(2, queries.ListConflicts(null, type).Count);
        }

        [Fact]
        public void SupportedDomainsAreTheSameFromTheCacheAndFromTheDatabase()
        {
            SupportDomain cached = Assert.Single(queries.ListSupportedDomains(), d => d.domain.Identifier == domain);
            // With the loaded flag cleared, the same query is run a second time, and both results
            // must be equal on every field checked below.
            DTOCache.IsLoaded = false;
            SupportDomain stored;
            try
            {
                stored = Assert.Single(queries.ListSupportedDomains(), d => d.domain.Identifier == domain);
            }
            finally
            {
                DTOCache.LoadCache();
            }

            // The expected names are built by the Registry helpers as a prefix plus the
            // identifier, e.g. "Domain " + domain.
            foreach (SupportDomain supported in new SupportDomain[] { cached, stored })
            {
                Assert.Equal("Domain " + domain, supported.domain.Name);
                Assert.Equal("active", supported.domain.Status.code);
                AssociatedEntityType associated = Assert.Single(supported.EntityTypeList);
                Assert.Equal(type, associated.EntityTypeIdentifier);
                Assert.Equal("Type " + type, associated.EntityTypeName);
                Assert.Equal(classifier, associated.ClassifierIdentifier);
                Assert.Equal("Classifier " + classifier, associated.ClassifierName);
            }
        }

        [Fact]
        public void ClassifiersAreListedWithTheirTypesAndDomains()
        {
            SupportedEntityClassifier listed = Assert.Single(queries.ListSupportedEntityTypesClassifiers(new List<string> { classifier }));

            Assert.Equal("Classifier " + classifier, listed.Name);
            SupportedEntityType supportedType = Assert.Single(listed.SupportedEntityTypes);
            Assert.Equal(type, supportedType.Identifier);
            // OrderBy sorts false before true, so domain comes first and otherDomain last,
            // whatever order the service returned them in.
            Assert.Equal(new[] { domain, otherDomain }, supportedType.AssociatedDomains.Select(d => d.Identifier).OrderBy(d => d == otherDomain));
        }

        [Fact]
        public void TraitDefinitionsAreListedWithTheirEntityTypes()
        {
            string trait = Registry.Trait("REAL");
            Registry.Metadata.CreateTraitAssignment(trait, type, false);

            SupportedTrait listed = Assert.Single(queries.ListTraitDefinitions(new List<string> { trait }));

            Assert.Equal("Trait " + trait, listed.trait.Name);
            Assert.Equal("REAL", listed.trait.DataType.code);
            AssignedEntityTypeAndDomain assigned = Assert.Single(listed.AssignedEntityTypes);
            Assert.Equal(type, assigned.EntityTypeIdentifier);
            Assert.Equal("Type " + type, assigned.EntityTypeName);
        }

        [Fact]
        public void LinkQueriesFilterByDomainAndCheckEntityAndType()
        {
            string first = Create(domain);
            string second = Create(otherDomain);
            entities.LinkEntities(domain, type, first, otherDomain, type, second);
            string missing = TestDatabase.NewId("entity");

            Assert.Single(queries.ListLinkedEntities(domain, type, first, new List<string> { otherDomain }, "LINK"));
            // The filter applies to the linked entity's domain: otherDomain matches the second
            // entity, while domain matches nothing.
            Assert.Empty(queries.ListLinkedEntities(domain, type, first, new List<string> { domain }, "LINK"));
            FaultException<EntityIdentifierDoesNotExist> noEntity = Assert.Throws<FaultException<EntityIdentifierDoesNotExist>>(
                () => queries.ListLinkedEntities(domain, type, missing, null));
            Assert.Equal(missing, noEntity.Detail.Identifier);
            Assert.Throws<FaultException<EntityTypeIdentifierDoesNotExist>>(() => queries.ListConflicts(null, TestDatabase.NewId("type")));
        }

        [Fact]
        public void DefinitionListsRefuseUnknownIdentifiersAndListAllForNone()
        {
            // One unknown classifier among known ones makes the whole call fail.
            Assert.Throws<FaultException<EntityTypeClassifierIdentifierDoesNotExist>>(
                () => queries.ListSupportedEntityTypesClassifiers(new List<string> { classifier, TestDatabase.NewId("classifier") }));
            Assert.Throws<FaultException<TraitIdentifierDoesNotExist>>(() => queries.ListTraitDefinitions(new List<string> { TestDatabase.NewId("trait") }));

            string trait = Registry.Trait("ST");
            // An empty list and a null list are both expected to return every definition,
            // including this test's.
            Assert.Contains(queries.ListSupportedEntityTypesClassifiers(new List<string>()), c => c.Identifier == classifier);
            Assert.Contains(queries.ListTraitDefinitions(null), t => t.trait.Identifier == trait);
        }

        [Fact]
        public void DefinitionListsNeedTheCache()
        {
            // Without a loaded cache, both definition lists are expected to fail with
            // UnexpectedError.
            DTOCache.IsLoaded = false;
            try
            {
                Assert.Throws<FaultException<UnexpectedError>>(() => queries.ListSupportedEntityTypesClassifiers(null));
                Assert.Throws<FaultException<UnexpectedError>>(() => queries.ListTraitDefinitions(null));
            }
            finally
            {
                DTOCache.LoadCache();
            }
        }

        /// <summary>
        /// Builds an active entity of this test's type in the given domain, with a fresh identifier
        /// and no traits. It returns what CreateEntity returns, which the tests use as the entity's
        /// identifier.
        /// </summary>
        private string Create(string entityDomain)
        {
            return entities.CreateEntity(new Entity
            {
                Identifier = TestDatabase.NewId("entity"), DomainIdentifier = entityDomain, EntityTypeIdentifier = type,
                Status = TestDatabase.Code("active"), TraitList = new List<IdentifierValuePair>()
            });
        }
    }
}
