/*
 * Maintains metadata for domains, entity types, entity type classifiers, traits and trait
 * assignments, mapping HL7 ITS objects to typed DataSet rows and back. Each write makes sure the
 * shared static DTOCache is loaded, checks existence and uniqueness against that in-memory copy
 * through the private Seek helpers, and builds a fresh typed data set holding only the affected
 * rows. It hands that data set to EisDAL.UpdateData and then reloads the matching cache table.
 * Reads filter the cached tables instead of going through EisDAL. Faults detected here reach
 * callers as typed WCF FaultException objects, with SQL error states translated into the matching
 * fault contracts, and every method traces entry and exit through IWTrace.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.ServiceModel;
using MinoTia.EIS.Cache;
using MinoTia.EIS.DAL;
using MinoTia.EIS.DTOGenericService;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS;
using MinoTia.HL7.ITS.Extension.EIS;
using MinoTia.Tracing;

namespace MinoTia.EIS.ServiceGenericImplementation
{
    /// <summary>
    /// Holds no instance state. All data lives in the static DTOCache and is written through the
    /// static EisDAL, so any instance behaves like any other. A change made through one instance is
    /// seen by later reads only after the corresponding DTOCache reload.
    /// </summary>
    public class ServiceMetadataManagementImpl
    {

        /// <summary>
        /// Inserts one new domain whose identifier must not already be in the cached DOMAIN table.
        /// Status is optional: when it is null, the four status columns are not assigned on the new
        /// row. The row is added to a fresh DTODomain, so the data set handed to EisDAL carries
        /// this single row in the Added state.
        /// </summary>
        public void CreateDomain(Domain domain)
        {
            // The timestamp is taken before the try, so the finally block can pass both entry and
            // exit times to IWTrace even when a fault is thrown; the same pattern repeats in every
            // method below.
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            // This try/finally exists only for tracing. Faults thrown by the checks below leave
            // the method as thrown, with their typed detail intact.
            try
            {
                if (domain == null)
                {
                    // A null argument is reported as a typed fault naming the parameter, before
                    // any field access could raise a NullReferenceException.
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("domain"));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                // SeekDomain returns the number of cached rows with this identifier, so any count
                // above zero means the identifier is taken. The check sees only what the cache
                // held at its last reload. A clash the cache does not know about is left to the
                // SqlException mapping below.
                if (this.SeekDomain(domain.Identifier) > 0)
                {
                    throw new FaultException<IdentifierMustBeUnique>(new IdentifierMustBeUnique(domain.Identifier));
                }

                DTODomain updateData = new DTODomain();
                // NewDOMAINRow creates a detached row with the table's schema; it has no effect on
                // the data set until AddDOMAINRow attaches it.
                DTODomain.DOMAINRow domainRow = updateData.DOMAIN.NewDOMAINRow();

                domainRow.IDENTIFIER = domain.Identifier;
                domainRow.NAME = domain.Name;
                domainRow.DESCRIPTION = domain.Description;

                if (domain.Status != null)
                {
                    domainRow.STATUS_CODE = domain.Status.code;
                    domainRow.STATUS_CODE_SYSTEM = domain.Status.codeSystem;
                    domainRow.STATUS_CODE_SYSTEM_NAME = domain.Status.codeSystemName;
                    domainRow.STATUS_DISPLAY_NAME = domain.Status.displayName;
                }

                // Adding a freshly created row gives it RowState Added, so the data set describes
                // an insert of exactly this one row.
                updateData.DOMAIN.AddDOMAINRow(domainRow);

                try
                {
                    // EisDAL.UpdateData receives the whole data set; with only the one Added row
                    // in it, the write covers exactly this domain.
                    EisDAL.UpdateData<DataSet>(updateData);
                    // The domain cache is reloaded only after the write returns. If the reload
                    // itself throws, the general catch below reports UnexpectedError even though
                    // the write has already completed.
                    DTOCache.LoadDomains();
                }
                catch (SqlException sqlEx)
                {
                    // SqlException.State is the state number of the first server error; it is cast
                    // to EIS_ERROR_CODE to pick a fault contract. A state equal to
                    // IDENTIFIER_MUST_BE_UNIQUE becomes IdentifierMustBeUnique for this
                    // identifier, and any other state becomes UnexpectedError carrying the server
                    // message.
                    EIS_ERROR_CODE pErrorCode = (EIS_ERROR_CODE)sqlEx.State;
                    if (pErrorCode == EIS_ERROR_CODE.IDENTIFIER_MUST_BE_UNIQUE)
                    {
                        throw new FaultException<IdentifierMustBeUnique>(new IdentifierMustBeUnique(domain.Identifier));
                    }
                    else
                    {
                        throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    // A FaultException thrown inside the SqlException handler above is not caught
                    // by this sibling handler, so those typed faults reach the caller unchanged.
                    // Only other exceptions, from the write or from the cache reload, are wrapped
                    // here as UnexpectedError.
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                // Exit is traced for every outcome, success or fault, with the timestamp captured
                // on entry so the trace can show the elapsed time.
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Replaces name, description and, when supplied, status of an existing domain. The
        /// identifier is the key of the row and is not changed. The domain must already be in the
        /// cache, otherwise DomainIdentifierDoesNotExist is raised before any data set is built.
        /// </summary>
        public void UpdateDomainDefinition(Domain domain)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                if (domain == null) 
                { 
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("domain"));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                // Zero cached rows means the domain is unknown, and the update stops here with
                // nothing written.
                if (this.SeekDomain(domain.Identifier) == 0)
                {
                    throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domain.Identifier));
                }

                DTODomain updateData = new DTODomain();
                DTODomain.DOMAINRow domainRow = updateData.DOMAIN.NewDOMAINRow();

                domainRow.IDENTIFIER = domain.Identifier;
                updateData.DOMAIN.AddDOMAINRow(domainRow);
                // The row is added with only its identifier, and AcceptChanges then moves it from
                // Added to Unchanged, so the identifier becomes part of its original values. The
                // assignments that follow turn its RowState into Modified, so the data set
                // describes a change to an existing row rather than an insert. Without this call,
                // the same code would produce an Added row.
                domainRow.AcceptChanges(); 

                domainRow.NAME = domain.Name;
                domainRow.DESCRIPTION = domain.Description;

                // When Status is null, the four status columns are not assigned and keep the new
                // row's default values.
                if (domain.Status != null)
                {
                    domainRow.STATUS_CODE = domain.Status.code;
                    domainRow.STATUS_CODE_SYSTEM = domain.Status.codeSystem;
                    domainRow.STATUS_CODE_SYSTEM_NAME = domain.Status.codeSystemName;
                    domainRow.STATUS_DISPLAY_NAME = domain.Status.displayName;
                }

                try
                {
                    EisDAL.UpdateData<DataSet>(updateData);
                    DTOCache.LoadDomains();
                }
                catch (SqlException sqlEx)
                {
                    EIS_ERROR_CODE pErrorCode = (EIS_ERROR_CODE)sqlEx.State;
                    // The database's own not-found state maps to the same fault that the cache
                    // check raises, so callers see one fault type whichever check fails.
                    if (pErrorCode == EIS_ERROR_CODE.DOMAIN_IDSTRING_DOES_NOT_EXIST)
                    {
                        throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domain.Identifier));
                    }
                    else
                    {
                        throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Reads the domain from the cached DOMAIN table only, so a domain written elsewhere
        /// becomes visible here once the cache has been reloaded. A null identifier is rejected
        /// with a fault, and an unknown one raises DomainIdentifierDoesNotExist.
        /// </summary>
        public Domain RetrieveDomainDefinition(string domainIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                if (domainIdentifier == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("domainIdentifier"));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                // Select evaluates a DataColumn filter expression over the cached rows. Escaping
                // keeps a quote inside the identifier from ending the string literal early.
                DataRow[] rows = DTOCache.DomainDS.DOMAIN.Select("IDENTIFIER = '" + EscapeFilterValue(domainIdentifier) + "'");

                if (rows.Length == 0)
                {
                    throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domainIdentifier));
                }

                // rows is non-empty here; when more than one row matches, only the first is read.
                DTODomain.DOMAINRow domainRow = (DTODomain.DOMAINRow)rows[0];

                Domain domain = new Domain();
                domain.Identifier = domainRow.IDENTIFIER;
                domain.Name = domainRow.NAME;
                domain.Description = domainRow.DESCRIPTION;
                // The result always receives a new Status object, filled from the row's four
                // status columns.
                domain.Status = new CE();
                domain.Status.code = domainRow.STATUS_CODE;
                domain.Status.codeSystem = domainRow.STATUS_CODE_SYSTEM;
                domain.Status.codeSystemName = domainRow.STATUS_CODE_SYSTEM_NAME;
                domain.Status.displayName = domainRow.STATUS_DISPLAY_NAME;

                return domain;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Inserts one entity type together with one ENTITY_TYPE_ON_DOMAIN row per listed domain,
        /// all in a single DTOEntityType handed to one EisDAL.UpdateData call. The identifier must
        /// be new and the classifier must already exist. Listed domains are checked against the
        /// cache while it reports itself loaded. The first failing check ends the method before
        /// anything is written.
        /// </summary>
        public void CreateEntityType(EntityType entityType)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                if (entityType == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("entity type"));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                // The order of checks decides which fault a caller sees. With both a duplicate
                // identifier and an unknown classifier, IdentifierMustBeUnique is raised.
                if (this.SeekEntityType(entityType.Identifier) > 0)
                {
                    throw new FaultException<IdentifierMustBeUnique>(new IdentifierMustBeUnique(entityType.Identifier));
                }

                // A count of zero means the classifier identifier is not in the cached classifier
                // table.
                if (this.SeekEntityTypeClassifier(entityType.EntityTypeClassifierIdentifier) == 0)
                {
                    throw new FaultException<EntityTypeClassifierIdentifierDoesNotExist>(new EntityTypeClassifierIdentifierDoesNotExist(entityType.EntityTypeClassifierIdentifier));
                }

                DTOEntityType updateData = new DTOEntityType();
                DTOEntityType.ENTITY_TYPERow entityTypeRow = updateData.ENTITY_TYPE.NewENTITY_TYPERow();
                entityTypeRow.IDENTIFIER = entityType.Identifier;
                entityTypeRow.NAME = entityType.Name;
                entityTypeRow.DESCRIPTION = entityType.Description;
                entityTypeRow.ENTITY_TYPE_CLASSIFIER_IDENTIFIER = entityType.EntityTypeClassifierIdentifier;

                if (entityType.Status != null)
                {
                    entityTypeRow.STATUS_CODE = entityType.Status.code;
                    entityTypeRow.STATUS_CODE_SYSTEM = entityType.Status.codeSystem;
                    entityTypeRow.STATUS_CODE_SYSTEM_NAME = entityType.Status.codeSystemName;
                    entityTypeRow.STATUS_DISPLAY_NAME = entityType.Status.displayName;
                }

                // The entity type row is added before any membership rows, so within the data set
                // the parent row comes first.
                updateData.ENTITY_TYPE.AddENTITY_TYPERow(entityTypeRow);

                // A null DomainIdentifiers list creates the entity type with no domain
                // memberships, with the same result as an empty list.
                if (entityType.DomainIdentifiers != null)
                {
                    foreach (String domainIdentifier in entityType.DomainIdentifiers)
                    {
                        // The domain check runs only while the cache reports itself loaded.
                        // Otherwise an unknown domain is left to the database, whose
                        // DOMAIN_IDSTRING_DOES_NOT_EXIST state is mapped below.
                        if (DTOCache.IsLoaded)
                        {
                          if (DTOCache.DomainDS.DOMAIN.Select("IDENTIFIER = '" + EscapeFilterValue(domainIdentifier) + "'").Length == 0)
                          {
                            throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domainIdentifier));
                          }
                        }
                        // Each membership row pairs one listed domain with the new entity type's
                        // identifier.
                        DTOEntityType.ENTITY_TYPE_ON_DOMAINRow entityTypeOnDomainRow = updateData.ENTITY_TYPE_ON_DOMAIN.NewENTITY_TYPE_ON_DOMAINRow();
                        entityTypeOnDomainRow.DOMAIN_IDENTIFIER = domainIdentifier;
                        entityTypeOnDomainRow.ENTITY_TYPE_IDENTIFIER = entityType.Identifier;
                        updateData.ENTITY_TYPE_ON_DOMAIN.AddENTITY_TYPE_ON_DOMAINRow(entityTypeOnDomainRow);

                    }
                }

                try
                {
                    EisDAL.UpdateData<DataSet>(updateData);
                    DTOCache.LoadEntityType();
                }
                catch (SqlException sqlEx)
                {
                    // Each known SQL state maps to its own fault. For a missing domain, the fault
                    // carries the server message text in place of a single domain identifier;
                    // unknown states become UnexpectedError.
                    switch ((EIS_ERROR_CODE)sqlEx.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(sqlEx.Message));
                        case EIS_ERROR_CODE.ENTITY_TYPE_CLASSIFIER_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeClassifierIdentifierDoesNotExist>(new EntityTypeClassifierIdentifierDoesNotExist(entityType.EntityTypeClassifierIdentifier));
                        case EIS_ERROR_CODE.IDENTIFIER_MUST_BE_UNIQUE:
                            throw new FaultException<IdentifierMustBeUnique>(new IdentifierMustBeUnique(entityType.Identifier));
                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Changes name, description and, when supplied, status of an existing entity type. Listed
        /// domain identifiers are checked for existence, and one unknown domain fails the call
        /// before anything is written. Only the ENTITY_TYPE row goes into the data set, and its
        /// classifier identifier is not assigned.
        /// </summary>
        public void UpdateEntityTypeDefinition(EntityType entityType)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                if (entityType == null) 
                { 
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("entity type"));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();


                // The entity type is checked before the domain list, so an unknown entity type is
                // reported even when its domain list is also wrong.
                if (this.SeekEntityType(entityType.Identifier) == 0) 
                {
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityType.Identifier));
                }

                if (entityType.DomainIdentifiers != null)
                {
                    foreach (String domainIdentifier in entityType.DomainIdentifiers)
                    {
                        // This loop uses SeekDomain, so unlike the loop in CreateEntityType it
                        // does not test the IsLoaded flag before checking each domain.
                        if (this.SeekDomain(domainIdentifier) == 0)
                        {
                            throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domainIdentifier));
                        }
                     }
                }

                {
                    DTOEntityType updateData = new DTOEntityType();
                    {
                        DTOEntityType.ENTITY_TYPERow entityTypeRow = updateData.ENTITY_TYPE.NewENTITY_TYPERow();
                        entityTypeRow.IDENTIFIER = entityType.Identifier;
                        updateData.ENTITY_TYPE.AddENTITY_TYPERow(entityTypeRow);
                        // This uses the same Added-to-Unchanged step as the domain update. The
                        // assignments after AcceptChanges make this a Modified row keyed by the
                        // identifier.
                        entityTypeRow.AcceptChanges();

                        entityTypeRow.NAME = entityType.Name;
                        entityTypeRow.DESCRIPTION = entityType.Description;

                        if (entityType.Status != null)
                        {
                            entityTypeRow.STATUS_CODE = entityType.Status.code;
                            entityTypeRow.STATUS_CODE_SYSTEM = entityType.Status.codeSystem;
                            entityTypeRow.STATUS_CODE_SYSTEM_NAME = entityType.Status.codeSystemName;
                            entityTypeRow.STATUS_DISPLAY_NAME = entityType.Status.displayName;
                        }

                        try
                        {
                            EisDAL.UpdateData<DataSet>(updateData);
                            DTOCache.LoadEntityType();
                        }
                        catch (SqlException sqlEx)
                        {
                            switch ((EIS_ERROR_CODE)sqlEx.State)
                            {
                                case EIS_ERROR_CODE.DOMAIN_IDSTRING_DOES_NOT_EXIST:
                                    throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(sqlEx.Message));
                                case EIS_ERROR_CODE.ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST:
                                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityType.Identifier));
                                default:
                                    throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                        }
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Builds an EntityType from the cached ENTITY_TYPE row plus its domain memberships, which
        /// are read from the cached ENTITY_TYPE_ON_DOMAIN table. A null identifier is rejected with
        /// a fault, and an unknown one raises EntityTypeIdentifierDoesNotExist.
        /// </summary>
        public EntityType RetrieveEntityTypeDefinition(string entityTypeIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                if (entityTypeIdentifier == null) 
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("entityTypeIdentifier")); 
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                DataRow[] rows = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "'");

                if (rows.Length == 0)
                {
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                }

                EntityType entityType = new EntityType();

                DTOEntityType.ENTITY_TYPERow entityTypeRow = (DTOEntityType.ENTITY_TYPERow)rows[0];

                entityType.Identifier = entityTypeRow.IDENTIFIER;
                entityType.Name = entityTypeRow.NAME;
                entityType.Description = entityTypeRow.DESCRIPTION;
                entityType.EntityTypeClassifierIdentifier = entityTypeRow.ENTITY_TYPE_CLASSIFIER_IDENTIFIER;
                entityType.Status.code = entityTypeRow.STATUS_CODE;
                entityType.Status.codeSystem = entityTypeRow.STATUS_CODE_SYSTEM;
                entityType.Status.codeSystemName = entityTypeRow.STATUS_CODE_SYSTEM_NAME;
                entityType.Status.displayName = entityTypeRow.STATUS_DISPLAY_NAME;

                // DomainIdentifiers is set to a new list, which stays empty when the entity type
                // belongs to no domain, so callers can iterate it without a null check. Its order
                // follows the rows returned by Select.
                entityType.DomainIdentifiers = new System.Collections.Generic.List<string>();
                DataRow[] rows2 = DTOCache.EntityTypeDS.ENTITY_TYPE_ON_DOMAIN.Select("ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "'");
                foreach (DataRow row in rows2)
                {
                    DTOEntityType.ENTITY_TYPE_ON_DOMAINRow entityTypeOnDomainRow = (DTOEntityType.ENTITY_TYPE_ON_DOMAINRow)row;
                    entityType.DomainIdentifiers.Add(entityTypeOnDomainRow.DOMAIN_IDENTIFIER);
                }

                return entityType;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Adds one membership row linking an existing entity type to an existing domain. The
        /// checks run in a fixed order: entity type, then domain, then duplicate link. The first
        /// failure decides the fault. An existing link is reported as UnexpectedError with a fixed
        /// message.
        /// </summary>
        public void AssignEntityTypeToDomain(string entityTypeIdentifier, string domainIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

				if(this.SeekEntityType(entityTypeIdentifier) == 0)
				{
					throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
				}

				if(this.SeekDomain(domainIdentifier) == 0)
				{
					throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domainIdentifier));
				}

				// SeekEntityTypeOnDomain takes the domain first and the entity type second, the
				// reverse of this method's parameters; swapping them would look up the wrong pair.
				if(this.SeekEntityTypeOnDomain(domainIdentifier, entityTypeIdentifier) > 0)
				{
					throw new FaultException<UnexpectedError>(new UnexpectedError("Assign already exists"));
				}

                DTOEntityType updateData = new DTOEntityType();
                DTOEntityType.ENTITY_TYPE_ON_DOMAINRow entityTypeOnDomainRow = updateData.ENTITY_TYPE_ON_DOMAIN.NewENTITY_TYPE_ON_DOMAINRow();
                entityTypeOnDomainRow.DOMAIN_IDENTIFIER = domainIdentifier;
                entityTypeOnDomainRow.ENTITY_TYPE_IDENTIFIER = entityTypeIdentifier;
                updateData.ENTITY_TYPE_ON_DOMAIN.AddENTITY_TYPE_ON_DOMAINRow(entityTypeOnDomainRow);

                try
                {
                    EisDAL.UpdateData<DataSet>(updateData);
                    // LoadEntityType is the reload called here because the membership table is
                    // read from DTOCache.EntityTypeDS.
                    DTOCache.LoadEntityType();
                }
                catch (SqlException sqlEx)
                {
                    switch ((EIS_ERROR_CODE)sqlEx.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Deletes one membership row. Both identifiers must exist in the cache, and so must the
        /// link, otherwise a typed fault is raised before anything is written.
        /// </summary>
        public void RemoveEntityTypeFromDomain(string entityTypeIdentifier, string domainIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                if (this.SeekEntityType(entityTypeIdentifier) == 0)
                {
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                }

                if (this.SeekDomain(domainIdentifier) == 0)
                {
                    throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domainIdentifier));
                }

                if (this.SeekEntityTypeOnDomain(domainIdentifier, entityTypeIdentifier) == 0)
                {
                    // The fault is built with the domain identifier first and the entity type
                    // identifier second.
                    throw new FaultException<EntityTypeNotAssignedToDomain>(new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                }

                DTOEntityType updateData = new DTOEntityType();
                DTOEntityType.ENTITY_TYPE_ON_DOMAINRow entityTypeOnDomainRow = updateData.ENTITY_TYPE_ON_DOMAIN.NewENTITY_TYPE_ON_DOMAINRow();
                entityTypeOnDomainRow.DOMAIN_IDENTIFIER = domainIdentifier;
                entityTypeOnDomainRow.ENTITY_TYPE_IDENTIFIER = entityTypeIdentifier;
                updateData.ENTITY_TYPE_ON_DOMAIN.AddENTITY_TYPE_ON_DOMAINRow(entityTypeOnDomainRow);

                // A row that is still Added would simply be removed from its table by Delete,
                // leaving nothing to send. AcceptChanges first makes it Unchanged, so Delete marks
                // it Deleted and the data set carries a deletion of the row identified by the two
                // key values.
                entityTypeOnDomainRow.AcceptChanges();
                entityTypeOnDomainRow.Delete();
                try
                {
                    EisDAL.UpdateData<DataSet>(updateData);
                    DTOCache.LoadEntityType();
                }
                catch (SqlException sqlEx)
                {
                    switch ((EIS_ERROR_CODE)sqlEx.State)
                    {
                        case EIS_ERROR_CODE.DOMAIN_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(domainIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Inserts one classifier after checking the cached classifier table for the identifier. It
        /// follows the same Added-row pattern and SQL state mapping as CreateDomain, with
        /// LoadEntityTypeClassifier as the reload.
        /// </summary>
        public void CreateEntityTypeClassifier(EntityTypeClassifier entityTypeClassifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                if (entityTypeClassifier == null) 
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("entity type classifier"));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                if (this.SeekEntityTypeClassifier(entityTypeClassifier.Identifier) > 0)
                {
                    throw new FaultException<IdentifierMustBeUnique>(new IdentifierMustBeUnique(entityTypeClassifier.Identifier));
                }

                DTOEntityTypeClassifier updateData = new DTOEntityTypeClassifier();
                DTOEntityTypeClassifier.ENTITY_TYPE_CLASSIFIERRow entityTypeClassifierRow = updateData.ENTITY_TYPE_CLASSIFIER.NewENTITY_TYPE_CLASSIFIERRow();

                entityTypeClassifierRow.IDENTIFIER = entityTypeClassifier.Identifier;
                entityTypeClassifierRow.NAME = entityTypeClassifier.Name;
                entityTypeClassifierRow.DESCRIPTION = entityTypeClassifier.Description;

                if (entityTypeClassifier.Status != null)
                {
                    entityTypeClassifierRow.STATUS_CODE = entityTypeClassifier.Status.code;
                    entityTypeClassifierRow.STATUS_CODE_SYSTEM = entityTypeClassifier.Status.codeSystem;
                    entityTypeClassifierRow.STATUS_CODE_SYSTEM_NAME = entityTypeClassifier.Status.codeSystemName;
                    entityTypeClassifierRow.STATUS_DISPLAY_NAME = entityTypeClassifier.Status.displayName;
                }

                updateData.ENTITY_TYPE_CLASSIFIER.AddENTITY_TYPE_CLASSIFIERRow(entityTypeClassifierRow);

                try
                {
                    EisDAL.UpdateData<DataSet>(updateData);
                    DTOCache.LoadEntityTypeClassifier();
                }
                catch (SqlException sqlEx)
                {
                    EIS_ERROR_CODE pErrorCode = (EIS_ERROR_CODE)sqlEx.State;
                    if (pErrorCode == EIS_ERROR_CODE.IDENTIFIER_MUST_BE_UNIQUE)
                    {
                        throw new FaultException<IdentifierMustBeUnique>(new IdentifierMustBeUnique(entityTypeClassifier.Identifier));
                    }
                    else
                    {
                        throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Modifies name, description and optional status of an existing classifier. An unknown
        /// identifier raises EntityTypeClassifierIdentifierDoesNotExist before any data set is
        /// built.
        /// </summary>
        public void UpdateEntityTypeClassifierDefinition(EntityTypeClassifier entityTypeClassifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                if (entityTypeClassifier == null) 
                { 
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("entity type classifier"));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                if (this.SeekEntityTypeClassifier(entityTypeClassifier.Identifier) == 0) 
                {
                    throw new FaultException<EntityTypeClassifierIdentifierDoesNotExist>(new EntityTypeClassifierIdentifierDoesNotExist(entityTypeClassifier.Identifier));
                }

                DTOEntityTypeClassifier updateData = new DTOEntityTypeClassifier();
                DTOEntityTypeClassifier.ENTITY_TYPE_CLASSIFIERRow entityTypeClassifierRow = updateData.ENTITY_TYPE_CLASSIFIER.NewENTITY_TYPE_CLASSIFIERRow();
                
                entityTypeClassifierRow.IDENTIFIER = entityTypeClassifier.Identifier;
                updateData.ENTITY_TYPE_CLASSIFIER.AddENTITY_TYPE_CLASSIFIERRow(entityTypeClassifierRow);
                // After AcceptChanges, the identifier is an original value and the later
                // assignments make this a Modified row keyed by it, as in the domain and entity
                // type updates.
                entityTypeClassifierRow.AcceptChanges();
                
                entityTypeClassifierRow.NAME = entityTypeClassifier.Name;
                entityTypeClassifierRow.DESCRIPTION = entityTypeClassifier.Description;

                if (entityTypeClassifier.Status != null)
                {
                    entityTypeClassifierRow.STATUS_CODE = entityTypeClassifier.Status.code;
                    entityTypeClassifierRow.STATUS_CODE_SYSTEM = entityTypeClassifier.Status.codeSystem;
                    entityTypeClassifierRow.STATUS_CODE_SYSTEM_NAME = entityTypeClassifier.Status.codeSystemName;
                    entityTypeClassifierRow.STATUS_DISPLAY_NAME = entityTypeClassifier.Status.displayName;
                }
               
                try
                {
                    EisDAL.UpdateData<DataSet>(updateData);
                    DTOCache.LoadEntityTypeClassifier();
                }
                catch (SqlException sqlEx)
                {
                    // Both a missing classifier and a uniqueness state reported by the database
                    // have their own faults here; every other state becomes UnexpectedError.
                    switch ((EIS_ERROR_CODE)sqlEx.State)
                    {
                        case EIS_ERROR_CODE.ENTITY_TYPE_CLASSIFIER_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeClassifierIdentifierDoesNotExist>(new EntityTypeClassifierIdentifierDoesNotExist(entityTypeClassifier.Identifier));
                        case EIS_ERROR_CODE.IDENTIFIER_MUST_BE_UNIQUE:
                            throw new FaultException<IdentifierMustBeUnique>(new IdentifierMustBeUnique(entityTypeClassifier.Identifier));
                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Reads the classifier from the cached table. The returned Status is always a new object
        /// filled from the row's four status columns, and an unknown identifier raises
        /// EntityTypeClassifierIdentifierDoesNotExist.
        /// </summary>
        public EntityTypeClassifier RetrieveEntityTypeClassifierDefinition(string etcIdentifier)
        {

            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                if (etcIdentifier == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("etcIdentifier"));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                DataRow[] rows = DTOCache.EntityTypeClassifierDS.ENTITY_TYPE_CLASSIFIER.Select("IDENTIFIER = '" + EscapeFilterValue(etcIdentifier) + "'");

                if (rows.Length == 0)
                {
                    throw new FaultException<EntityTypeClassifierIdentifierDoesNotExist>(new EntityTypeClassifierIdentifierDoesNotExist(etcIdentifier));
                }

                EntityTypeClassifier entityTypeClassifier = new EntityTypeClassifier();
                
                DTOEntityTypeClassifier.ENTITY_TYPE_CLASSIFIERRow row = (DTOEntityTypeClassifier.ENTITY_TYPE_CLASSIFIERRow)rows[0];
                
                entityTypeClassifier.Identifier = row.IDENTIFIER;
                entityTypeClassifier.Name = row.NAME;
                entityTypeClassifier.Description = row.DESCRIPTION;
                
                entityTypeClassifier.Status = new CE();
                entityTypeClassifier.Status.code = row.STATUS_CODE;
                entityTypeClassifier.Status.codeSystem = row.STATUS_CODE_SYSTEM;
                entityTypeClassifier.Status.codeSystemName = row.STATUS_CODE_SYSTEM_NAME;
                entityTypeClassifier.Status.displayName = row.STATUS_DISPLAY_NAME;

                return entityTypeClassifier;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Links an existing trait to an existing entity type with a mandatory flag and a fixed
        /// active status. The checks run in order: entity type exists, trait exists, link is new.
        /// Then, for a trait whose IS_TRAIT_VALUE is false on an entity type classified as
        /// HL7-RIM-V3-Entity, a TYPE_TRAIT correspondence row must exist.
        /// </summary>
        public void CreateTraitAssignment(string traitIdentifier, string entityTypeIdentifier, bool isMandatory)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                //check entytyType
                if (this.SeekEntityType(entityTypeIdentifier) == 0)
                {
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                }

                {
                    // The trait row is fetched rather than only counted, because its
                    // IS_TRAIT_VALUE flag decides below whether the correspondence check applies.
                    DataRow[] rows = DTOCache.TraitDS.TRAIT.Select("IDENTIFIER = '" + EscapeFilterValue(traitIdentifier) + "'");

                    DTOTrait.TRAITRow traitRow = null;

                    if (rows.Length == 0)
                    {
                        throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(traitIdentifier));
                    }
                    traitRow = (DTOTrait.TRAITRow)rows[0];

                    // An existing assignment for this pair is rejected with UnexpectedError and a
                    // fixed message, so duplicates are stopped against the cache before any write.
                    if (this.SeekTraitAssignments(traitIdentifier, entityTypeIdentifier) > 0)
                    {
                        throw new FaultException<UnexpectedError>(new UnexpectedError("Assign already exists"));
                    }

                    //check if membership of the entity atribute in proper entity type
                    if (!traitRow.IS_TRAIT_VALUE)
                    {
                        // rows1 has at least one row here because SeekEntityType already found
                        // this identifier above. Traits created by CreateTrait in this class are
                        // stored with IS_TRAIT_VALUE true, so they do not enter this branch.
                        DataRow[] rows1 = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "'");
                        // Both operands are typed string, so == compares contents exactly and
                        // case-sensitively; any classifier other than HL7-RIM-V3-Entity skips the
                        // correspondence check.
                        if ((String)rows1[0]["ENTITY_TYPE_CLASSIFIER_IDENTIFIER"] == "HL7-RIM-V3-Entity")
                        {
                            // A count of zero in the TYPE_TRAIT table means the pair has no
                            // correspondence, and the assignment is refused with both identifiers
                            // named in the message.
                            if (this.SeekEntityTypeTraitCoresp(traitIdentifier, entityTypeIdentifier) == 0)
                            {
                                throw new FaultException<UnexpectedError>(new UnexpectedError("Trait " + traitIdentifier + " cannot be assigned to " + entityTypeIdentifier + " entity type!"));
                            }
                        }
                    }

                    DTOTraitAssignment updateData = new DTOTraitAssignment();
                    DTOTraitAssignment.TRAIT_ASSIGNMENTRow traitAssignmentRow = updateData.TRAIT_ASSIGNMENT.NewTRAIT_ASSIGNMENTRow();

                    traitAssignmentRow.TRAIT_IDENTIFIER = traitIdentifier;
                    traitAssignmentRow.ENTITY_TYPE_IDENTIFIER = entityTypeIdentifier;
                    traitAssignmentRow.IS_MANDATORY = isMandatory;

                    // New assignments always start active: code and display name "active", code
                    // system name "Status", and a null code system.
                    traitAssignmentRow.STATUS_CODE = "active";
                    traitAssignmentRow.STATUS_CODE_SYSTEM = (string)null;
                    traitAssignmentRow.STATUS_CODE_SYSTEM_NAME = "Status";
                    traitAssignmentRow.STATUS_DISPLAY_NAME = "active";

                    updateData.TRAIT_ASSIGNMENT.AddTRAIT_ASSIGNMENTRow(traitAssignmentRow);
                    try
                    {
                        EisDAL.UpdateData<DataSet>(updateData);
                    }
                    catch (SqlException sqlEx)
                    {
                        switch ((EIS_ERROR_CODE)sqlEx.State)
                        {
                            case EIS_ERROR_CODE.TRAIT_IDSTRING_DOES_NOT_EXIST:
                                throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(traitIdentifier));
                            case EIS_ERROR_CODE.ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST:
                                throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                            default:
                                throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                    }

                    // The reload sits after the try, and every handler in it throws, so the cache
                    // is refreshed only when the write raised nothing.
                    DTOCache.LoadTraitAssignment();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Delegates to CreateTraitAssignment with the first is_Mandatory value, then reloads the
        /// trait assignment cache once more. An empty is_Mandatory list throws
        /// ArgumentOutOfRangeException before any check, and that exception is not converted to a
        /// fault.
        /// </summary>
        public void CreateTraitAssignments(string traitIdentifier, string entityTypeIdentifier, System.Collections.Generic.List<string> domainIdentifiers, System.Collections.Generic.List<bool> is_Mandatory)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                this.CreateTraitAssignment(traitIdentifier, entityTypeIdentifier, is_Mandatory[0]);
                DTOCache.LoadTraitAssignment();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Changes only the mandatory flag of an existing trait assignment. The entity type, the
        /// trait and the assignment itself must all be in the cache, checked in that order, before
        /// any data set is built.
        /// </summary>
        public void UpdateTraitAssignment(string traitIdentifier, string entityTypeIdentifier, bool isMandatory)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                if (this.SeekEntityType(entityTypeIdentifier) == 0)
                {
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                }

                if (this.SeekTrait(traitIdentifier) == 0)
                {
                    throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(traitIdentifier));
                }

                if (this.SeekTraitAssignments(traitIdentifier, entityTypeIdentifier) == 0)
                {
                    // The fault is given an empty string for its first argument, followed by the
                    // entity type and then the trait identifier.
                    throw new FaultException<TraitNotAssignedToEntityTypeOnDomain>(new TraitNotAssignedToEntityTypeOnDomain("", entityTypeIdentifier, traitIdentifier));
                }

                DTOTraitAssignment updateData = new DTOTraitAssignment();
                DTOTraitAssignment.TRAIT_ASSIGNMENTRow traitAssignmentRow = updateData.TRAIT_ASSIGNMENT.NewTRAIT_ASSIGNMENTRow();
                traitAssignmentRow.TRAIT_IDENTIFIER = traitIdentifier;
                traitAssignmentRow.ENTITY_TYPE_IDENTIFIER = entityTypeIdentifier;
                updateData.TRAIT_ASSIGNMENT.AddTRAIT_ASSIGNMENTRow(traitAssignmentRow);
                traitAssignmentRow.STATUS_CODE = "active";
                traitAssignmentRow.STATUS_CODE_SYSTEM = (string)null;
                traitAssignmentRow.STATUS_CODE_SYSTEM_NAME = "Status";
                traitAssignmentRow.STATUS_DISPLAY_NAME = "active"; 
                // The key columns and the fixed status values are set before AcceptChanges, so
                // they form the row's original values. IS_MANDATORY is the one column assigned
                // afterwards, which makes it the change recorded on the Modified row.
                traitAssignmentRow.AcceptChanges();

                traitAssignmentRow.IS_MANDATORY = isMandatory;

                 try
                {
                    EisDAL.UpdateData<DataSet>(updateData);
                }
                catch (SqlException sqlEx)
                {
                    switch ((EIS_ERROR_CODE)sqlEx.State)
                    {
                        case EIS_ERROR_CODE.TRAIT_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(traitIdentifier));
                        case EIS_ERROR_CODE.TRAIT_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<TraitNotAssignedToEntityTypeOnDomain>(new TraitNotAssignedToEntityTypeOnDomain("", entityTypeIdentifier, traitIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }

                // As in CreateTraitAssignment, this reload runs only when the write raised
                // nothing, because every handler above throws.
                DTOCache.LoadTraitAssignment();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Delegates to UpdateTraitAssignment with the first is_Mandatory value and then reloads
        /// the trait assignment cache. An empty list throws ArgumentOutOfRangeException before any
        /// check.
        /// </summary>
        public void UpdateTraitAssignments(string traitIdentifier, string entityTypeIdentifier, System.Collections.Generic.List<string> domainIdentifiers, System.Collections.Generic.List<bool> is_Mandatory)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                this.UpdateTraitAssignment(traitIdentifier, entityTypeIdentifier, is_Mandatory[0]);

                DTOCache.LoadTraitAssignment();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }

        }

        /// <summary>
        /// Deletes one trait assignment identified by trait and entity type. It first runs the same
        /// three existence checks, in the same order, as UpdateTraitAssignment.
        /// </summary>
        public void RemoveTraitAssignment(string traitIdentifier, string entityTypeIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                if (this.SeekEntityType(entityTypeIdentifier) == 0)
                {
                    throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                }

                if (this.SeekTrait(traitIdentifier) == 0)
                {
                    throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(traitIdentifier));
                }

                if (this.SeekTraitAssignments(traitIdentifier, entityTypeIdentifier) == 0)
                {
                    throw new FaultException<TraitNotAssignedToEntityTypeOnDomain>(new TraitNotAssignedToEntityTypeOnDomain("", entityTypeIdentifier, traitIdentifier));
                }

                DTOTraitAssignment updateData = new DTOTraitAssignment();
                DTOTraitAssignment.TRAIT_ASSIGNMENTRow traitAssignmentRow = updateData.TRAIT_ASSIGNMENT.NewTRAIT_ASSIGNMENTRow();
                traitAssignmentRow.TRAIT_IDENTIFIER = traitIdentifier;
                traitAssignmentRow.ENTITY_TYPE_IDENTIFIER = entityTypeIdentifier;
                updateData.TRAIT_ASSIGNMENT.AddTRAIT_ASSIGNMENTRow(traitAssignmentRow);
                // AcceptChanges followed by Delete turns the key-only row into a Deleted row.
                // Deleting it while it was still Added would remove it from the table and leave
                // nothing to write.
                traitAssignmentRow.AcceptChanges();
                traitAssignmentRow.Delete();

                try
                {
                    EisDAL.UpdateData<DataSet>(updateData);
                }
                catch (SqlException sqlEx)
                {
                    switch ((EIS_ERROR_CODE)sqlEx.State)
                    {
                        case EIS_ERROR_CODE.TRAIT_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(traitIdentifier));
                        case EIS_ERROR_CODE.TRAIT_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<TraitNotAssignedToEntityTypeOnDomain>(new TraitNotAssignedToEntityTypeOnDomain("", entityTypeIdentifier, traitIdentifier));
                        case EIS_ERROR_CODE.ENTITY_TYPE_IDSTRING_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                        default:
                            throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }

                DTOCache.LoadTraitAssignment();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Delegates to RemoveTraitAssignment for the single trait and entity type pair, then
        /// reloads the trait assignment cache.
        /// </summary>
        public void RemoveTraitAssignments(string traitIdentifier, string entityTypeIdentifier, System.Collections.Generic.List<string> domainIdentifiers)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                this.RemoveTraitAssignment(traitIdentifier, entityTypeIdentifier);
                DTOCache.LoadTraitAssignment();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Inserts one trait. Status and DataType are required, because every status and data type
        /// column is copied from them without a further null test. The data type code must be one
        /// of ST, REAL, INT, TS or BYTE. These checks run before the cache is loaded, so a
        /// malformed trait fails without touching the cache.
        /// </summary>
        public void CreateTrait(Trait trait)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                //checks
                if (trait == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("Trait"));
                }

                if (trait.Status == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("Trait.Status"));
                }

                if (trait.DataType == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("Trait.DataType"));
                }

                // The comparison is exact and case-sensitive: a code of "int" or "Int" fails with
                // InvalidDataTypeForTrait, and so does a null code.
                if (trait.DataType.code != "ST" &&
                    trait.DataType.code != "REAL" &&
                    trait.DataType.code != "INT" &&
                    trait.DataType.code != "TS" &&
                    trait.DataType.code != "BYTE")
                {
                    throw new FaultException<InvalidDataTypeForTrait>(new InvalidDataTypeForTrait(trait.Identifier, trait.DataType.code));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                if (this.SeekTrait(trait.Identifier) > 0)
                {
                    throw new FaultException<IdentifierMustBeUnique>(new IdentifierMustBeUnique(trait.Identifier));
                }

                DTOTrait updateData = new DTOTrait();
                DTOTrait.TRAITRow traitRow = updateData.TRAIT.NewTRAITRow();
                traitRow.IDENTIFIER = trait.Identifier;
                traitRow.NAME = trait.Name;
                traitRow.DESCRIPTION = trait.Description;
                traitRow.STATUS_CODE = trait.Status.code;
                traitRow.STATUS_CODE_SYSTEM = trait.Status.codeSystem;
                traitRow.STATUS_CODE_SYSTEM_NAME = trait.Status.codeSystemName;
                traitRow.STATUS_DISPLAY_NAME = trait.Status.displayName;
                traitRow.DATA_TYPE_CODE = trait.DataType.code;
                traitRow.DATA_TYPE_CODE_SYSTEM = trait.DataType.codeSystem;
                traitRow.DATA_TYPE_CODE_SYSTEM_NAME = trait.DataType.codeSystemName;
                traitRow.DATA_TYPE_DISPLAY_NAME = trait.DataType.displayName;
                // IS_TRAIT_VALUE is always stored as true for traits created here, which keeps
                // them outside the correspondence check in CreateTraitAssignment.
                traitRow.IS_TRAIT_VALUE = true;
                updateData.TRAIT.AddTRAITRow(traitRow);

                try
                {
                    EisDAL.UpdateData<DataSet>(updateData);
                    DTOCache.LoadTrait();
                }
                catch (SqlException sqlEx)
                {
                    EIS_ERROR_CODE pErrorCode = (EIS_ERROR_CODE)sqlEx.State;
                    if (pErrorCode == EIS_ERROR_CODE.IDENTIFIER_MUST_BE_UNIQUE)
                    {
                        throw new FaultException<IdentifierMustBeUnique>(new IdentifierMustBeUnique(trait.Identifier));
                    }
                    else
                    {
                        throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Applies the same required Status and DataType checks as CreateTrait, but accepts only
        /// ST, REAL, INT and TS as data type codes. It then confirms the trait exists in the cache,
        /// writes a DTOTrait holding one row built from the argument, and reloads the trait cache.
        /// </summary>
        public void UpdateTraitDefinition(Trait trait)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                //checks
                if (trait == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("Trait"));
                }

                if (trait.Status == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("Trait.Status"));
                }

                if (trait.DataType == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("Trait.DataType"));
                }

                if (trait.DataType.code != "ST" &&
                    trait.DataType.code != "REAL" &&
                    trait.DataType.code != "INT" &&
                    trait.DataType.code != "TS")
                {
                    throw new FaultException<InvalidDataTypeForTrait>(new InvalidDataTypeForTrait(trait.Identifier, trait.DataType.code));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                if (this.SeekTrait(trait.Identifier) == 0)
                {
                    throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(trait.Identifier));
                }

                DTOTrait updateData = new DTOTrait();
                DTOTrait.TRAITRow traitRow = updateData.TRAIT.NewTRAITRow();
                traitRow.IDENTIFIER = "";
                traitRow.NAME = trait.Name;
                traitRow.DESCRIPTION = trait.Description;
                traitRow.STATUS_CODE = trait.Status.code;
                traitRow.STATUS_CODE_SYSTEM = trait.Status.codeSystem;
                traitRow.STATUS_CODE_SYSTEM_NAME = trait.Status.codeSystemName;
                traitRow.STATUS_DISPLAY_NAME = trait.Status.displayName;
                traitRow.DATA_TYPE_CODE = trait.DataType.code;
                traitRow.DATA_TYPE_CODE_SYSTEM = trait.DataType.codeSystem;
                traitRow.DATA_TYPE_CODE_SYSTEM_NAME = trait.DataType.codeSystemName;
                traitRow.DATA_TYPE_DISPLAY_NAME = trait.DataType.displayName;
                traitRow.IS_TRAIT_VALUE = true;
                updateData.TRAIT.AddTRAITRow(traitRow);
                traitRow.AcceptChanges();
                traitRow.IDENTIFIER = trait.Identifier;

                try
                {
                    EisDAL.UpdateData<DataSet>(updateData);
                    DTOCache.LoadTrait();
                }
                catch (SqlException sqlEx)
                {
                    EIS_ERROR_CODE pErrorCode = (EIS_ERROR_CODE)sqlEx.State;
                    // Only TRAIT_IDSTRING_DOES_NOT_EXIST has its own fault here; every other
                    // state, including a uniqueness state, becomes UnexpectedError.
                    if (pErrorCode == EIS_ERROR_CODE.TRAIT_IDSTRING_DOES_NOT_EXIST)
                    {
                        throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(trait.Identifier));
                    }
                    else
                    {
                        throw new FaultException<UnexpectedError>(new UnexpectedError(sqlEx.Message));
                    }
                }
                catch (Exception ex)
                {
                    throw new FaultException<UnexpectedError>(new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Reads the trait from the cached TRAIT table. Status and DataType are always new objects
        /// filled from the row, and IS_TRAIT_VALUE is not copied into the result.
        /// </summary>
        public Trait RetrieveTraitDefinition(string traitIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                if (traitIdentifier == null)
                {
                    throw new FaultException<NullMethodeParameterOrNoValueStored>(new NullMethodeParameterOrNoValueStored("traitIdentifier"));
                }

                //We first load the cache if not yet loaded
                if (!DTOCache.IsLoaded) DTOCache.LoadCache();

                DataRow[] rows = DTOCache.TraitDS.TRAIT.Select("IDENTIFIER = '" + EscapeFilterValue(traitIdentifier) + "'");

                if (rows.Length == 0)
                {
                    throw new FaultException<TraitIdentifierDoesNotExist>(new TraitIdentifierDoesNotExist(traitIdentifier));
                }

                Trait trait = new Trait();
                DTOTrait.TRAITRow rowEntityType = (DTOTrait.TRAITRow)rows[0];
                trait.Identifier = rowEntityType.IDENTIFIER;
                trait.Name = rowEntityType.NAME;
                trait.Description = rowEntityType.DESCRIPTION;

                trait.Status = new CE();
                trait.Status.code = rowEntityType.STATUS_CODE;
                trait.Status.codeSystem = rowEntityType.STATUS_CODE_SYSTEM;
                trait.Status.codeSystemName = rowEntityType.STATUS_CODE_SYSTEM_NAME;
                trait.Status.displayName = rowEntityType.STATUS_DISPLAY_NAME;

                trait.DataType = new CE();
                trait.DataType.code = rowEntityType.DATA_TYPE_CODE;
                trait.DataType.codeSystem = rowEntityType.DATA_TYPE_CODE_SYSTEM;
                trait.DataType.codeSystemName = rowEntityType.DATA_TYPE_CODE_SYSTEM_NAME;
                trait.DataType.displayName = rowEntityType.DATA_TYPE_DISPLAY_NAME;
                return trait;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Check in memory data source for entity type classifier identifier.
        /// </summary>
        /// <param name="entityTypeClassifierIdentifier"></param>
        /// <returns></returns>
        private int SeekEntityTypeClassifier(string entityTypeClassifierIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                // Returns the number of cached classifier rows whose IDENTIFIER equals the
                // argument, and callers compare it only with zero. No cache load happens here, so
                // every caller loads DTOCache first.
                return DTOCache.EntityTypeClassifierDS.ENTITY_TYPE_CLASSIFIER.Select("IDENTIFIER = '" + EscapeFilterValue(entityTypeClassifierIdentifier) + "'").Length;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        ///  Check in memory data source for domain identifier.
        /// </summary>
        /// <param name="domainIdentifier"></param>
        /// <returns></returns>
        private int SeekDomain(string domainIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                // Counts matching DOMAIN rows: zero means the domain is unknown, and above zero
                // means the identifier is in use.
                return DTOCache.DomainDS.DOMAIN.Select("IDENTIFIER = '" + EscapeFilterValue(domainIdentifier) + "'").Length;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        ///  Check in memory data source for entity type identifier.
        /// </summary>
        /// <param name="entityTypeIdentifier"></param>
        /// <returns></returns>
        private int SeekEntityType(string entityTypeIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                // Counts cached ENTITY_TYPE rows with this identifier. Most callers treat zero as
                // unknown, while CreateEntityType treats any positive count as a duplicate.
                return DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "'").Length;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        ///  Check in memory data source for domain on entity type identifier.
        /// </summary>
        /// <param name="domainIdentifier"></param>
        /// <param name="entityTypeIdentifier"></param>
        /// <returns></returns>
        private int SeekEntityTypeOnDomain(string domainIdentifier, string entityTypeIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                // Both conditions must hold in the same row, so the count covers memberships for
                // this exact pair; zero means the entity type is not in that domain.
                return DTOCache.EntityTypeDS.ENTITY_TYPE_ON_DOMAIN.Select("ENTITY_TYPE_IDENTIFIER = '"
                    + EscapeFilterValue(entityTypeIdentifier) + "' AND DOMAIN_IDENTIFIER = '" + EscapeFilterValue(domainIdentifier) + "'").Length;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        ///  Check in memory data source for trait identifier.
        /// </summary>
        /// <param name="traitIdentifier"></param>
        /// <returns></returns>
        private int SeekTrait(string traitIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                // Counts cached TRAIT rows for the identifier. CreateTrait treats a positive count
                // as a duplicate, and the update and removal paths treat zero as an unknown trait.
                return DTOCache.TraitDS.TRAIT.Select("IDENTIFIER = '" + EscapeFilterValue(traitIdentifier) + "'").Length;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        ///  Check in memory data source for trait assignments.
        /// </summary>
        /// <param name="traitIdentifier"></param>
        /// <param name="entityTypeIdentifier"></param>
        /// <returns></returns>
        private int SeekTraitAssignments(string traitIdentifier, string entityTypeIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                // The filter names the entity type first, while the method takes the trait first,
                // matching how its callers pass the two values.
                return DTOCache.TraitAssignmentDS.TRAIT_ASSIGNMENT.Select("ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "' AND TRAIT_IDENTIFIER = '" + EscapeFilterValue(traitIdentifier) + "'").Length;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Check in memory data source for entity type and rim trait cross reference.
        /// </summary>
        /// <param name="traitIdentifier"></param>
        /// <param name="entityTypeIdentifier"></param>
        /// <returns></returns>
        private int SeekEntityTypeTraitCoresp(string traitIdentifier, string entityTypeIdentifier)
        {
            DateTime enter = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodBase.GetCurrentMethod(), enter);
            }

            try
            {
                // Counts TYPE_TRAIT rows for the pair in the correspondence cache.
                // CreateTraitAssignment refuses the assignment when this is zero for a trait
                // checked against an HL7-RIM-V3-Entity type.
                return DTOCache.EntityTypeTraitCorespDS.TYPE_TRAIT.Select("ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "' AND TRAIT_IDENTIFIER = '" + EscapeFilterValue(traitIdentifier) + "'").Length;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, enter); }
            }
        }

        /// <summary>
        /// Escapes a value for use inside a quoted string literal of a DataTable filter expression.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeFilterValue(string value)
        {
            // Doubling each single quote follows the DataColumn expression rule for a quote inside
            // a quoted literal: a'b becomes a''b, which Select reads back as a'b. Null is passed
            // through unchanged, and the callers' string concatenation then places nothing between
            // the quotes.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
