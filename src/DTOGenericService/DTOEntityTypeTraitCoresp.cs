using System.Data;

namespace MinoTia.EIS.DTOGenericService
{
    /// <summary>
    /// The traits that a RIM entity type may carry although they are not trait values.
    /// </summary>
    public class DTOEntityTypeTraitCoresp : DataSet
    {
        public DTOEntityTypeTraitCoresp()
        {
            TYPE_TRAIT = new TYPE_TRAITDataTable();
            Tables.Add(TYPE_TRAIT);
        }

        public TYPE_TRAITDataTable TYPE_TRAIT { get; private set; }

        public class TYPE_TRAITDataTable : EisDataTable<DataRow>
        {
            public TYPE_TRAITDataTable() : base("TYPE_TRAIT", "ENTITY_TYPE_IDENTIFIER", "TRAIT_IDENTIFIER")
            {
            }
        }
    }
}
