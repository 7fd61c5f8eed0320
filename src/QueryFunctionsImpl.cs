/*
 * Answers read-only queries about entities, domains, entity types, classifiers and traits,
 * returning service contract objects and reporting failures as typed WCF faults. Link and conflict
 * queries pack the request into a one-row parameter table, with the domain list serialized to XML
 * by CreateDomainXML, and hand it to EisDAL.GetData. Database errors arrive as a SqlException
 * whose State is mapped to a fault type. Metadata queries read the shared DTOCache tables through
 * DataTable.Select filters whose values pass through EscapeFilterValue; the classifier and trait
 * queries throw a fault when the cache is not loaded, while ListSupportedDomains falls back to the
 * database. Each method traces its entry and logs its exit in a finally block, so the exit is
 * recorded even when a fault is thrown.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Xml;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.ServiceModel;

using MinoTia.HL7.ITS.Extension.EIS;
using MinoTia.Tracing;
using MinoTia.EIS.Cache;
using MinoTia.EIS.FaultContracts;
using MinoTia.EIS.DAL;
using MinoTia.EIS.DTOGenericService;
using MinoTia.EIS.DTOGenericService.QueryFunctions;

#endregion

namespace MinoTia.EIS.ServiceGenericImplementation
{
    /// <summary>
    /// Holds no instance state; all shared data comes from the static DTOCache members and from the
    /// results of EisDAL.GetData.
    /// </summary>
    public class QueryFunctionsImpl
    {
        #region Methods

        #region List Linked Entities

        /// <summary>
        /// Returns the entities linked to one entity by the given link type, mapping database rows
        /// to Entity objects that carry only identifier, domain and entity type. When the cache is
        /// loaded, the domain and entity type are checked in memory first, so unknown values fail
        /// before any database call; otherwise the same faults come from the database through
        /// SqlException.State. A null or empty domain list is sent to the database as a null
        /// parameter.
        /// </summary>
        public List<MinoTia.HL7.ITS.Extension.EIS.Entity> ListLinkedEntities(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, List<string> domainIdentifiers, string linkType)
        {
            // The entry time is kept so the finally block can pass both times to IWTrace.Exit.
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry);}
            try
            {
                #region PerformCacheValidation
                try
                {
                    // Skipped when the cache is not loaded, because PerformCacheValidation reads
                    // the cached tables directly; the database then reports the same conditions.
                    if (DTOCache.IsLoaded)
                    {
                        PerformCacheValidation(domainIdentifier, entityTypeIdentifier);    
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
                #endregion
                #region Query Database
                DTOLinkedEntities dto;
                DTOLinkedEntitiesParam param = new DTOLinkedEntitiesParam();
                // One parameter row holds the domain, entity type, entity, domain list as XML
                // (null when there are none) and the link type, such as "LINK" or "CONFLICT" from
                // the overloads.
                param.PARAMETERS.AddPARAMETERSRow(domainIdentifier, entityTypeIdentifier, entityIdentifier, CreateDomainXML(domainIdentifiers), linkType);
                try
                {
                    dto = EisDAL.GetData<DTOLinkedEntities, DTOLinkedEntitiesParam>(param);
                }
                catch (SqlException se)
                {
                    // these are named Exceptions persisted in DB. Don't change the Ids!
                    EIS_ERROR_CODE dbCode = (EIS_ERROR_CODE)se.State;
                    // State carries the error code raised by the database. Each known code becomes
                    // its typed fault, using the caller's arguments where the fault names them and
                    // the server message for entity identifier errors; any other state becomes
                    // UnexpectedError.
                    switch (dbCode)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(new EntityIdentifierDoesNotExist(se.Message));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(new EntityIdentifierNotAssignedToEntityTypeOnDomain(domainIdentifier, entityTypeIdentifier, se.Message));
                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(se.Message));
                    }
                }
                catch (Exception e)
                {
                    // Reached only for non-SQL exceptions. A fault thrown inside the SqlException
                    // handler above is not caught by this sibling handler, so the typed faults
                    // pass through unchanged.
                    throw new FaultException<UnexpectedError>(new UnexpectedError(e.Message));
                }
                #endregion
                #region Mounting result
                List<MinoTia.HL7.ITS.Extension.EIS.Entity> entities = new List<HL7.ITS.Extension.EIS.Entity>();

                // Builds one Entity per ENTITY_LINK row, in row order; an empty table gives an
                // empty list, not null.
                for (int i = 0; i < dto.ENTITY_LINK.Count; i++)
                {
                    MinoTia.EIS.DTOGenericService.QueryFunctions.DTOLinkedEntities.ENTITY_LINKRow item = (MinoTia.EIS.DTOGenericService.QueryFunctions.DTOLinkedEntities.ENTITY_LINKRow)dto.ENTITY_LINK.Rows[i];

                    MinoTia.HL7.ITS.Extension.EIS.Entity entity = new MinoTia.HL7.ITS.Extension.EIS.Entity();
                    entity.Identifier = item.ENTITY_IDENTIFIER;
                    entity.DomainIdentifier = item.DOMAIN_IDENTIFIER;
                    entity.EntityTypeIdentifier = item.ENTITY_TYPE_IDENTIFIER;
                    // This query does not load status or traits, so both are left null.
                    entity.Status = null;
                    entity.TraitList = null;

                    entities.Add(entity);
                }
                #endregion

                return entities;
            }
            finally
            {
                // Runs on return and on any thrown fault, so every traced entry has a matching
                // exit.
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
        }

        /// <summary>
        /// Defaults the link type to "LINK". The nested call means tracing logs this request twice,
        /// once here and once in the five-argument overload.
        /// </summary>
        public List<MinoTia.HL7.ITS.Extension.EIS.Entity> ListLinkedEntities(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, List<string> domainIdentifiers)
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry);}
            try
            {
                return ListLinkedEntities(domainIdentifier, entityTypeIdentifier, entityIdentifier, domainIdentifiers, "LINK");
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
        }

        #endregion
        #region List Conflicting Entities

        /// <summary>
        /// Runs the same query as ListLinkedEntities with link type "CONFLICT", so it shares that
        /// method's validation, fault mapping and result shape.
        /// </summary>
        public List<MinoTia.HL7.ITS.Extension.EIS.Entity> ListConflictingEntities(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, List<string> domainIdentifiers)
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry); }
            try
            {
                return ListLinkedEntities(domainIdentifier, entityTypeIdentifier, entityIdentifier, domainIdentifiers, "CONFLICT");
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
            
        }

        #endregion
        #region List Conflicts

        /// <summary>
        /// Lists all conflict pairs for an entity type across the given domains; each key is one
        /// entity and its value is the entity it conflicts with. No cache validation runs here, so
        /// an unknown entity type is reported only through the database error state.
        /// </summary>
        public Dictionary<MinoTia.HL7.ITS.Extension.EIS.Entity, MinoTia.HL7.ITS.Extension.EIS.Entity> ListConflicts(List<string> domainIdentifiers, string entityTypeIdentifier)
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry); }
            
            try
            {
                #region Query Database
                DTOConflictingEntities dto;
                DTOLinkedEntitiesParam param = new DTOLinkedEntitiesParam();
                // Reuses the linked-entities parameter table with the domain and entity slots set
                // to null, so the query is not tied to a single entity; only the result type
                // differs, since DTOConflictingEntities rows also carry the linked side.
                param.PARAMETERS.AddPARAMETERSRow(null, entityTypeIdentifier, null, CreateDomainXML(domainIdentifiers), "CONFLICT");

                try
                {
                    dto = EisDAL.GetData<DTOConflictingEntities, DTOLinkedEntitiesParam>(param);
                }
                catch (SqlException se)
                {
                    // these are named Exceptions persisted in DB. Don't change the Ids!
                    EIS_ERROR_CODE dbCode = (EIS_ERROR_CODE)se.State;
                    // Only two database codes are mapped here; any other state, including the
                    // domain codes that ListLinkedEntities maps, becomes UnexpectedError.
                    switch (dbCode)
                    {
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(new EntityIdentifierDoesNotExist(se.Message));
                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(se.Message));
                    }
                }
                catch (Exception e)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(e.Message));
                }

                #endregion
                #region Mounting result
                Dictionary<MinoTia.HL7.ITS.Extension.EIS.Entity, MinoTia.HL7.ITS.Extension.EIS.Entity> conflicts = new Dictionary<HL7.ITS.Extension.EIS.Entity, HL7.ITS.Extension.EIS.Entity>();

                // Each row yields two new Entity objects: the row's own columns form the key and
                // the LINKED_ columns form the value.
                for (int i = 0; i < dto.ENTITY_LINK.Count; i++)
                {
                    MinoTia.EIS.DTOGenericService.QueryFunctions.DTOConflictingEntities.ENTITY_LINKRow item = (MinoTia.EIS.DTOGenericService.QueryFunctions.DTOConflictingEntities.ENTITY_LINKRow)dto.ENTITY_LINK.Rows[i];

                    MinoTia.HL7.ITS.Extension.EIS.Entity entity = new MinoTia.HL7.ITS.Extension.EIS.Entity();
                    entity.Identifier = item.ENTITY_IDENTIFIER;
                    entity.DomainIdentifier = item.DOMAIN_IDENTIFIER;
                    entity.EntityTypeIdentifier = item.ENTITY_TYPE_IDENTIFIER;
                    entity.Status = null;
                    entity.TraitList = null;

                    MinoTia.HL7.ITS.Extension.EIS.Entity conflictEntity = new HL7.ITS.Extension.EIS.Entity();
                    conflictEntity.Identifier = item.LINKED_ENTITY_IDENTIFIER;
                    conflictEntity.DomainIdentifier = item.LINKED_DOMAIN_IDENTIFIER;
                    conflictEntity.EntityTypeIdentifier = item.LINKED_ENTITY_TYPE_IDENTIFIER;
                    conflictEntity.Status = null;
                    conflictEntity.TraitList = null;

                    // Dictionary.Add throws ArgumentException when a key equal to one already
                    // present is added; that exception is raised outside the inner try and so is
                    // not turned into a fault.
                    conflicts.Add(entity, conflictEntity);
                }
                #endregion

                return conflicts;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
        }

        #endregion

        /// <summary>
        /// Lists every domain with its entity types, read from the cache when it is loaded and from
        /// the database otherwise; both paths build the same SupportDomain shape.
        /// </summary>
        public List<SupportDomain> ListSupportedDomains()
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry); }
            try
            {
                List<SupportDomain> supportDomainList = new List<SupportDomain>();

                // The cached path joins three cached tables: domain to ENTITY_TYPE_ON_DOMAIN, then
                // to ENTITY_TYPE, then to ENTITY_TYPE_CLASSIFIER.
                if (DTOCache.IsLoaded)
                {
                    for (int i = 0; i < DTOCache.DomainDS.DOMAIN.Count; i++)
                    {
                        DTODomain.DOMAINRow domainRow = (DTODomain.DOMAINRow)DTOCache.DomainDS.DOMAIN.Rows[i];
                        
                        SupportDomain sd = new SupportDomain();
                        sd.domain.Identifier = domainRow.IDENTIFIER;
                        sd.domain.Name = domainRow.NAME;
                        sd.domain.Description = domainRow.DESCRIPTION;
                        sd.domain.Status = new HL7.ITS.CE();
                        sd.domain.Status.code = domainRow.STATUS_CODE;
                        sd.domain.Status.codeSystem = domainRow.STATUS_CODE_SYSTEM;
                        sd.domain.Status.codeSystemName = domainRow.STATUS_CODE_SYSTEM_NAME;
                        sd.domain.Status.displayName = domainRow.STATUS_DISPLAY_NAME;

                        // Finds all entity types assigned to this domain; a domain with no
                        // assignments still appears, with an empty entity type list.
                        DataRow[] entityTypeOnDomainRows = DTOCache.EntityTypeDS.ENTITY_TYPE_ON_DOMAIN.Select("DOMAIN_IDENTIFIER = '" + EscapeFilterValue(domainRow.IDENTIFIER) + "'");
                        foreach (DataRow rowETOD in entityTypeOnDomainRows)
                        {
                            DataRow[] entityTypeRows = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(((DTOEntityType.ENTITY_TYPE_ON_DOMAINRow)rowETOD).ENTITY_TYPE_IDENTIFIER) + "'");
                            // An assignment whose entity type is missing from ENTITY_TYPE is
                            // skipped; when several rows match, only the first is used.
                            if (entityTypeRows.Length > 0)
                            {
                                AssociatedEntityType ae = new AssociatedEntityType();
                                DTOEntityType.ENTITY_TYPERow entityTypeRow = (DTOEntityType.ENTITY_TYPERow)entityTypeRows[0];
                                ae.EntityTypeIdentifier = entityTypeRow.IDENTIFIER;
                                ae.EntityTypeName = entityTypeRow.NAME;

                                DataRow[] entityTypeClassifierRows = DTOCache.EntityTypeClassifierDS.ENTITY_TYPE_CLASSIFIER.Select("IDENTIFIER = '" + EscapeFilterValue(entityTypeRow.ENTITY_TYPE_CLASSIFIER_IDENTIFIER) + "'");
                                // If the classifier is not cached, the entity type is still added
                                // with its classifier fields left unset.
                                if (entityTypeClassifierRows.Length > 0)
                                {
                                    DTOEntityTypeClassifier.ENTITY_TYPE_CLASSIFIERRow entityTypeClassifierRow = (DTOEntityTypeClassifier.ENTITY_TYPE_CLASSIFIERRow)entityTypeClassifierRows[0];
                                    ae.ClassifierIdentifier = entityTypeClassifierRow.IDENTIFIER;
                                    ae.ClassifierName = entityTypeClassifierRow.NAME;
                                }
                                
                                sd.EntityTypeList.Add(ae);
                            }
                        }

                        supportDomainList.Add(sd);
                    }
                }
                else
                {
                    // On the uncached path the data layer takes an empty DataSet as its parameter
                    // and returns domains and entity types together, with each entity type row
                    // already carrying its domain and its classifier name.
                    DataSet ds = new DataSet();
                    DTOGetSupportedDomains dtoGetSupportedDomains;
                    try
                    {
                        // Any failure, SQL or not, becomes UnexpectedError here; this path maps no
                        // database error states.
                        dtoGetSupportedDomains = EisDAL.GetData<DTOGetSupportedDomains, DataSet>(ds);
                    }
                    catch (Exception e)
                    {
                        throw new FaultException<UnexpectedError>(new UnexpectedError(e.Message));
                    }

                    for (int i = 0; i < dtoGetSupportedDomains.DOMAIN.Count; i++)
                    {
                        DTOGetSupportedDomains.DOMAINRow domainRow = (DTOGetSupportedDomains.DOMAINRow)dtoGetSupportedDomains.DOMAIN.Rows[i];

                        SupportDomain sd = new SupportDomain();
                        sd.domain.Identifier = domainRow.IDENTIFIER;
                        sd.domain.Name = domainRow.NAME;
                        sd.domain.Description = domainRow.DESCRIPTION;
                        sd.domain.Status = new HL7.ITS.CE();
                        sd.domain.Status.code = domainRow.STATUS_CODE;
                        sd.domain.Status.codeSystem = domainRow.STATUS_CODE_SYSTEM;
                        sd.domain.Status.codeSystemName = domainRow.STATUS_CODE_SYSTEM_NAME;
                        sd.domain.Status.displayName = domainRow.STATUS_DISPLAY_NAME;

                        // Picks this domain's entity types by the DOMAIN_IDENTIFIER column of the
                        // returned ENTITY_TYPE table, so no further lookups are needed.
                        DataRow[] entityTypeRows = dtoGetSupportedDomains.ENTITY_TYPE.Select("DOMAIN_IDENTIFIER = '" + EscapeFilterValue(domainRow.IDENTIFIER) + "'");
                        foreach (DataRow rowET in entityTypeRows)
                        {
                            MinoTia.EIS.DTOGenericService.QueryFunctions.DTOGetSupportedDomains.ENTITY_TYPERow entityTypeRow = (MinoTia.EIS.DTOGenericService.QueryFunctions.DTOGetSupportedDomains.ENTITY_TYPERow)rowET;

                            AssociatedEntityType ae = new AssociatedEntityType();
                            ae.ClassifierIdentifier = entityTypeRow.ENTITY_TYPE_CLASSIFIER_IDENTIFIER;
                            ae.ClassifierName = entityTypeRow.ENTITY_TYPE_CLASSIFIER_NAME;
                            ae.EntityTypeIdentifier = entityTypeRow.ENTITY_TYPE_IDENTIFIER;
                            ae.EntityTypeName = entityTypeRow.ENTITY_TYPE_NAME;

                            sd.EntityTypeList.Add(ae);
                        }

                        supportDomainList.Add(sd);
                    }
                }
                return supportDomainList;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
        }

        /// <summary>
        /// Describes entity type classifiers with their entity types and each type's domains, using
        /// only the cache. A null or empty list returns every cached classifier; otherwise
        /// classifiers come back in the order requested, and a repeated identifier is returned
        /// again.
        /// </summary>
        public List<SupportedEntityClassifier> ListSupportedEntityTypesClassifiers(List<string> listOfEntitiesTypesClassifier)
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry); }
            try
            {
                List<SupportedEntityClassifier> listSupportedEntityClassifierReturn = new List<SupportedEntityClassifier>();

                // Checked before the list is read, so an unloaded cache fails even for an empty
                // request.
                if (!DTOCache.IsLoaded)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError("Cache is not loaded"));
                }

                if (listOfEntitiesTypesClassifier != null && listOfEntitiesTypesClassifier.Count > 0)
                {
                    foreach (string entityClassifierIdentifier in listOfEntitiesTypesClassifier)
                    {
                        DataRow[] etCRs = DTOCache.EntityTypeClassifierDS.ENTITY_TYPE_CLASSIFIER.Select("IDENTIFIER = '" + EscapeFilterValue(entityClassifierIdentifier) + "'");
                        // The first unknown identifier aborts the whole call with a fault and
                        // discards any entries already built. For ["C1","X"] with X not cached, C1
                        // is built and then the fault for X is thrown.
                        if (etCRs.Length == 0)
                        {
                            throw new FaultException<EntityTypeClassifierIdentifierDoesNotExist>(new EntityTypeClassifierIdentifierDoesNotExist(entityClassifierIdentifier));
                        }
                        
                        listSupportedEntityClassifierReturn.Add(GetSupportedEntityClassifier((DTOEntityTypeClassifier.ENTITY_TYPE_CLASSIFIERRow)etCRs[0]));
                    }
                }
                else
                {
                    // Enumerates the cached classifier table in its row order.
                    foreach (DataRow etCR in DTOCache.EntityTypeClassifierDS.ENTITY_TYPE_CLASSIFIER.Rows)
                    {
                        listSupportedEntityClassifierReturn.Add(GetSupportedEntityClassifier((DTOEntityTypeClassifier.ENTITY_TYPE_CLASSIFIERRow)etCR));
                    }
                }

                return listSupportedEntityClassifierReturn;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
            
        }

        /// <summary>
        /// Describes traits with their data type and the entity types they are assigned to, from
        /// the cache alone. It follows the same rules as ListSupportedEntityTypesClassifiers: a
        /// null or empty list means all traits, an unknown identifier raises a fault, and an
        /// unloaded cache gives UnexpectedError.
        /// </summary>
        public List<SupportedTrait> ListTraitDefinitions(List<string> listOfTraitsIdentifiers)
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry); }
            try
            {
                List<SupportedTrait> listSupportedTraitReturn = new List<SupportedTrait>();

                if (!DTOCache.IsLoaded)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError("Cache is not loaded"));
                }

                if (listOfTraitsIdentifiers != null && listOfTraitsIdentifiers.Count > 0)
                {
                    foreach (string traitIdentifier in listOfTraitsIdentifiers)
                    {
                        DataRow[] tRs;
                        tRs = DTOCache.TraitDS.TRAIT.Select("IDENTIFIER = '" + EscapeFilterValue(traitIdentifier) + "'");
                        if (tRs.Length == 0)
                        {
                            throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(traitIdentifier));
                        }
                        listSupportedTraitReturn.Add(GetSupportedTrait((DTOTrait.TRAITRow)tRs[0]));
                    }
                }
                else
                {
                    foreach (DataRow tR in DTOCache.TraitDS.TRAIT.Rows)
                    {
                        listSupportedTraitReturn.Add(GetSupportedTrait((DTOTrait.TRAITRow)tR));
                    }
                }

                return listSupportedTraitReturn;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
            
        }

        #endregion

        #region Auxiliary Methods

        #region PerformCacheValidation

        /// <summary>
        /// Checks a domain and entity type against the cache and throws the first fault that
        /// applies, in this order: unknown domain, unknown entity type, then entity type not
        /// assigned to the domain. A null argument skips its own check and the pair check, so
        /// passing both as null checks nothing. DTOCache must be loaded, which ListLinkedEntities
        /// ensures before calling.
        /// </summary>
        private void PerformCacheValidation(string domainIdentifier, string entityTypeIdentifier)
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry); }
            try
            {
                if (domainIdentifier != null)
                {
                    if (DTOCache.DomainDS.DOMAIN.Select("IDENTIFIER = '" + EscapeFilterValue(domainIdentifier) + "'").Length == 0)
                    {
                        throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domainIdentifier));
                    }
                }

                if (entityTypeIdentifier != null)
                {
                    if (DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "'").Length == 0)
                    {
                        throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                    }
                }

                // Runs only after both identifiers are known to exist, so a failure here means
                // only the assignment is missing.
                if (domainIdentifier != null && entityTypeIdentifier != null)
                {
                    if (DTOCache.EntityTypeDS.ENTITY_TYPE_ON_DOMAIN.Select("ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "' AND DOMAIN_IDENTIFIER = '" + EscapeFilterValue(domainIdentifier) + "'").Length == 0)
                    {
                        throw new FaultException<EntityTypeNotAssignedToDomain>(new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
        }

        #endregion
        #region PerformTraitsValidation

        /// <summary>
        /// Checks each trait identifier in list order: the trait must exist in TRAIT and have at
        /// least one TRAIT_ASSIGNMENT row, restricted to the entity type when one is given. The
        /// domain identifier is not part of either filter and is passed only into the fault.
        /// </summary>
        private void PerformTraitsValidation(string domainIdentifier, string entityTypeIdentifier, List<string> traitIdentifiers)
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry); }
            try
            {
                foreach (string traitIdentifier in traitIdentifiers)
                {
                    if (DTOCache.TraitDS.TRAIT.Select("IDENTIFIER = '" + EscapeFilterValue(traitIdentifier) + "'").Length == 0)
                    {
                        throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(traitIdentifier));
                    }
                    string filter = "TRAIT_IDENTIFIER = '" + EscapeFilterValue(traitIdentifier) + "'";
                    // With a null entity type, any assignment of the trait satisfies the check.
                    // For example, trait T assigned only to type A passes when the type is null
                    // but fails for type B.
                    if (entityTypeIdentifier != null)
                    {
                        filter = filter + " AND ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "'";
                    }
                    if (DTOCache.TraitAssignmentDS.TRAIT_ASSIGNMENT.Select(filter).Length == 0)
                    {
                        throw new FaultException<TraitNotAssignedToEntityTypeOnDomain>(new TraitNotAssignedToEntityTypeOnDomain(domainIdentifier, entityTypeIdentifier, traitIdentifier));
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
        }

        #endregion
        #region GetSupportEntityClassifier

        /// <summary>
        /// Maps one cached classifier row to a SupportedEntityClassifier, adding each entity type
        /// that has this classifier and, for each type, the domains it is assigned to.
        /// </summary>
        private SupportedEntityClassifier GetSupportedEntityClassifier(DTOEntityTypeClassifier.ENTITY_TYPE_CLASSIFIERRow etcRow)
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry); }
            try
            {
                SupportedEntityClassifier sec = new SupportedEntityClassifier();

                sec.Identifier = etcRow.IDENTIFIER;
                sec.Name = etcRow.NAME;
                sec.Description = etcRow.DESCRIPTION;
                sec.Status.code = etcRow.STATUS_CODE;
                sec.Status.codeSystem = etcRow.STATUS_CODE_SYSTEM;
                sec.Status.codeSystemName = etcRow.STATUS_CODE_SYSTEM_NAME;
                sec.Status.displayName = etcRow.STATUS_DISPLAY_NAME;

                // Finds all entity types whose classifier column matches; a classifier with none
                // gets an empty list.
                DataRow[] etRs = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("ENTITY_TYPE_CLASSIFIER_IDENTIFIER = '" + EscapeFilterValue(etcRow.IDENTIFIER) + "'");
                foreach (DataRow etR in etRs)
                {
                    SupportedEntityType set = new SupportedEntityType();
                    DTOEntityType.ENTITY_TYPERow etRow = (DTOEntityType.ENTITY_TYPERow)etR;

                    set.Identifier = etRow.IDENTIFIER;
                    set.Name = etRow.NAME;
                    set.Description = etRow.DESCRIPTION;
                    set.Status.code = etRow.STATUS_CODE;
                    set.Status.codeSystem = etRow.STATUS_CODE_SYSTEM;
                    set.Status.codeSystemName = etRow.STATUS_CODE_SYSTEM_NAME;
                    set.Status.displayName = etRow.STATUS_DISPLAY_NAME;

                    DataRow[] domainRs = DTOCache.EntityTypeDS.ENTITY_TYPE_ON_DOMAIN.Select("ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(etRow.IDENTIFIER) + "'");
                    foreach (DataRow domainR in domainRs)
                    {
                        DataRow[] ers = DTOCache.DomainDS.DOMAIN.Select("IDENTIFIER = '" + EscapeFilterValue(((DTOEntityType.ENTITY_TYPE_ON_DOMAINRow)domainR).DOMAIN_IDENTIFIER) + "'");
                        // Assignments that point to a domain absent from the cached DOMAIN table
                        // are skipped.
                        if (ers.Length > 0)
                        {
                            DTODomain.DOMAINRow domainRow = (DTODomain.DOMAINRow)ers[0];
                            AssociatedDomain ad = new AssociatedDomain();
                            ad.Identifier = domainRow.IDENTIFIER;
                            ad.Name = domainRow.NAME;
                            set.AssociatedDomains.Add(ad);
                        }
                    }
                    sec.SupportedEntityTypes.Add(set);
                }
                return sec;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
        }

        #endregion
        #region GetSupportedTrait

        /// <summary>
        /// Maps a cached trait row, copying its status and data type codes, and adds one entry for
        /// each TRAIT_ASSIGNMENT row of the trait.
        /// </summary>
        private SupportedTrait GetSupportedTrait(DTOTrait.TRAITRow traitRow)
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry); }
            try
            {
                SupportedTrait st = new SupportedTrait();
                st.trait.Identifier = traitRow.IDENTIFIER;
                st.trait.Name = traitRow.NAME;
                st.trait.Description = traitRow.DESCRIPTION;
                st.trait.Status.code = traitRow.STATUS_CODE;
                st.trait.Status.codeSystem = traitRow.STATUS_CODE_SYSTEM;
                st.trait.Status.codeSystemName = traitRow.STATUS_CODE_SYSTEM_NAME;
                st.trait.Status.displayName = traitRow.STATUS_DISPLAY_NAME;
                st.trait.DataType.code = traitRow.DATA_TYPE_CODE;
                st.trait.DataType.codeSystem = traitRow.DATA_TYPE_CODE_SYSTEM;
                st.trait.DataType.codeSystemName = traitRow.DATA_TYPE_CODE_SYSTEM_NAME;
                st.trait.DataType.displayName = traitRow.DATA_TYPE_DISPLAY_NAME;

                // Adds one entry per assignment row, so if the same entity type appears in several
                // assignment rows, it is listed several times.
                DataRow[] taRs = DTOCache.TraitAssignmentDS.TRAIT_ASSIGNMENT.Select("TRAIT_IDENTIFIER = '" + EscapeFilterValue(traitRow.IDENTIFIER) + "'");
                foreach (DataRow taR in taRs)
                {
                    AssignedEntityTypeAndDomain aetd = new AssignedEntityTypeAndDomain();
                    aetd.EntityTypeIdentifier = ((DTOTraitAssignment.TRAIT_ASSIGNMENTRow)taR).ENTITY_TYPE_IDENTIFIER;
                    DataRow[] etRs = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(((DTOTraitAssignment.TRAIT_ASSIGNMENTRow)taR).ENTITY_TYPE_IDENTIFIER) + "'");
                    // The entity type name is filled only when the type is cached; otherwise the
                    // entry keeps just the identifier.
                    if (etRs.Length > 0)
                    {
                        aetd.EntityTypeName = (string)etRs[0]["NAME"];
                    }
                    st.AssignedEntityTypes.Add(aetd);
                }

                return st;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
        }

        #endregion

        #region CreateDomainXML

        /// <summary>
        /// Serializes the domain list for the database as a ROOT element with one DOMAIN child per
        /// identifier, each identifier held in a DOMAIN_IDENTIFIER attribute. For ["D1","D2"] the
        /// output holds ROOT with two DOMAIN elements, D1 then D2, in list order.
        /// </summary>
        private string CreateDomainXML(List<string> domainIdentifiers)
        {
            DateTime entry = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodBase.GetCurrentMethod(), entry); }
            try
            {
                // A null list and an empty list both give null, which callers place in the
                // parameter row as the domain list.
                if (domainIdentifiers == null || domainIdentifiers.Count == 0)
                {
                    return null;
                }

                XmlDocument xmlDoc = new XmlDocument();

                XmlNode rootNode = xmlDoc.CreateElement("ROOT");
                xmlDoc.AppendChild(rootNode);

                foreach (string d in domainIdentifiers)
                {
                    XmlNode node = xmlDoc.CreateElement("DOMAIN");
                    // XmlDocument escapes attribute values when it saves, so identifiers
                    // containing quotes or ampersands still produce well-formed XML.
                    XmlAttribute id = xmlDoc.CreateAttribute("DOMAIN_IDENTIFIER");
                    id.Value = d;
                    node.Attributes.SetNamedItem(id);
                    rootNode.AppendChild(node);
                }
                // Saving through a StringWriter yields the whole document as one string for the
                // parameter row.
                StringBuilder strBuilder = new StringBuilder("");
                StringWriter strWriter = new StringWriter(strBuilder);
                xmlDoc.Save(strWriter);

                return strWriter.ToString();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, entry); }
            }
        }

        #endregion
        #region EscapeFilterValue

        /// <summary>
        /// Prepares a value for a single-quoted literal in a DataTable.Select filter by doubling
        /// each quote. For example, ab'c becomes ab''c, so the filter reads IDENTIFIER = 'ab''c'
        /// and matches the original value.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            // Null stays null; when concatenated into a filter it becomes an empty string, so the
            // filter compares with ''.
            return value == null ? null : value.Replace("'", "''");
        }

        #endregion

        #endregion
    }
}
