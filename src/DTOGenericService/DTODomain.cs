/*
 * Holds domains in one DOMAIN table of seven string columns: identifier, name, description and the
 * four status columns. Rows are reached as DOMAINRow through the typed table.
 */
using System.Data;

namespace MinoTia.EIS.DTOGenericService
{
    public class DTODomain : DataSet
    {
        public DTODomain()
        {
            DOMAIN = new DOMAINDataTable();
            Tables.Add(DOMAIN);
        }

        public DOMAINDataTable DOMAIN { get; private set; }

        public class DOMAINDataTable : EisDataTable<DOMAINRow>
        {
            public DOMAINDataTable() : base("DOMAIN", DefinitionColumns)
            {
            }

            public DOMAINRow NewDOMAINRow() { return (DOMAINRow)NewRow(); }

            public void AddDOMAINRow(DOMAINRow row) { Rows.Add(row); }

            /// <summary>
            /// This makes NewRow build a DOMAINRow, which the cast in NewDOMAINRow relies on.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new DOMAINRow(builder); }
        }

        public class DOMAINRow : DefinitionDataRow
        {
            internal DOMAINRow(DataRowBuilder builder) : base(builder)
            {
            }
        }
    }
}
