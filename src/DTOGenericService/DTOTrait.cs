/*
 * Holds traits in one TRAIT table of twelve columns: the seven definition columns, four data type
 * code strings and the boolean IS_TRAIT_VALUE. That order is also the argument order EisDAL uses
 * when it writes a row, so these values are $8 to $12.
 */
using System.Data;

namespace MinoTia.EIS.DTOGenericService
{
    public class DTOTrait : DataSet
    {
        public DTOTrait()
        {
            TRAIT = new TRAITDataTable();
            Tables.Add(TRAIT);
        }

        public TRAITDataTable TRAIT { get; private set; }

        public class TRAITDataTable : EisDataTable<TRAITRow>
        {
            public TRAITDataTable() : base("TRAIT", DefinitionColumns)
            {
                AddColumns("DATA_TYPE_CODE", "DATA_TYPE_CODE_SYSTEM", "DATA_TYPE_CODE_SYSTEM_NAME", "DATA_TYPE_DISPLAY_NAME");
                // This is the only non-string column and the last one. Its getter reads DBNull as
                // false, so through the typed row an unset flag cannot be told from false.
                Columns.Add("IS_TRAIT_VALUE", typeof(bool));
            }

            public TRAITRow NewTRAITRow() { return (TRAITRow)NewRow(); }

            public void AddTRAITRow(TRAITRow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new TRAITRow(builder); }
        }

        public class TRAITRow : DefinitionDataRow
        {
            internal TRAITRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string DATA_TYPE_CODE { get { return GetValue<string>("DATA_TYPE_CODE"); } set { SetValue("DATA_TYPE_CODE", value); } }
            public string DATA_TYPE_CODE_SYSTEM { get { return GetValue<string>("DATA_TYPE_CODE_SYSTEM"); } set { SetValue("DATA_TYPE_CODE_SYSTEM", value); } }
            public string DATA_TYPE_CODE_SYSTEM_NAME { get { return GetValue<string>("DATA_TYPE_CODE_SYSTEM_NAME"); } set { SetValue("DATA_TYPE_CODE_SYSTEM_NAME", value); } }
            public string DATA_TYPE_DISPLAY_NAME { get { return GetValue<string>("DATA_TYPE_DISPLAY_NAME"); } set { SetValue("DATA_TYPE_DISPLAY_NAME", value); } }
            public bool IS_TRAIT_VALUE { get { return GetValue<bool>("IS_TRAIT_VALUE"); } set { SetValue("IS_TRAIT_VALUE", value); } }
        }
    }
}
