/*
 * Cache accessor that merges one fixed DataSet of updates into whatever cached DataSet it is
 * handed, and returns null.
 */
using System;
using System.Data;

namespace Torrimex.Navsuite.DataCaching
{
    [Serializable]
    public class MergeUpdateCacheAccessor : BaseCacheAccessor
    {
        DataSet _Updates;

        public MergeUpdateCacheAccessor(DataSet updates)
        {
            _Updates = updates;
            // The required name is the runtime type's assembly-qualified name, so updates must not
            // be null.
            _RequiredDataSetName = updates.GetType().AssemblyQualifiedName;
        }

        public override object AccessCache(DataSet dataSet)
        {
            dataSet.Merge(_Updates);
            return null;
        }
    }
}
