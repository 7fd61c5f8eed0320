/*
 * Carries entity types in ENTITY_TYPE and their domain memberships in ENTITY_TYPE_ON_DOMAIN, a
 * table of domain and entity type identifier pairs. ENTITY_TYPE comes first in Tables, so EisDAL
 * handles it before the pairs. Reads go through DTOEntityType_ENTITY_TYPE and then
 * DTOEntityType_ENTITY_TYPE_ON_DOMAIN, and writes go through ENTITY_TYPE_insert and the like.
 */
using System.Data;

namespace MinoTia.EIS.DTOGenericService
{
    public class DTOEntityType : DataSet
    {
        public DTOEntityType()
        {
            ENTITY_TYPE = new ENTITY_TYPEDataTable();
            ENTITY_TYPE_ON_DOMAIN = new ENTITY_TYPE_ON_DOMAINDataTable();
            Tables.Add(ENTITY_TYPE);
            Tables.Add(ENTITY_TYPE_ON_DOMAIN);
        }

        public ENTITY_TYPEDataTable ENTITY_TYPE { get; private set; }
        public ENTITY_TYPE_ON_DOMAINDataTable ENTITY_TYPE_ON_DOMAIN { get; private set; }

        public class ENTITY_TYPEDataTable : EisDataTable<ENTITY_TYPERow>
        {
            public ENTITY_TYPEDataTable() : base("ENTITY_TYPE", DefinitionColumns)
            {
                // The classifier identifier is added after the seven definition columns, so it is
                // the eighth value passed, $8.
                AddColumns("ENTITY_TYPE_CLASSIFIER_IDENTIFIER");
            }

            public ENTITY_TYPERow NewENTITY_TYPERow() { return (ENTITY_TYPERow)NewRow(); }

            public void AddENTITY_TYPERow(ENTITY_TYPERow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ENTITY_TYPERow(builder); }
        }

        public class ENTITY_TYPERow : DefinitionDataRow
        {
            internal ENTITY_TYPERow(DataRowBuilder builder) : base(builder)
            {
            }

            public string ENTITY_TYPE_CLASSIFIER_IDENTIFIER { get { return GetValue<string>("ENTITY_TYPE_CLASSIFIER_IDENTIFIER"); } set { SetValue("ENTITY_TYPE_CLASSIFIER_IDENTIFIER", value); } }
        }

        public class ENTITY_TYPE_ON_DOMAINDataTable : EisDataTable<ENTITY_TYPE_ON_DOMAINRow>
        {
            /// <summary>
            /// The domain comes first and the entity type second, so a written row sends them as $1
            /// and $2.
            /// </summary>
            public ENTITY_TYPE_ON_DOMAINDataTable() : base("ENTITY_TYPE_ON_DOMAIN", "DOMAIN_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER")
            {
            }

            public ENTITY_TYPE_ON_DOMAINRow NewENTITY_TYPE_ON_DOMAINRow() { return (ENTITY_TYPE_ON_DOMAINRow)NewRow(); }

            public void AddENTITY_TYPE_ON_DOMAINRow(ENTITY_TYPE_ON_DOMAINRow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ENTITY_TYPE_ON_DOMAINRow(builder); }
        }

        /// <summary>
        /// No key is set on the table, so one entity type may pair with any number of domains, and
        /// nothing in this DataSet stops the same pair appearing twice.
        /// </summary>
        public class ENTITY_TYPE_ON_DOMAINRow : EisDataRow
        {
            internal ENTITY_TYPE_ON_DOMAINRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string DOMAIN_IDENTIFIER { get { return GetValue<string>("DOMAIN_IDENTIFIER"); } set { SetValue("DOMAIN_IDENTIFIER", value); } }
            public string ENTITY_TYPE_IDENTIFIER { get { return GetValue<string>("ENTITY_TYPE_IDENTIFIER"); } set { SetValue("ENTITY_TYPE_IDENTIFIER", value); } }
        }
    }
}
