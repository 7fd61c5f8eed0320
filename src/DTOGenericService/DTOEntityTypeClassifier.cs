/*
 * Holds entity type classifiers in one ENTITY_TYPE_CLASSIFIER table of the seven definition string
 * columns. It is read through DTOEntityTypeClassifier_ENTITY_TYPE_CLASSIFIER and written through
 * ENTITY_TYPE_CLASSIFIER_insert, _update or _delete.
 */
using System.Data;

namespace MinoTia.EIS.DTOGenericService
{
    public class DTOEntityTypeClassifier : DataSet
    {
        public DTOEntityTypeClassifier()
        {
            ENTITY_TYPE_CLASSIFIER = new ENTITY_TYPE_CLASSIFIERDataTable();
            Tables.Add(ENTITY_TYPE_CLASSIFIER);
        }

        public ENTITY_TYPE_CLASSIFIERDataTable ENTITY_TYPE_CLASSIFIER { get; private set; }

        public class ENTITY_TYPE_CLASSIFIERDataTable : EisDataTable<ENTITY_TYPE_CLASSIFIERRow>
        {
            public ENTITY_TYPE_CLASSIFIERDataTable() : base("ENTITY_TYPE_CLASSIFIER", DefinitionColumns)
            {
            }

            public ENTITY_TYPE_CLASSIFIERRow NewENTITY_TYPE_CLASSIFIERRow() { return (ENTITY_TYPE_CLASSIFIERRow)NewRow(); }

            public void AddENTITY_TYPE_CLASSIFIERRow(ENTITY_TYPE_CLASSIFIERRow row) { Rows.Add(row); }

            /// <summary>
            /// This makes NewRow build an ENTITY_TYPE_CLASSIFIERRow, so the cast in
            /// NewENTITY_TYPE_CLASSIFIERRow holds.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ENTITY_TYPE_CLASSIFIERRow(builder); }
        }

        public class ENTITY_TYPE_CLASSIFIERRow : DefinitionDataRow
        {
            internal ENTITY_TYPE_CLASSIFIERRow(DataRowBuilder builder) : base(builder)
            {
            }
        }
    }
}
