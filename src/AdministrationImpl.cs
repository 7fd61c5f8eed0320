/*
 * Submits the deletion of one entity, identified by domain, entity type and entity identifier, to
 * the data layer and reports failures as typed WCF faults. When the in-memory cache is loaded, the
 * method first checks that the entity type exists, the domain exists and the type is assigned to
 * the domain. It then builds a one-row dataset marked as deleted and passes it to the data layer.
 * Any SQL error state that comes back is mapped onto the matching fault contract, and entry and
 * exit tracing wrap the whole call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.ServiceModel;

using MinoTia.Tracing;
using MinoTia.EIS.DTOGenericService;
using MinoTia.EIS.FaultContracts;
using MinoTia.EIS.DAL;
using MinoTia.EIS.Cache;


namespace MinoTia.EIS.ServiceGenericImplementation
{
    public class AdministrationImpl
    {
        public void PurgeEntity(string domainIdentifier,
                                string entityTypeIdentifier,
                                string entityIdentifier)
        {
            // The start time is captured once so that the exit trace can report it together with
            // the finish time.
            DateTime t = DateTime.UtcNow;

            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(),
                                t);
            // The try/finally makes the exit trace run even when a fault is thrown, whether from
            // the cache checks or from the database call.
            try
            {
                // Check Cache Is Loaded
                if (DTOCache.IsLoaded == true)
                {
                    //Check EntityType
                    if (DTOCache.EntityTypeDS
                        .ENTITY_TYPE
                        .Select("IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) + "'")
                        .Length == 0)
                    {
                        // The checks run in a fixed order (type, domain, assignment), so a caller
                        // with several bad inputs gets only the first matching fault.
                        throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                            new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));
                    }

                    //Check Domain
                    if (DTOCache.DomainDS
                        .DOMAIN
                        .Select("IDENTIFIER = '" + EscapeFilterValue(domainIdentifier) + "'")
                        .Length == 0)
                    {
                        throw new FaultException<DomainIdentifierDoesNotExist>(
                            new DomainIdentifierDoesNotExist(domainIdentifier));
                    }

                    //Check EntityType on Domain
                    if (DTOCache.EntityTypeDS
                        .ENTITY_TYPE_ON_DOMAIN
                        .Select("ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(entityTypeIdentifier) +
                            "' AND DOMAIN_IDENTIFIER = '" + EscapeFilterValue(domainIdentifier) + "'").Length == 0)
                    {
                        throw new FaultException<EntityTypeNotAssignedToDomain>(
                            new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));
                    }
                }

                // When the cache is not loaded, none of the checks above run, and validation rests
                // on the error states the database raises below.
                DTOEntity dtoEntity = new DTOEntity();
                DTOEntity.ENTITYRow entityRow = (DTOEntity.ENTITYRow)dtoEntity.ENTITY.NewENTITYRow();
                entityRow.IDENTIFIER = entityIdentifier;
                entityRow.DOMAIN_IDENTIFIER = domainIdentifier;
                entityRow.ENTITY_TYPE_IDENTIFIER = entityTypeIdentifier;
                dtoEntity.ENTITY.AddENTITYRow(entityRow);

                // Accepting changes moves the new row from Added to Unchanged. Delete then marks
                // it Deleted instead of simply removing an Added row, which would leave nothing
                // for the data layer to send.
                entityRow.AcceptChanges();

                entityRow.Delete();

                try
                {
                    EisDAL.UpdateData<DataSet>(dtoEntity);
                }
                catch (SqlException ex)
                {
                    // The SQL error's State field carries the application error code, so it is
                    // cast to the enum to pick the fault.
                    switch ((EIS_ERROR_CODE)ex.State)
                    {
                        case EIS_ERROR_CODE.ENTITY_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityIdentifierDoesNotExist>(
                                new EntityIdentifierDoesNotExist(entityIdentifier));

                        case EIS_ERROR_CODE.ENTITY_IS_ACTIVE:
                            throw new FaultException<EntityIsActive>(
                                new EntityIsActive(entityIdentifier));

                        case EIS_ERROR_CODE.DOMAIN_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<DomainIdentifierDoesNotExist>(
                                new DomainIdentifierDoesNotExist(domainIdentifier));

                        case EIS_ERROR_CODE.ENTITY_TYPE_IDENTIFIER_DOES_NOT_EXIST:
                            throw new FaultException<EntityTypeIdentifierDoesNotExist>(
                                new EntityTypeIdentifierDoesNotExist(entityTypeIdentifier));

                        case EIS_ERROR_CODE.ENTITY_TYPE_NOT_ASSIGNED_TO_DOMAIN:
                            throw new FaultException<EntityTypeNotAssignedToDomain>(
                                new EntityTypeNotAssignedToDomain(domainIdentifier, entityTypeIdentifier));

                        case EIS_ERROR_CODE.IDENTIFIER_NOT_ASSIGNED_TO_ENTITY_TYPE_ON_DOMAIN:
                            throw new FaultException<EntityIdentifierNotAssignedToEntityTypeOnDomain>(
                                new EntityIdentifierNotAssignedToEntityTypeOnDomain(domainIdentifier, entityTypeIdentifier, entityIdentifier));

                        case EIS_ERROR_CODE.LINK_ALREADY_EXIST:
                            throw new FaultException<LinkAlreadyExist>(
                                new LinkAlreadyExist());

                            // An unrecognised state still becomes a fault, carrying the SQL
                            // message as an UnexpectedError.
                            default:
                                throw new FaultException<UnexpectedError>(
                            new UnexpectedError(ex.Message));
                    }
                }
                catch (Exception ex)
                {
                    // Faults thrown inside the SqlException handler are not caught here, because
                    // sibling catch clauses do not catch each other's exceptions. Only other
                    // non-SQL failures from the data layer are wrapped as UnexpectedError.
                    throw new FaultException<UnexpectedError>(
                                        new UnexpectedError(ex.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(),
                                    DateTime.UtcNow, t);
            }
        }

        private static string EscapeFilterValue(string value)
        {
            // Doubling single quotes keeps the value a literal inside a DataTable.Select filter,
            // so "a'b" becomes "a''b". A null input returns null, and string concatenation then
            // turns it into an empty literal, as in IDENTIFIER = ''.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
