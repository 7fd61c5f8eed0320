/*
 * Extends the DataSet of DTODomain with an ENTITY_TYPE table. Each of its rows pairs a domain
 * identifier with an entity type and that type's classifier, giving the identifier and name of
 * each. The base constructor runs first, so its tables are already in Tables when ENTITY_TYPE is
 * added after them.
 */
using System.Data;

namespace MinoTia.EIS.DTOGenericService.QueryFunctions
{
    /// <summary>
    /// Every domain, as in DTODomain, and per domain its entity types with their classifier.
    /// </summary>
    public class DTOGetSupportedDomains : DTODomain
    {
        public DTOGetSupportedDomains()
        {
            ENTITY_TYPE = new ENTITY_TYPEDataTable();
            Tables.Add(ENTITY_TYPE);
        }

        public ENTITY_TYPEDataTable ENTITY_TYPE { get; private set; }

        public class ENTITY_TYPEDataTable : EisDataTable<ENTITY_TYPERow>
        {
            public ENTITY_TYPEDataTable()
                : base("ENTITY_TYPE", "DOMAIN_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER", "ENTITY_TYPE_NAME",
                       "ENTITY_TYPE_CLASSIFIER_IDENTIFIER", "ENTITY_TYPE_CLASSIFIER_NAME")
            {
            }

            /// <summary>
            /// Makes NewRow produce ENTITY_TYPERow, so the typed properties below are available on
            /// every row of the table.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ENTITY_TYPERow(builder); }
        }

        public class ENTITY_TYPERow : EisDataRow
        {
            internal ENTITY_TYPERow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// DOMAIN_IDENTIFIER is the column that ties this row to its domain.
            /// </summary>
            public string DOMAIN_IDENTIFIER { get { return GetValue<string>("DOMAIN_IDENTIFIER"); } }
            public string ENTITY_TYPE_IDENTIFIER { get { return GetValue<string>("ENTITY_TYPE_IDENTIFIER"); } }
            public string ENTITY_TYPE_NAME { get { return GetValue<string>("ENTITY_TYPE_NAME"); } }
            public string ENTITY_TYPE_CLASSIFIER_IDENTIFIER { get { return GetValue<string>("ENTITY_TYPE_CLASSIFIER_IDENTIFIER"); } }
            public string ENTITY_TYPE_CLASSIFIER_NAME { get { return GetValue<string>("ENTITY_TYPE_CLASSIFIER_NAME"); } }
        }
    }
}
