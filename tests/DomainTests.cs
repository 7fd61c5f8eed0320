/*
 * Integration tests of domain metadata against a live database, run through
 * ServiceMetadataManagementImpl and the DTOCache it reads. They check that a domain's fields
 * survive a cache reload and that a duplicate known only to the database is still reported as
 * IdentifierMustBeUnique. They also check that unknown identifiers are refused and that EIS_TRACE
 * turns on the entry and exit trace lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using MinoTia.EIS.Cache;
using MinoTia.EIS.FaultContracts;
using MinoTia.EIS.ServiceGenericImplementation;
using MinoTia.HL7.ITS.Extension.EIS;
using Xunit;

namespace MinoTia.EIS.Tests
{
    public class DomainTests
    {
        private readonly ServiceMetadataManagementImpl metadata = new ServiceMetadataManagementImpl();

        [Fact]
        public void DomainIsCreatedUpdatedAndRetrieved()
        {
            string id = TestDatabase.NewId("domain");
            metadata.CreateDomain(new Domain { Identifier = id, Name = "Hospital", Description = "North", Status = TestDatabase.Code("active") });

            Domain created = metadata.RetrieveDomainDefinition(id);
            Assert.Equal("Hospital", created.Name);
            Assert.Equal("North", created.Description);
            Assert.Equal("active", created.Status.code);

            metadata.UpdateDomainDefinition(new Domain { Identifier = id, Name = "Clinic", Description = "South", Status = TestDatabase.Code("inactive") });
            Assert.Equal("Clinic", metadata.RetrieveDomainDefinition(id).Name);

            // What the cache holds after a reload is what the database stored.
            DTOCache.LoadCache();
            Domain stored = metadata.RetrieveDomainDefinition(id);
            Assert.Equal("Clinic", stored.Name);
            Assert.Equal("South", stored.Description);
            Assert.Equal("inactive", stored.Status.code);
        }

        [Fact]
        public void DuplicateOnlyTheDatabaseKnowsComesBackAsIdentifierMustBeUnique()
        {
            // Loading the cache before the direct insert leaves the new row in the database only,
            // so the duplicate check must reach the database for the creation to fail.
            DTOCache.LoadCache();
            string id = TestDatabase.NewId("domain");
            TestDatabase.Execute("INSERT INTO \"DOMAIN\" (\"IDENTIFIER\") VALUES ($1)", id);

            FaultException<IdentifierMustBeUnique> fault = Assert.Throws<FaultException<IdentifierMustBeUnique>>(
                () => metadata.CreateDomain(new Domain { Identifier = id, Name = "Twice" }));
            Assert.Equal(id, fault.Detail.Identifier);
        }

        [Fact]
        public void UnknownDomainsAreRefused()
        {
            // The identifier is fresh and was never created, so both retrieval and update have
            // nothing to find.
            string id = TestDatabase.NewId("domain");
            Assert.Throws<FaultException<DomainIdentifierDoesNotExist>>(() => metadata.RetrieveDomainDefinition(id));
            Assert.Throws<FaultException<DomainIdentifierDoesNotExist>>(() => metadata.UpdateDomainDefinition(new Domain { Identifier = id }));
        }

        [Fact]
        public void EnabledTracingWritesEntryAndExitLines()
        {
            StringWriter writer = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            // IWTrace reads EIS_TRACE on each call, so setting it here takes effect at once. The
            // finally block clears it and removes the listener, so other tests write no trace.
            Environment.SetEnvironmentVariable("EIS_TRACE", "true");
            try
            {
                // The null argument makes the call fail, yet the assertions below still expect
                // both lines, so the exit line is written on the failing path too.
                Assert.Throws<FaultException<NullMethodeParameterOrNoValueStored>>(() => metadata.RetrieveDomainDefinition(null));
            }
            finally
            {
                Environment.SetEnvironmentVariable("EIS_TRACE", null);
                Trace.Listeners.Remove(listener);
            }
            // Flushes the listener so that everything written reaches the StringWriter before it
            // is read.
            listener.Flush();

            string method = typeof(ServiceMetadataManagementImpl).FullName + ".RetrieveDomainDefinition";
            Assert.Contains(" Entry " + method, writer.ToString());
            // The dots in the method name are escaped for the regex, and the duration is matched
            // as digits and dots inside parentheses followed by ms.
            Assert.Matches(" Exit " + method.Replace(".", "\\.") + " \\([0-9.]+ ms\\)", writer.ToString());
        }
    }
}
