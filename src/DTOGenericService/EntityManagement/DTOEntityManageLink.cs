/*
 * Holds the parameters of a link change and the table its result is read into. When passed as the
 * parameter DataSet of EisDAL.GetData, the first row of PARAMETERS becomes the argument list, in
 * column order, of the stored function.
 */
using System.Data;

namespace MinoTia.EIS.DTOGenericService.EntityManagement
{
    /// <summary>
    /// The parameters of a link change: both entities by domain, type and identifier, and the
    /// operation (LINK or UNLINK).
    /// </summary>
    public class DTOEntityManageLinkParam : DataSet
    {
        public DTOEntityManageLinkParam()
        {
            PARAMETERS = new PARAMETERSDataTable();
            Tables.Add(PARAMETERS);
        }

        public PARAMETERSDataTable PARAMETERS { get; private set; }

        public class PARAMETERSDataTable : EisDataTable<DataRow>
        {
            public PARAMETERSDataTable()
                : base("PARAMETERS", "FIRST_DOMAIN_IDENTIFIER", "FIRST_ENTITY_TYPE_IDENTIFIER", "FIRST_ENTITY_IDENTIFIER",
                       "SECOND_DOMAIN_IDENTIFIER", "SECOND_ENTITY_TYPE_IDENTIFIER", "SECOND_ENTITY_IDENTIFIER", "OPERATION")
            {
            }

            /// <summary>
            /// Call this once before the DataSet is passed on. GetData reads Rows[0], which throws
            /// on an empty table, and it ignores any further rows.
            /// </summary>
            public void AddPARAMETERSRow(string FIRST_DOMAIN_IDENTIFIER, string FIRST_ENTITY_TYPE_IDENTIFIER, string FIRST_ENTITY_IDENTIFIER,
                                         string SECOND_DOMAIN_IDENTIFIER, string SECOND_ENTITY_TYPE_IDENTIFIER, string SECOND_ENTITY_IDENTIFIER,
                                         string OPERATION)
            {
                // Values go in column order, so the first entity's domain is $1 and OPERATION is
                // $7.
                Rows.Add(FIRST_DOMAIN_IDENTIFIER, FIRST_ENTITY_TYPE_IDENTIFIER, FIRST_ENTITY_IDENTIFIER,
                         SECOND_DOMAIN_IDENTIFIER, SECOND_ENTITY_TYPE_IDENTIFIER, SECOND_ENTITY_IDENTIFIER, OPERATION);
            }
        }
    }

    /// <summary>
    /// The link that was recorded.
    /// </summary>
    public class DTOEntityManageLink : DataSet
    {
        public DTOEntityManageLink()
        {
            // The table starts with no columns, and DataTable.Load creates them from the reader's
            // result columns.
            Tables.Add("ENTITY_LINK");
        }
    }
}
