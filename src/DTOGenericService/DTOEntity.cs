/*
 * Carries entities and their trait values as two tables, ENTITY then TRAIT_VALUE, in that order in
 * Tables. EisDAL reads them through DTOEntity_ENTITY and then DTOEntity_TRAIT_VALUE, and it writes
 * ENTITY rows before TRAIT_VALUE rows. EisDAL passes a row's values by column position, so the
 * column order set here is the argument order of each stored function.
 */
using System;
using System.Data;

namespace MinoTia.EIS.DTOGenericService
{
    public class DTOEntity : DataSet
    {
        public DTOEntity()
        {
            ENTITY = new ENTITYDataTable();
            TRAIT_VALUE = new TRAIT_VALUEDataTable();
            Tables.Add(ENTITY);
            Tables.Add(TRAIT_VALUE);
        }

        public ENTITYDataTable ENTITY { get; private set; }
        public TRAIT_VALUEDataTable TRAIT_VALUE { get; private set; }

        public class ENTITYDataTable : EisDataTable<ENTITYRow>
        {
            /// <summary>
            /// There are seven string columns: identifier, domain and entity type, then the four
            /// status columns added next. A written row sends them as $1 to $7.
            /// </summary>
            public ENTITYDataTable() : base("ENTITY", "IDENTIFIER", "DOMAIN_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER")
            {
                AddColumns(StatusColumns);
            }

            public ENTITYRow NewENTITYRow() { return (ENTITYRow)NewRow(); }

            public void AddENTITYRow(ENTITYRow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ENTITYRow(builder); }
        }

        public class ENTITYRow : StatusDataRow
        {
            internal ENTITYRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string IDENTIFIER { get { return GetValue<string>("IDENTIFIER"); } set { SetValue("IDENTIFIER", value); } }
            public string DOMAIN_IDENTIFIER { get { return GetValue<string>("DOMAIN_IDENTIFIER"); } set { SetValue("DOMAIN_IDENTIFIER", value); } }
            public string ENTITY_TYPE_IDENTIFIER { get { return GetValue<string>("ENTITY_TYPE_IDENTIFIER"); } set { SetValue("ENTITY_TYPE_IDENTIFIER", value); } }
        }

        public class TRAIT_VALUEDataTable : EisDataTable<TRAIT_VALUERow>
        {
            /// <summary>
            /// Five string columns come first, then one column per value kind, nine in all. A
            /// written row sends them as $1 to $9 in this order.
            /// </summary>
            public TRAIT_VALUEDataTable()
                : base("TRAIT_VALUE", "ENTITY_IDENTIFIER", "DOMAIN_IDENTIFIER", "ENTITY_TYPE_IDENTIFIER", "TRAIT_IDENTIFIER", "TRAIT_VALUE_STRING")
            {
                Columns.Add("TRAIT_VALUE_REAL", typeof(float));
                Columns.Add("TRAIT_VALUE_INTEGER", typeof(int));
                // In Utc mode the column holds its DateTime values as UTC.
                Columns.Add("TRAIT_VALUE_DATETIME", typeof(DateTime)).DateTimeMode = DataSetDateTime.Utc;
                Columns.Add("TRAIT_VALUE_BYTE", typeof(byte[]));
            }

            public TRAIT_VALUERow NewTRAIT_VALUERow() { return (TRAIT_VALUERow)NewRow(); }

            public void AddTRAIT_VALUERow(TRAIT_VALUERow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new TRAIT_VALUERow(builder); }
        }

        /// <summary>
        /// A row names its entity by entity, domain and entity type identifiers. The DataSet sets
        /// no relation or key, so nothing here checks that a matching ENTITY row exists.
        /// </summary>
        public class TRAIT_VALUERow : EisDataRow
        {
            internal TRAIT_VALUERow(DataRowBuilder builder) : base(builder)
            {
            }

            public string ENTITY_IDENTIFIER { get { return GetValue<string>("ENTITY_IDENTIFIER"); } set { SetValue("ENTITY_IDENTIFIER", value); } }
            public string DOMAIN_IDENTIFIER { get { return GetValue<string>("DOMAIN_IDENTIFIER"); } set { SetValue("DOMAIN_IDENTIFIER", value); } }
            public string ENTITY_TYPE_IDENTIFIER { get { return GetValue<string>("ENTITY_TYPE_IDENTIFIER"); } set { SetValue("ENTITY_TYPE_IDENTIFIER", value); } }
            public string TRAIT_IDENTIFIER { get { return GetValue<string>("TRAIT_IDENTIFIER"); } set { SetValue("TRAIT_IDENTIFIER", value); } }
            public string TRAIT_VALUE_STRING { get { return GetValue<string>("TRAIT_VALUE_STRING"); } set { SetValue("TRAIT_VALUE_STRING", value); } }
            /// <summary>
            /// The value getters return the type's default on DBNull. An unset real or integer
            /// therefore reads as 0 and an unset date as DateTime.MinValue, the same as a stored
            /// zero or minimum.
            /// </summary>
            public float TRAIT_VALUE_REAL { get { return GetValue<float>("TRAIT_VALUE_REAL"); } set { SetValue("TRAIT_VALUE_REAL", value); } }
            public int TRAIT_VALUE_INTEGER { get { return GetValue<int>("TRAIT_VALUE_INTEGER"); } set { SetValue("TRAIT_VALUE_INTEGER", value); } }
            public DateTime TRAIT_VALUE_DATETIME { get { return GetValue<DateTime>("TRAIT_VALUE_DATETIME"); } set { SetValue("TRAIT_VALUE_DATETIME", value); } }
            /// <summary>
            /// Null is written as DBNull. The float, int and DateTime setters above cannot clear a
            /// cell, since their arguments are never null.
            /// </summary>
            public byte[] TRAIT_VALUE_BYTE { get { return GetValue<byte[]>("TRAIT_VALUE_BYTE"); } set { SetValue("TRAIT_VALUE_BYTE", value); } }
        }
    }
}
