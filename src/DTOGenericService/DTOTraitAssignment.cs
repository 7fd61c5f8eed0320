/*
 * Holds the assignment of traits to entity types in one TRAIT_ASSIGNMENT table of seven columns.
 * The trait identifier comes before the entity type identifier, followed by four status columns
 * and the IS_MANDATORY flag, and the stored functions receive them in that positional order.
 */
using System.Data;

namespace MinoTia.EIS.DTOGenericService
{
    public class DTOTraitAssignment : DataSet
    {
        public DTOTraitAssignment()
        {
            TRAIT_ASSIGNMENT = new TRAIT_ASSIGNMENTDataTable();
            Tables.Add(TRAIT_ASSIGNMENT);
        }

        public TRAIT_ASSIGNMENTDataTable TRAIT_ASSIGNMENT { get; private set; }

        public class TRAIT_ASSIGNMENTDataTable : EisDataTable<TRAIT_ASSIGNMENTRow>
        {
            public TRAIT_ASSIGNMENTDataTable() : base("TRAIT_ASSIGNMENT", "TRAIT_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER")
            {
                AddColumns(StatusColumns);
                // The flag is typed bool and placed last, as $7; a DBNull flag reads as false
                // through IS_MANDATORY.
                Columns.Add("IS_MANDATORY", typeof(bool));
            }

            public TRAIT_ASSIGNMENTRow NewTRAIT_ASSIGNMENTRow() { return (TRAIT_ASSIGNMENTRow)NewRow(); }

            public void AddTRAIT_ASSIGNMENTRow(TRAIT_ASSIGNMENTRow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new TRAIT_ASSIGNMENTRow(builder); }
        }

        /// <summary>
        /// No key is set on the table, so a repeated trait and entity type pair is not refused
        /// here.
        /// </summary>
        public class TRAIT_ASSIGNMENTRow : StatusDataRow
        {
            internal TRAIT_ASSIGNMENTRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string TRAIT_IDENTIFIER { get { return GetValue<string>("TRAIT_IDENTIFIER"); } set { SetValue("TRAIT_IDENTIFIER", value); } }
            public string ENTITY_TYPE_IDENTIFIER { get { return GetValue<string>("ENTITY_TYPE_IDENTIFIER"); } set { SetValue("ENTITY_TYPE_IDENTIFIER", value); } }
            public bool IS_MANDATORY { get { return GetValue<bool>("IS_MANDATORY"); } set { SetValue("IS_MANDATORY", value); } }
        }
    }
}
