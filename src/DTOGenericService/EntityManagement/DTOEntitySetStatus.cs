using System;
using System.Data;

namespace MinoTia.EIS.DTOGenericService.EntityManagement
{
    /// <summary>
    /// The parameters of a status change: the entity, its new status, when and in which transaction.
    /// </summary>
    public class DTOEntitySetStatusParam : DataSet
    {
        public DTOEntitySetStatusParam()
        {
            PARAMETERS = new PARAMETERSDataTable();
            Tables.Add(PARAMETERS);
        }

        public PARAMETERSDataTable PARAMETERS { get; private set; }

        public class PARAMETERSDataTable : EisDataTable<DataRow>
        {
            public PARAMETERSDataTable() : base("PARAMETERS", "ENTITY_IDENTIFIER", "DOMAIN_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER", "STATUS_CODE")
            {
                Columns.Add("OCCURING_TIME", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                AddColumns("TRANSACTION_ID");
            }

            public void AddPARAMETERSRow(string ENTITY_IDENTIFIER, string DOMAIN_IDENTIFIER, string ENTITY_TYPE_IDENTIFIER,
                                         string STATUS_CODE, DateTime OCCURING_TIME, string TRANSACTION_ID)
            {
                Rows.Add(ENTITY_IDENTIFIER, DOMAIN_IDENTIFIER, ENTITY_TYPE_IDENTIFIER, STATUS_CODE, OCCURING_TIME, TRANSACTION_ID);
            }
        }
    }

    /// <summary>
    /// The entity with the status it was given.
    /// </summary>
    public class DTOEntitySetStatus : DataSet
    {
        public DTOEntitySetStatus()
        {
            Tables.Add("ENTITY");
        }
    }
}
