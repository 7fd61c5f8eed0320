/*
 * Turns entity service calls into changes in the EIS database and turns database errors into typed
 * WCF faults. Every public method follows the same path. It writes an entry trace, then checks the
 * domain and entity type against DTOCache through PerformCacheValidation when the cache is loaded.
 * It then fills a typed DataSet or parameter table, hands it to EisDAL, and maps the State of any
 * SqlException onto a FaultException type. Trait values are converted from HL7 data types into
 * typed columns by SetTraitValueRow, which looks up each trait's data type code in the cached
 * trait table. The exit trace runs in a finally block, so it also fires when a fault is thrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using MinoTia.EIS.Cache;
using MinoTia.EIS.DAL;
using MinoTia.EIS.DTOGenericService;
using MinoTia.EIS.DTOGenericService.EntityManagement;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;
using MinoTia.Tracing;
using System.ServiceModel;
using MinoTia.HL7.ITS;

namespace MinoTia.EIS.ServiceGenericImplementation
{
    /// <summary>
    /// Has no fields: every method works only on its arguments and on the static DTOCache, EisDAL
    /// and IWTrace members. Callers receive one of a fixed set of FaultException&lt;T&gt; types,
    /// and UnexpectedError is the catch-all that carries the message of the underlying exception.
    /// </summary>
    public class EntityManagementImpl
    {
        /// <summary>
        /// Inserts one ENTITY row plus one TRAIT_VALUE row per trait, all in a single DTOEntity
        /// DataSet. It returns the caller's own entity.Identifier, not a value read back from the
        /// database. A null entity or a null TraitList gives NullMethodeParameterOrNoValueStored
        /// before anything else runs. An empty TraitList is not rejected here and yields a DataSet
        /// holding the ENTITY row with no trait rows.
        /// </summary>
        public string CreateEntity(Entity entity)
        {
            // The start time is taken once and passed to both the entry and the exit trace, so the
            // exit trace receives both ends of the call.
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                // This check sits inside the try, so the finally still writes the exit trace when
                // the fault is thrown.
                if (entity == null || entity.TraitList == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>
                        (new NullMethodeParameterOrNoValueStored("entity"));
                }

                try
                {
                    // The cache check only runs once the cache is loaded. Before that, the same
                    // three conditions (unknown domain, unknown entity type, type not on the
                    // domain) can only come back from the database as SqlException states, which
                    // the switch below maps to the same fault types.
                    if (DTOCache.IsLoaded)
                    {
                        PerformCacheValidation(entity.DomainIdentifier, entity.EntityTypeIdentifier);
                    }

                }
                catch (Exception ex)
                {
                    // Whatever PerformCacheValidation threw, normally one of its three
                    // FaultException types, leaves as the same exception object. Callers therefore
                    // see the typed fault rather than an UnexpectedError.
                    throw ex;
                }

                // The DataSet starts empty, and every row added below is still in the Added state
                // when it reaches EisDAL.UpdateData.
                DTOEntity dsEntity = new DTOEntity();

                DTOEntity.ENTITYRow drEntity = dsEntity.ENTITY.NewENTITYRow();

                drEntity.IDENTIFIER = entity.Identifier;
                // Status is read without a null check, so the caller must set it. Its four code
                // fields are copied flat into the ENTITY columns.
                drEntity.STATUS_CODE = entity.Status.code;
                drEntity.STATUS_CODE_SYSTEM = entity.Status.codeSystem;
                drEntity.STATUS_CODE_SYSTEM_NAME = entity.Status.codeSystemName;
                drEntity.STATUS_DISPLAY_NAME = entity.Status.displayName;
                drEntity.DOMAIN_IDENTIFIER = entity.DomainIdentifier;
                drEntity.ENTITY_TYPE_IDENTIFIER = entity.EntityTypeIdentifier;
                dsEntity.ENTITY.AddENTITYRow(drEntity);

                // Each trait row repeats the entity's identifier, domain and type, so every
                // TRAIT_VALUE row carries its owner's full key. Duplicate trait identifiers in the
                // list are not filtered here; the switch below maps the
                // ENTITY_TRAITLIST_DUPLICATES state to TraitListDuplicates.
                foreach (IdentifierValuePair pair in entity.TraitList)
                {
                    try
                    {
                        DTOEntity.TRAIT_VALUERow drTraitValue = dsEntity.TRAIT_VALUE.NewTRAIT_VALUERow();
                        drTraitValue.ENTITY_IDENTIFIER = entity.Identifier;
                        drTraitValue.DOMAIN_IDENTIFIER = entity.DomainIdentifier;
                        drTraitValue.ENTITY_TYPE_IDENTIFIER = entity.EntityTypeIdentifier;
                        drTraitValue.TRAIT_IDENTIFIER = pair.TraitIdentifier;

                        // Fills the one typed value column that matches the trait's cached data
                        // type. The row is only added to the table after this call returns.
                        SetTraitValueRow(pair, drTraitValue);

                        dsEntity.TRAIT_VALUE.AddTRAIT_VALUERow(drTraitValue);
                    }
                    catch (InvalidCastException)
                    {
                        // The InvalidCastException comes from SetTraitValueRow casting TraitValue
                        // to the HL7 type the trait expects. For example, an INT object sent for a
                        // trait cached as "ST" is reported with the INT object's runtime type
                        // name. TraitValue cannot be null here, because casting null never throws.
                        throw new FaultException<DataTypeUnknown>(
                            new DataTypeUnknown(pair.TraitValue.GetType().ToString()));
                    }
                    catch (Exception e)
                    {
                        // Any other failure while building the row becomes UnexpectedError with
                        // the original message. Examples are an unknown trait identifier, which
                        // indexes an empty Select result, or a value string that fails to parse.
                        throw new FaultException<UnexpectedError>(
                            new UnexpectedError(e.Message));
                    }
                }

                try
                {
                    // One UpdateData call carries the ENTITY row and all TRAIT_VALUE rows
                    // together.
                    EisDAL.UpdateData<DataSet>(dsEntity);
                }
                catch (SqlException e)
                {
                    // SqlException.State holds the state number of the database error. It is read
                    // as an EIS_ERROR_CODE, and the entity's own fields fill each fault. Any state
                    // not listed, including EIS_UNEXPECTED_ERROR, ends in UnexpectedError carrying
                    // the SQL message.
                    switch ((EIS_ERROR_CODE)e.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(entity.DomainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entity.EntityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(entity.DomainIdentifier, entity.EntityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_MUST_BE_UNIQUE_FOR_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierMustBeUniqueForEntityTypeOnDomain>(
                                new EntityIdentifierMustBeUniqueForEntityTypeOnDomain(
                                    entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(
                                new EntityIdentifierNotAssignedToEntityTypeOnDomain(
                                    entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier));
                        // The duplicate-trait and insufficient-trait faults carry no identifiers,
                        // so callers learn the kind of trait problem but not which trait caused
                        // it.
                        case EIS_ERROR_CODE.ENTITY_TRAITLIST_DUPLICATES:
                            throw new FaultException<TraitListDuplicates>(
                                new TraitListDuplicates());
                        case EIS_ERROR_CODE.INSUFFICIENT_TRAITS_FOR_ENTITY_CREATION:
                            throw new FaultException<InsufficientTraits>(
                                 new InsufficientTraits());
                        // Unlike the cast failure in the loop above, this database-side
                        // DATA_TYPE_UNKNOWN fault is built without a type name.
                        case EIS_ERROR_CODE.DATA_TYPE_UNKNOWN:
                            throw new FaultException<DataTypeUnknown>(
                                new DataTypeUnknown());
                        case EIS_ERROR_CODE.EIS_UNEXPECTED_ERROR:
                        default:
                            throw new FaultException<UnexpectedError>(
                                  new UnexpectedError(e.Message));
                    }
                }
                catch (Exception e)
                {
                    // Covers only non-SQL failures from UpdateData. The faults thrown inside the
                    // SqlException handler above are not caught here, because a catch clause never
                    // handles exceptions thrown by a sibling catch.
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError(e.Message));
                }
                // Reached only when UpdateData returned without throwing.
                return entity.Identifier;

            }
            finally
            {

                // Runs on success and on every fault, so each traced entry gets a matching exit.
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Marks an entity inactive by sending EisDAL.GetData one set-status parameter row. The row
        /// holds the status literal "terminated", the caller's occurrence time and the transaction
        /// id. The returned DTOEntitySetStatus is discarded: success means no SqlException was
        /// raised, and each failure comes back as a typed fault.
        /// </summary>
        public void InactivateEntity(string domainIdentifier,
                                       string entityTypeIdentifier,
                                       string entityIdentifier,
                                       DateTime occuringTime,
                                       string transactionId)
        {
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                try
                {
                    if (DTOCache.IsLoaded)
                    {
                        PerformCacheValidation(domainIdentifier, entityTypeIdentifier);
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // The parameter table gets exactly one row, with positional values in the order
                // entity, domain, type, status, time, transaction. ActivateEntity builds the same
                // row with "active" instead.
                DTOEntitySetStatusParam dtoParams = new DTOEntitySetStatusParam();
                dtoParams.PARAMETERS.AddPARAMETERSRow(entityIdentifier,
                                                    domainIdentifier,
                                                    entityTypeIdentifier,
                                                    "terminated",
                                                    occuringTime,
                                                    transactionId);
                try
                {
                    // The result is ignored; only the SqlException path is used.
                    EisDAL.GetData<DTOEntitySetStatus, DTOEntitySetStatusParam>(dtoParams);
                }
                catch (SqlException e)
                {
                    // Unlike CreateEntity, this mapping includes ENTITY_IDENTIFIER_DOES_NOT_EXIST.
                    // The ENTITY_IS_INACTIVE state becomes EntityIsInactive naming the requested
                    // entity.
                    switch ((EIS_ERROR_CODE)e.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(domainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(
                                new EntityIdentifierDoesNotExist(entityIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(
                                new EntityIdentifierNotAssignedToEntityTypeOnDomain(
                                    domainIdentifier, entityTypeIdentifier, entityIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IS_INACTIVE:
                            throw new FaultException<EntityIsInactive>(
                                new EntityIsInactive(entityIdentifier));
                        case EIS_ERROR_CODE.EIS_UNEXPECTED_ERROR:
                        default:
                            throw new FaultException<UnexpectedError>(
                                  new UnexpectedError(e.Message));
                    }
                }
                catch (Exception e)
                {
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError(e.Message));
                }
            }
            finally
            {

                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Mirrors InactivateEntity: same validation and the same parameter table, but with the
        /// status literal "active". ENTITY_IS_ACTIVE is mapped to EntityIsActive in place of the
        /// ENTITY_IS_INACTIVE case.
        /// </summary>
        public void ActivateEntity(string domainIdentifier,
                                      string entityTypeIdentifier,
                                      string entityIdentifier,
                                      DateTime occuringTime,
                                      string transactionId)
        {
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                try
                {
                    if (DTOCache.IsLoaded)
                    {
                        PerformCacheValidation(domainIdentifier, entityTypeIdentifier);
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // Same positional order as in InactivateEntity; the status literal is the only
                // difference between the two rows.
                DTOEntitySetStatusParam dtoParams = new DTOEntitySetStatusParam();
                dtoParams.PARAMETERS.AddPARAMETERSRow(entityIdentifier,
                                                    domainIdentifier,
                                                    entityTypeIdentifier,
                                                    "active",
                                                    occuringTime,
                                                    transactionId);
                try
                {
                    // The result is discarded, as in InactivateEntity.
                    EisDAL.GetData<DTOEntitySetStatus, DTOEntitySetStatusParam>(dtoParams);
                }
                catch (SqlException e)
                {
                    // The fault arguments come from the method parameters, so each fault names the
                    // identifiers the caller sent.
                    switch ((EIS_ERROR_CODE)e.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(domainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(
                                new EntityIdentifierDoesNotExist(entityIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(
                                new EntityIdentifierNotAssignedToEntityTypeOnDomain(
                                    domainIdentifier, entityTypeIdentifier, entityIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IS_ACTIVE:
                            throw new FaultException<EntityIsActive>(
                                new EntityIsActive(entityIdentifier));
                        case EIS_ERROR_CODE.EIS_UNEXPECTED_ERROR:
                        default:
                            throw new FaultException<UnexpectedError>(
                                  new UnexpectedError(e.Message));
                    }
                }
                catch (Exception e)
                {
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError(e.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Sends a MERGE request for a target entity and a deprecated entity that share one domain
        /// and entity type. InactivateRequest goes into the parameter row unchanged. Nothing is
        /// returned; errors come back as typed faults.
        /// </summary>
        public void MergeEntities(string domainIdentifier,
                                    string entityTypeIdentifier,
                                    string targetEntityIdentifier,
                                    string deprecatedEntityIdentifier,
                                    bool InactivateRequest)
        {
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                try
                {
                    // Only one domain and type pair is checked, because both entities are passed
                    // under the same pair.
                    if (DTOCache.IsLoaded)
                    {
                        PerformCacheValidation(domainIdentifier, entityTypeIdentifier);
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                DTOEntityMergeParam dtoParams = new DTOEntityMergeParam();
                // The operation is "MERGE" with the caller's InactivateRequest flag.
                // UndoMergeEntities sends "UNDOMERGE" with false and UnMergeEntities sends
                // "UNMERGE" with true, all through the same parameter table.
                dtoParams.PARAMETERS.AddPARAMETERSRow(targetEntityIdentifier,
                                                 deprecatedEntityIdentifier,
                                                 domainIdentifier,
                                                 entityTypeIdentifier,
                                                 "MERGE",
                                                InactivateRequest);
                try
                {
                    // The DTOEntityMerge result is discarded here. UndoMergeEntities and
                    // UnMergeEntities, by contrast, read an identifier from it.
                    EisDAL.GetData<DTOEntityMerge, DTOEntityMergeParam>(dtoParams);
                }
                catch (SqlException e)
                {
                    switch ((EIS_ERROR_CODE)e.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(domainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                        // Two entities are involved, so the parameters cannot say which one the
                        // database meant. The database message text is therefore put into the
                        // fault in place of an identifier.
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(
                                new EntityIdentifierDoesNotExist(e.Message));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(
                                new EntityIdentifierNotAssignedToEntityTypeOnDomain(
                                    domainIdentifier, entityTypeIdentifier, e.Message));
                        // ENTITY_IS_INACTIVE always names targetEntityIdentifier, never the
                        // deprecated identifier.
                        case EIS_ERROR_CODE.ENTITY_IS_INACTIVE:
                            throw new FaultException<EntityIsInactive>(
                                new EntityIsInactive(targetEntityIdentifier));
                        // LinkAlreadyExist carries both identifiers, in target then deprecated
                        // order.
                        case EIS_ERROR_CODE.LINK_ALREADY_EXIST:
                            throw new FaultException<LinkAlreadyExist>(
                                new LinkAlreadyExist(targetEntityIdentifier, deprecatedEntityIdentifier));
                        case EIS_ERROR_CODE.EIS_UNEXPECTED_ERROR:
                        default:
                            throw new FaultException<UnexpectedError>(
                                  new UnexpectedError(e.Message));
                    }
                }
                catch (Exception e)
                {
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError(e.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Sends an UNDOMERGE request for two entities with the flag set to false. It returns the
        /// identifier from the single ENTITY_MERGE row that comes back, or "" when that row's
        /// IDENTIFIER is DBNull. The first and second identifiers go into the same slots that
        /// MergeEntities uses for target and deprecated.
        /// </summary>
        public string UndoMergeEntities(string domainIdentifier,
                                        string entityTypeIdentifier,
                                        string firstEntityIdentifier,
                                        string secondEntityIdentifier)
        {
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                try
                {
                    if (DTOCache.IsLoaded)
                    {
                        PerformCacheValidation(domainIdentifier, entityTypeIdentifier);
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                DTOEntityMergeParam dtoParams = new DTOEntityMergeParam();
                dtoParams.PARAMETERS.AddPARAMETERSRow(firstEntityIdentifier,
                                                 secondEntityIdentifier,
                                                 domainIdentifier,
                                                 entityTypeIdentifier,
                                                 "UNDOMERGE",
                                                false);
                DTOEntityMerge dtoMerge;
                try
                {
                    // Unlike in MergeEntities, the result is kept, because the returned row
                    // carries the identifier.
                    dtoMerge = EisDAL.GetData<DTOEntityMerge, DTOEntityMergeParam>(dtoParams);
                }
                catch (SqlException e)
                {
                    switch ((EIS_ERROR_CODE)e.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(domainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(
                                new EntityIdentifierDoesNotExist(e.Message));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(
                                new EntityIdentifierNotAssignedToEntityTypeOnDomain(
                                    domainIdentifier, entityTypeIdentifier, e.Message));
                        // LINK_DOES_NOT_EXIST appears in the undo and unmerge mappings, where
                        // MergeEntities maps LINK_ALREADY_EXIST instead.
                        case EIS_ERROR_CODE.LINK_DOES_NOT_EXIST:
                            throw new FaultException<LinkDoesNotExist>(
                                new LinkDoesNotExist(firstEntityIdentifier, secondEntityIdentifier));
                        case EIS_ERROR_CODE.EIS_UNEXPECTED_ERROR:
                        default:
                            throw new FaultException<UnexpectedError>(
                                  new UnexpectedError(e.Message));
                    }
                }
                catch (Exception e)
                {
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError(e.Message));
                }
                // Exactly one row is required. Zero rows or two rows both give UnexpectedError
                // with a fixed message, since there would be no single identifier to return.
                if (dtoMerge.ENTITY_MERGE.Count != 1)
                {
                    throw new FaultException<UnexpectedError>(
                       new UnexpectedError("database error - unexpected error rows"));
                }
                // Indexing Rows[0] is guarded by the count check above; the cast gives typed
                // access to IDENTIFIER.
                DTOEntityMerge.ENTITY_MERGERow dr = (DTOEntityMerge.ENTITY_MERGERow)dtoMerge.ENTITY_MERGE.Rows[0];
                // The result starts as "" and is only replaced when IsIDENTIFIERNull is false. A
                // DBNull column therefore yields "" without being read through the typed property.
                String resultEntityIdentifier = "";
                if (!dr.IsIDENTIFIERNull()) resultEntityIdentifier = dr.IDENTIFIER;
                return resultEntityIdentifier;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }

        }

        /// <summary>
        /// Same flow as UndoMergeEntities, but with the operation "UNMERGE" and the flag set to
        /// true. The fault mapping and the single-row result rule are identical.
        /// </summary>
        public string UnMergeEntities(string domainIdentifier,
                                        string entityTypeIdentifier,
                                        string firstEntityIdentifier,
                                        string secondEntityIdentifier)
        {
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                try
                {
                    if (DTOCache.IsLoaded)
                    {
                        PerformCacheValidation(domainIdentifier, entityTypeIdentifier);
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                DTOEntityMergeParam dtoParams = new DTOEntityMergeParam();
                // Only the literal "UNMERGE" and the true flag differ from the parameter row in
                // UndoMergeEntities.
                dtoParams.PARAMETERS.AddPARAMETERSRow(firstEntityIdentifier,
                                                 secondEntityIdentifier,
                                                 domainIdentifier,
                                                 entityTypeIdentifier,
                                                 "UNMERGE",
                                                true);
                DTOEntityMerge dtoMerge;
                try
                {
                    dtoMerge = EisDAL.GetData<DTOEntityMerge, DTOEntityMergeParam>(dtoParams);
                }
                catch (SqlException e)
                {
                    switch ((EIS_ERROR_CODE)e.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(domainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(
                                new EntityIdentifierDoesNotExist(e.Message));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(
                                new EntityIdentifierNotAssignedToEntityTypeOnDomain(
                                    domainIdentifier, entityTypeIdentifier, e.Message));
                        case EIS_ERROR_CODE.LINK_DOES_NOT_EXIST:
                            throw new FaultException<LinkDoesNotExist>(
                                new LinkDoesNotExist(firstEntityIdentifier, secondEntityIdentifier));
                        case EIS_ERROR_CODE.EIS_UNEXPECTED_ERROR:
                        default:
                            throw new FaultException<UnexpectedError>(
                                  new UnexpectedError(e.Message));
                    }
                }
                catch (Exception e)
                {
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError(e.Message));
                }
                // Same exactly-one-row rule as in UndoMergeEntities.
                if (dtoMerge.ENTITY_MERGE.Count != 1)
                {
                    throw new FaultException<UnexpectedError>(
                       new UnexpectedError("database error - unexpected error rows"));
                }
                DTOEntityMerge.ENTITY_MERGERow dr = (DTOEntityMerge.ENTITY_MERGERow)dtoMerge.ENTITY_MERGE.Rows[0];
                String resultEntityIdentifier = "";
                // A returned row whose IDENTIFIER is DBNull yields ""; a row with a value yields
                // that value.
                if (!dr.IsIDENTIFIERNull()) resultEntityIdentifier = dr.IDENTIFIER;
                return resultEntityIdentifier;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }

        }

        /// <summary>
        /// Links two entities that may belong to different domains and entity types. It sends one
        /// "LINK" parameter row holding both full keys, after validating both domain and type pairs
        /// against the cache.
        /// </summary>
        public void LinkEntities(String firstDomainIdentifier, String firstEntityTypeIdentifier, String firstEntityIdentifier,
                                String secondDomainIdentifier, String secondEntityTypeIdentifier, String secondEntityIdentifier)
        {
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                try
                {
                    if (DTOCache.IsLoaded)
                    {
                        // The order only decides which fault is reported: if both pairs are
                        // invalid, the first pair's fault is thrown and the second pair is never
                        // checked.
                        PerformCacheValidation(firstDomainIdentifier, firstEntityTypeIdentifier);
                        PerformCacheValidation(secondDomainIdentifier, secondEntityTypeIdentifier);
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                DTOEntityManageLinkParam dtoParams = new DTOEntityManageLinkParam();
                dtoParams.PARAMETERS.AddPARAMETERSRow(firstDomainIdentifier, firstEntityTypeIdentifier, firstEntityIdentifier,
                                                       secondDomainIdentifier, secondEntityTypeIdentifier, secondEntityIdentifier,
                                                       "LINK");
                try
                {
                    // The result is discarded; only the SqlException path is used.
                    EisDAL.GetData<DTOEntityManageLink, DTOEntityManageLinkParam>(dtoParams);
                }
                catch (SqlException e)
                {
                    // The database signals which side failed through the message text: "1" means
                    // the first entity and "2" the second. Any other message leaves all three
                    // strings as "", so a fault such as DomainIdentifierDoesNotExist then carries
                    // an empty identifier.
                    String domainIdentifier = "";
                    String entityTypeIdentifier = "";
                    String entityIdentifier = "";
                    // Example: Message "2" with the DOMAIN_IDENTIFIER_DOES_NOT_EXIST state gives
                    // DomainIdentifierDoesNotExist(secondDomainIdentifier). The test is exact
                    // string equality, so any longer text, such as "2 ", falls through to the
                    // empty strings.
                    if (e.Message == "1")
                    {
                        domainIdentifier = firstDomainIdentifier;
                        entityTypeIdentifier = firstEntityTypeIdentifier;
                        entityIdentifier = firstEntityIdentifier;
                    }
                    else if (e.Message == "2")
                    {
                        domainIdentifier = secondDomainIdentifier;
                        entityTypeIdentifier = secondEntityTypeIdentifier;
                        entityIdentifier = secondEntityIdentifier;
                    }
                    switch ((EIS_ERROR_CODE)e.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(domainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(
                                new EntityIdentifierNotAssignedToEntityTypeOnDomain(
                                    domainIdentifier, entityTypeIdentifier, entityIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(
                                new EntityIdentifierDoesNotExist(entityIdentifier));
                        // LinkAlreadyExist always carries both entity identifiers, whichever side
                        // the message named.
                        case EIS_ERROR_CODE.LINK_ALREADY_EXIST:
                            throw new FaultException<LinkAlreadyExist>(
                                new LinkAlreadyExist(firstEntityIdentifier, secondEntityIdentifier));
                        case EIS_ERROR_CODE.EIS_UNEXPECTED_ERROR:
                        default:
                            // In this branch, if the message was a side marker, UnexpectedError
                            // carries only "1" or "2".
                            throw new FaultException<UnexpectedError>(
                                  new UnexpectedError(e.Message));
                    }
                }
                catch (Exception e)
                {
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError(e.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Same flow as LinkEntities, but with the operation "UNLINK". LINK_DOES_NOT_EXIST takes
        /// the place of LINK_ALREADY_EXIST in the fault mapping.
        /// </summary>
        public void UnlinkEntities(String firstDomainIdentifier, String firstEntityTypeIdentifier, String firstEntityIdentifier,
                                String secondDomainIdentifier, String secondEntityTypeIdentifier, String secondEntityIdentifier)
        {
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                try
                {
                    if (DTOCache.IsLoaded)
                    {
                        // Same first-then-second order as in LinkEntities: the first invalid pair
                        // decides the fault.
                        PerformCacheValidation(firstDomainIdentifier, firstEntityTypeIdentifier);
                        PerformCacheValidation(secondDomainIdentifier, secondEntityTypeIdentifier);
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                DTOEntityManageLinkParam dtoParams = new DTOEntityManageLinkParam();
                dtoParams.PARAMETERS.AddPARAMETERSRow(firstDomainIdentifier, firstEntityTypeIdentifier, firstEntityIdentifier,
                                                       secondDomainIdentifier, secondEntityTypeIdentifier, secondEntityIdentifier,
                                                       "UNLINK");
                try
                {
                    EisDAL.GetData<DTOEntityManageLink, DTOEntityManageLinkParam>(dtoParams);
                }
                catch (SqlException e)
                {
                    // Same side-marker rule as in LinkEntities: "1" selects the first key, "2" the
                    // second, and anything else leaves empty strings in the faults.
                    String domainIdentifier = "";
                    String entityTypeIdentifier = "";
                    String entityIdentifier = "";
                    if (e.Message == "1")
                    {
                        domainIdentifier = firstDomainIdentifier;
                        entityTypeIdentifier = firstEntityTypeIdentifier;
                        entityIdentifier = firstEntityIdentifier;
                    }
                    else if (e.Message == "2")
                    {
                        domainIdentifier = secondDomainIdentifier;
                        entityTypeIdentifier = secondEntityTypeIdentifier;
                        entityIdentifier = secondEntityIdentifier;
                    }
                    switch ((EIS_ERROR_CODE)e.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(domainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(
                                new EntityIdentifierNotAssignedToEntityTypeOnDomain(
                                    domainIdentifier, entityTypeIdentifier, entityIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(
                                new EntityIdentifierDoesNotExist(entityIdentifier));
                        // LinkDoesNotExist carries both entity identifiers, in first then second
                        // order.
                        case EIS_ERROR_CODE.LINK_DOES_NOT_EXIST:
                            throw new FaultException<LinkDoesNotExist>(
                                new LinkDoesNotExist(firstEntityIdentifier, secondEntityIdentifier));
                        case EIS_ERROR_CODE.EIS_UNEXPECTED_ERROR:
                        default:
                            throw new FaultException<UnexpectedError>(
                                  new UnexpectedError(e.Message));
                    }
                }
                catch (Exception e)
                {
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError(e.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Writes new trait values for an existing entity. It builds TRAIT_VALUE rows only, with no
        /// ENTITY row, and hands them to EisDAL.UpdateData. The null check and validation match
        /// CreateEntity, but each row is moved to the Modified state before it is sent, rather than
        /// staying Added.
        /// </summary>
        public void UpdateTraitValues(Entity entity)
        {
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                if (entity == null || entity.TraitList == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>
                        (new NullMethodeParameterOrNoValueStored("entity"));
                }

                try
                {
                    if (DTOCache.IsLoaded)
                    {
                        PerformCacheValidation(entity.DomainIdentifier, entity.EntityTypeIdentifier);
                    }

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // Unlike in CreateEntity, no ENTITY row is added, so the DataSet sent below holds
                // TRAIT_VALUE rows only.
                DTOEntity dsEntity = new DTOEntity();

                foreach (IdentifierValuePair pair in entity.TraitList)
                {
                    try
                    {
                        DTOEntity.TRAIT_VALUERow drTraitValue = dsEntity.TRAIT_VALUE.NewTRAIT_VALUERow();
                        drTraitValue.ENTITY_IDENTIFIER = entity.Identifier;
                        drTraitValue.DOMAIN_IDENTIFIER = entity.DomainIdentifier;
                        drTraitValue.ENTITY_TYPE_IDENTIFIER = entity.EntityTypeIdentifier;
                        // The identifier starts as "" so that, after AcceptChanges, the row's
                        // original TRAIT_IDENTIFIER is "" and only the later assignment becomes
                        // the current value.
                        drTraitValue.TRAIT_IDENTIFIER = "";

                        SetTraitValueRow(pair, drTraitValue);

                        dsEntity.TRAIT_VALUE.AddTRAIT_VALUERow(drTraitValue);
                        // AcceptChanges turns the Added row into Unchanged, taking all values set
                        // so far as its original version. Setting TRAIT_IDENTIFIER on the next
                        // line then makes the row Modified; without these two steps the rows would
                        // reach UpdateData as Added, as in CreateEntity. Example: trait "T1" with
                        // INT value 5 ends Modified, with original TRAIT_IDENTIFIER "" and current
                        // "T1", while the integer column holds 5 in both versions.
                        drTraitValue.AcceptChanges();
                        drTraitValue.TRAIT_IDENTIFIER = pair.TraitIdentifier;
                    }
                    catch (InvalidCastException)
                    {
                        // Same cast-failure mapping as in CreateEntity: the runtime type name of
                        // the wrongly typed value goes into DataTypeUnknown.
                        throw new FaultException<DataTypeUnknown>(
                            new DataTypeUnknown(pair.TraitValue.GetType().ToString()));
                    }
                    catch (Exception e)
                    {
                        throw new FaultException<UnexpectedError>(
                            new UnexpectedError(e.Message));
                    }
                }

                try
                {
                    // All the Modified rows go in one UpdateData call.
                    EisDAL.UpdateData<DataSet>(dsEntity);
                }
                catch (SqlException e)
                {
                    // Same mapping as in CreateEntity, plus ENTITY_IDENTIFIER_DOES_NOT_EXIST,
                    // which names entity.Identifier.
                    switch ((EIS_ERROR_CODE)e.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(entity.DomainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entity.EntityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(entity.DomainIdentifier, entity.EntityTypeIdentifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(
                                new EntityIdentifierDoesNotExist(entity.Identifier));
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(
                                new EntityIdentifierNotAssignedToEntityTypeOnDomain(
                                    entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier));
                        case EIS_ERROR_CODE.ENTITY_TRAITLIST_DUPLICATES:
                            throw new FaultException<TraitListDuplicates>(
                                new TraitListDuplicates());
                        case EIS_ERROR_CODE.INSUFFICIENT_TRAITS_FOR_ENTITY_CREATION:
                            throw new FaultException<InsufficientTraits>(
                                 new InsufficientTraits());
                        case EIS_ERROR_CODE.DATA_TYPE_UNKNOWN:
                            throw new FaultException<DataTypeUnknown>(
                                new DataTypeUnknown());
                        case EIS_ERROR_CODE.EIS_UNEXPECTED_ERROR:
                        default:
                            throw new FaultException<UnexpectedError>(
                                  new UnexpectedError(e.Message));
                    }
                }
                catch (Exception e)
                {
                    throw new FaultException<UnexpectedError>(
                        new UnexpectedError(e.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Checks three conditions against the loaded cache, in order, and throws the matching
        /// fault at the first failure: the domain exists, the entity type exists, and the type is
        /// assigned to that domain. It makes no database call. Callers only invoke it when
        /// DTOCache.IsLoaded is true.
        /// </summary>
        private void PerformCacheValidation(string domainIdentifier, string entityTypeIdentifier)
        {
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                // Identifiers go inside quoted DataTable.Select filter literals, so
                // EscapeFilterValue doubles any single quote first. A null identifier concatenates
                // as an empty string, giving the filter IDENTIFIER = ''.
                DataRow[] drDomainRows = DTOCache.DomainDS.DOMAIN.Select(
                    "IDENTIFIER = '" + EscapeFilterValue(domainIdentifier) + "'");
                if (drDomainRows.Length == 0)
                {
                    throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(domainIdentifier));
                }

                DataRow[] drEntityTypeRows = DTOCache.EntityTypeDS.ENTITY_TYPE.Select(
                    "IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "'");
                // Only existence matters; how many rows match beyond zero is not checked.
                if (drEntityTypeRows.Length == 0)
                {
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                }

                // The assignment check puts both keys in one filter. Example: type "A" on domain
                // "D" gives ENTITY_TYPE_IDENTIFIER = 'A' AND DOMAIN_IDENTIFIER = 'D'.
                DataRow[] drEOTRows = DTOCache.EntityTypeDS.ENTITY_TYPE_ON_DOMAIN.Select(
                    "ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "'" +
                    " AND DOMAIN_IDENTIFIER = '" + EscapeFilterValue(domainIdentifier) + "'");
                if (drEOTRows.Length == 0)
                {
                    throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                }
            }
            finally
            {

                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Copies a trait value into the TRAIT_VALUE column that matches the trait's cached
        /// DATA_TYPE_CODE. A TraitValue of another type makes the cast throw InvalidCastException,
        /// which callers map to DataTypeUnknown. Parse failures, such as FormatException, reach
        /// callers' generic catch and become UnexpectedError.
        /// </summary>
        private void SetTraitValueRow(IdentifierValuePair pair, DTOEntity.TRAIT_VALUERow drTraitValue)
        {
            DateTime start = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
            {

                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            }

            try
            {
                // Takes the first cached trait row with this identifier. If none matches, indexing
                // the empty array throws, and callers report that as UnexpectedError.
                DTOTrait.TRAITRow drTrait = ((DTOTrait.TRAITRow[])DTOCache.TraitDS.TRAIT.Select("IDENTIFIER = '" + EscapeFilterValue(pair.TraitIdentifier) + "'"))[0];
                switch (drTrait.DATA_TYPE_CODE)
                {
                    // For "ST", a null value or null text leaves TRAIT_VALUE_STRING unset rather
                    // than storing an empty string.
                    case "ST":
                        ST valueST = (ST)pair.TraitValue;
                        if (valueST != null && valueST.text != null)
                            drTraitValue.TRAIT_VALUE_STRING = valueST.text;
                        break;
                    // The REAL text is parsed with the invariant culture, so "3.5" becomes 3.5f
                    // whatever the server's locale, while a non-numeric string throws
                    // FormatException. The column takes a float, so the value is stored in single
                    // precision.
                    case "REAL":
                        REAL valueRL = (REAL)pair.TraitValue;
                        if (valueRL != null && valueRL.value != null)
                            drTraitValue.TRAIT_VALUE_REAL = float.Parse(valueRL.value, CultureInfo.InvariantCulture);
                        break;
                    // "42" becomes 42. "4.2" throws FormatException, and a number above
                    // Int32.MaxValue throws OverflowException.
                    case "INT":
                        INT valueIN = (INT)pair.TraitValue;
                        if (valueIN != null && valueIN.value != null)
                            drTraitValue.TRAIT_VALUE_INTEGER = Int32.Parse(valueIN.value, CultureInfo.InvariantCulture);
                        break;
                    // A string with an offset or a trailing Z keeps its instant when converted to
                    // UTC. A string without an offset is parsed with an unspecified kind, which
                    // ToUniversalTime treats as server local time.
                    case "TS":
                        TS valueTS = (TS)pair.TraitValue;
                        if (valueTS != null && valueTS.value != null)
                            drTraitValue.TRAIT_VALUE_DATETIME = DateTime.Parse(valueTS.value, CultureInfo.InvariantCulture).ToUniversalTime();
                        break;
                    // The byte value is assigned as it is, without any conversion.
                    case "BYTE":
                        ByteValue value = (ByteValue)pair.TraitValue;
                        if (value != null && value.Value != null)
                        {
                            drTraitValue.TRAIT_VALUE_BYTE = value.Value;
                        }
                        break;
                    // Any other data type code leaves every value column unset; the caller still
                    // adds the row with only its key columns filled.
                    default:
                        break;
                }

            }
            finally
            {

                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted DataTable.Select literal: A'B
        /// becomes A''B, which the filter matches against the stored A'B. Null passes through as
        /// null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

    }
}
