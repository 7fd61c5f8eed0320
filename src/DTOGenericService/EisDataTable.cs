using System;
using System.Data;
using System.Linq;

namespace MinoTia.EIS.DTOGenericService
{
    /// <summary>
    /// What every typed table repeats: its columns, its row count and its row type, so that rows
    /// it creates and the arrays Select returns are of that type.
    /// </summary>
    public abstract class EisDataTable<TRow> : DataTable where TRow : DataRow
    {
        public static readonly string[] StatusColumns =
            { "STATUS_CODE", "STATUS_CODE_SYSTEM", "STATUS_CODE_SYSTEM_NAME", "STATUS_DISPLAY_NAME" };

        public static readonly string[] DefinitionColumns =
            new string[] { "IDENTIFIER", "NAME", "DESCRIPTION" }.Concat(StatusColumns).ToArray();

        protected EisDataTable(string tableName, params string[] columnNames) : base(tableName)
        {
            AddColumns(columnNames);
        }

        public int Count
        {
            get { return Rows.Count; }
        }

        protected void AddColumns(params string[] columnNames)
        {
            foreach (string columnName in columnNames)
            {
                Columns.Add(columnName, typeof(string));
            }
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }
    }

    /// <summary>
    /// The base of the typed rows: a column holding DBNull reads as the type's default (null for a
    /// string), and null is written as DBNull.
    /// </summary>
    public abstract class EisDataRow : DataRow
    {
        protected EisDataRow(DataRowBuilder builder) : base(builder)
        {
        }

        protected T GetValue<T>(string columnName)
        {
            return IsNull(columnName) ? default(T) : (T)this[columnName];
        }

        protected void SetValue(string columnName, object value)
        {
            this[columnName] = value ?? DBNull.Value;
        }
    }

    /// <summary>
    /// A row with the four status columns.
    /// </summary>
    public abstract class StatusDataRow : EisDataRow
    {
        protected StatusDataRow(DataRowBuilder builder) : base(builder)
        {
        }

        public string STATUS_CODE { get { return GetValue<string>("STATUS_CODE"); } set { SetValue("STATUS_CODE", value); } }
        public string STATUS_CODE_SYSTEM { get { return GetValue<string>("STATUS_CODE_SYSTEM"); } set { SetValue("STATUS_CODE_SYSTEM", value); } }
        public string STATUS_CODE_SYSTEM_NAME { get { return GetValue<string>("STATUS_CODE_SYSTEM_NAME"); } set { SetValue("STATUS_CODE_SYSTEM_NAME", value); } }
        public string STATUS_DISPLAY_NAME { get { return GetValue<string>("STATUS_DISPLAY_NAME"); } set { SetValue("STATUS_DISPLAY_NAME", value); } }
    }

    /// <summary>
    /// A row of a definition table: identifier, name, description and status.
    /// </summary>
    public abstract class DefinitionDataRow : StatusDataRow
    {
        protected DefinitionDataRow(DataRowBuilder builder) : base(builder)
        {
        }

        public string IDENTIFIER { get { return GetValue<string>("IDENTIFIER"); } set { SetValue("IDENTIFIER", value); } }
        public string NAME { get { return GetValue<string>("NAME"); } set { SetValue("NAME", value); } }
        public string DESCRIPTION { get { return GetValue<string>("DESCRIPTION"); } set { SetValue("DESCRIPTION", value); } }
    }
}
