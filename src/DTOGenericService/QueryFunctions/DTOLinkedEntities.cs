/*
 * Typed DataSets for link queries. DTOLinkedEntitiesParam carries a PARAMETERS table filled by
 * position, and DTOLinkedEntities returns the linked entities as ENTITY_LINK rows.
 * DTOConflictingEntities returns pairs in a wider ENTITY_LINK table whose first three columns have
 * the same names. Its row type derives from the DTOLinkedEntities row, so the three inherited
 * accessors, which read by column name, work unchanged on the wider table, and only the LINKED_
 * columns need new properties. The two ENTITY_LINKDataTable classes are separate nested types that
 * share a table name.
 */
using System.Data;

namespace MinoTia.EIS.DTOGenericService.QueryFunctions
{
    /// <summary>
    /// The parameters of a link query: the entity (or null), its type, the domain list as XML (or
    /// null for every domain) and the link type.
    /// </summary>
    public class DTOLinkedEntitiesParam : DataSet
    {
        public DTOLinkedEntitiesParam()
        {
            PARAMETERS = new PARAMETERSDataTable();
            Tables.Add(PARAMETERS);
        }

        public PARAMETERSDataTable PARAMETERS { get; private set; }

        public class PARAMETERSDataTable : EisDataTable<DataRow>
        {
            public PARAMETERSDataTable()
                : base("PARAMETERS", "DOMAIN_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER", "ENTITY_IDENTIFIER", "DOMAIN_XML", "LINK_TYPE")
            {
            }

            public void AddPARAMETERSRow(string DOMAIN_IDENTIFIER, string ENTITY_TYPE_IDENTIFIER, string ENTITY_IDENTIFIER,
                                         string DOMAIN_XML, string LINK_TYPE)
            {
                // Values go in by position, so this order must match the column order given to the
                // base constructor: domain, entity type, entity, domain XML, then link type.
                Rows.Add(DOMAIN_IDENTIFIER, ENTITY_TYPE_IDENTIFIER, ENTITY_IDENTIFIER, DOMAIN_XML, LINK_TYPE);
            }
        }
    }

    /// <summary>
    /// The entities linked to the one asked for.
    /// </summary>
    public class DTOLinkedEntities : DataSet
    {
        public DTOLinkedEntities()
        {
            ENTITY_LINK = new ENTITY_LINKDataTable();
            Tables.Add(ENTITY_LINK);
        }

        public ENTITY_LINKDataTable ENTITY_LINK { get; private set; }

        public class ENTITY_LINKDataTable : EisDataTable<ENTITY_LINKRow>
        {
            public ENTITY_LINKDataTable() : base("ENTITY_LINK", "ENTITY_IDENTIFIER", "DOMAIN_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER")
            {
            }

            /// <summary>
            /// Makes NewRow produce ENTITY_LINKRow for this table.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ENTITY_LINKRow(builder); }
        }

        public class ENTITY_LINKRow : EisDataRow
        {
            /// <summary>
            /// Because this constructor is protected internal, the derived row in
            /// DTOConflictingEntities can call it as its base constructor.
            /// </summary>
            protected internal ENTITY_LINKRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string ENTITY_IDENTIFIER { get { return GetValue<string>("ENTITY_IDENTIFIER"); } }
            public string DOMAIN_IDENTIFIER { get { return GetValue<string>("DOMAIN_IDENTIFIER"); } }
            public string ENTITY_TYPE_IDENTIFIER { get { return GetValue<string>("ENTITY_TYPE_IDENTIFIER"); } }
        }
    }

    /// <summary>
    /// Pairs of conflicting entities: each row an entity and the one it conflicts with.
    /// </summary>
    public class DTOConflictingEntities : DataSet
    {
        public DTOConflictingEntities()
        {
            ENTITY_LINK = new ENTITY_LINKDataTable();
            Tables.Add(ENTITY_LINK);
        }

        public ENTITY_LINKDataTable ENTITY_LINK { get; private set; }

        public class ENTITY_LINKDataTable : EisDataTable<ENTITY_LINKRow>
        {
            public ENTITY_LINKDataTable()
                : base("ENTITY_LINK", "ENTITY_IDENTIFIER", "DOMAIN_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER",
                       "LINKED_ENTITY_IDENTIFIER", "LINKED_DOMAIN_IDENTIFIER", "LINKED_ENTITY_TYPE_IDENTIFIER")
            {
            }

            /// <summary>
            /// Produces the derived row, which also exposes the inherited ENTITY_IDENTIFIER,
            /// DOMAIN_IDENTIFIER and ENTITY_TYPE_IDENTIFIER properties.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ENTITY_LINKRow(builder); }
        }

        public class ENTITY_LINKRow : DTOLinkedEntities.ENTITY_LINKRow
        {
            internal ENTITY_LINKRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// The LINKED_ columns describe the other entity of the pair, in the same three parts
            /// as the inherited columns.
            /// </summary>
            public string LINKED_ENTITY_IDENTIFIER { get { return GetValue<string>("LINKED_ENTITY_IDENTIFIER"); } }
            public string LINKED_DOMAIN_IDENTIFIER { get { return GetValue<string>("LINKED_DOMAIN_IDENTIFIER"); } }
            public string LINKED_ENTITY_TYPE_IDENTIFIER { get { return GetValue<string>("LINKED_ENTITY_TYPE_IDENTIFIER"); } }
        }
    }
}
