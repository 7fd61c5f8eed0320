/*
 * Two typed DataSets for a merge. DTOEntityMergeParam holds a PARAMETERS table that is filled
 * through AddPARAMETERSRow. DTOEntityMerge holds ENTITY_MERGE, whose rows are ENTITY_MERGERow so
 * that IDENTIFIER reads as a property. Each constructor creates its table and adds it to Tables,
 * so the property and the set's table collection hold the same object.
 */
using System.Data;

namespace MinoTia.EIS.DTOGenericService.EntityManagement
{
    /// <summary>
    /// The parameters of a merge: the two entities, their domain and type, the operation (MERGE,
    /// UNDOMERGE or UNMERGE) and whether the deprecated entity ends inactive.
    /// </summary>
    public class DTOEntityMergeParam : DataSet
    {
        public DTOEntityMergeParam()
        {
            PARAMETERS = new PARAMETERSDataTable();
            Tables.Add(PARAMETERS);
        }

        public PARAMETERSDataTable PARAMETERS { get; private set; }

        public class PARAMETERSDataTable : EisDataTable<DataRow>
        {
            public PARAMETERSDataTable()
                : base("PARAMETERS", "FIRST_ENTITY_IDENTIFIER", "SECOND_ENTITY_IDENTIFIER", "DOMAIN_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER", "OPERATION")
            {
                // INACTIVATE is added in the body, after the base constructor has set up the five
                // named columns, so it becomes the sixth and last column.
                Columns.Add("INACTIVATE", typeof(bool));
            }

            public void AddPARAMETERSRow(string FIRST_ENTITY_IDENTIFIER, string SECOND_ENTITY_IDENTIFIER, string DOMAIN_IDENTIFIER,
                                         string ENTITY_TYPE_IDENTIFIER, string OPERATION, bool INACTIVATE)
            {
                // Rows.Add fills columns by position, so the arguments must follow column order
                // with INACTIVATE last. Reordering either the columns or the parameters would put
                // values in the wrong columns.
                Rows.Add(FIRST_ENTITY_IDENTIFIER, SECOND_ENTITY_IDENTIFIER, DOMAIN_IDENTIFIER, ENTITY_TYPE_IDENTIFIER, OPERATION, INACTIVATE);
            }
        }
    }

    /// <summary>
    /// The deprecated entity of the merge.
    /// </summary>
    public class DTOEntityMerge : DataSet
    {
        public DTOEntityMerge()
        {
            ENTITY_MERGE = new ENTITY_MERGEDataTable();
            Tables.Add(ENTITY_MERGE);
        }

        public ENTITY_MERGEDataTable ENTITY_MERGE { get; private set; }

        public class ENTITY_MERGEDataTable : EisDataTable<ENTITY_MERGERow>
        {
            public ENTITY_MERGEDataTable() : base("ENTITY_MERGE", "IDENTIFIER")
            {
            }

            /// <summary>
            /// DataTable.NewRow builds its rows through this override, so each row of the table is
            /// an ENTITY_MERGERow rather than a plain DataRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ENTITY_MERGERow(builder); }
        }

        public class ENTITY_MERGERow : EisDataRow
        {
            internal ENTITY_MERGERow(DataRowBuilder builder) : base(builder)
            {
            }

            public string IDENTIFIER { get { return GetValue<string>("IDENTIFIER"); } }

            /// <summary>
            /// Tests the cell for DBNull through DataRow.IsNull, so a caller can check it before
            /// reading IDENTIFIER.
            /// </summary>
            public bool IsIDENTIFIERNull() { return IsNull("IDENTIFIER"); }
        }
    }
}
