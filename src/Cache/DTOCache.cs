/*
 * Keeps six metadata DataSets as static properties. Each one is replaced by a fresh read through
 * EisDAL.GetData with an empty parameter DataSet, so each stored function is called without
 * arguments. LoadCache runs the five single-set loaders, then the trait correspondence read, which
 * has no loader of its own, and only then sets IsLoaded.
 */
using System.Data;
using MinoTia.EIS.DAL;
using MinoTia.EIS.DTOGenericService;

namespace MinoTia.EIS.Cache
{
    /// <summary>
    /// The metadata held in memory, each DataSet filled from the database through EisDAL.
    /// </summary>
    public static class DTOCache
    {
        /// <summary>
        /// This becomes true only after every load in LoadCache returns. A failing load throws
        /// first, so sets already replaced stay in place and this call leaves IsLoaded unchanged.
        /// </summary>
        public static bool IsLoaded { get; set; }

        public static DTODomain DomainDS { get; private set; }
        public static DTOEntityType EntityTypeDS { get; private set; }
        public static DTOEntityTypeClassifier EntityTypeClassifierDS { get; private set; }
        public static DTOTrait TraitDS { get; private set; }
        public static DTOTraitAssignment TraitAssignmentDS { get; private set; }
        public static DTOEntityTypeTraitCoresp EntityTypeTraitCorespDS { get; private set; }

        public static void LoadCache()
        {
            LoadDomains();
            LoadEntityType();
            LoadEntityTypeClassifier();
            LoadTrait();
            LoadTraitAssignment();
            // Each GetData call opens its own connection and transaction, so the six sets are read
            // one after another and not as one snapshot.
            EntityTypeTraitCorespDS = EisDAL.GetData<DTOEntityTypeTraitCoresp, DataSet>(new DataSet());
            IsLoaded = true;
        }

        public static void LoadDomains()
        {
            DomainDS = EisDAL.GetData<DTODomain, DataSet>(new DataSet());
        }

        public static void LoadEntityType()
        {
            EntityTypeDS = EisDAL.GetData<DTOEntityType, DataSet>(new DataSet());
        }

        public static void LoadEntityTypeClassifier()
        {
            EntityTypeClassifierDS = EisDAL.GetData<DTOEntityTypeClassifier, DataSet>(new DataSet());
        }

        public static void LoadTrait()
        {
            TraitDS = EisDAL.GetData<DTOTrait, DataSet>(new DataSet());
        }

        public static void LoadTraitAssignment()
        {
            TraitAssignmentDS = EisDAL.GetData<DTOTraitAssignment, DataSet>(new DataSet());
        }
    }
}
