/*
 * Groups several cache accessors that work on one data set so they run back to back on the same
 * DataSet. AddCacheAccessor takes the required data set name from the first accessor and rejects
 * any later accessor that names a different one. AccessCache calls each accessor in the order it
 * was added and returns their results in an ArrayList in that same order.
 */
using System;
using System.Collections;
using System.Data;

namespace Torrimex.Navsuite.DataCaching
{
    /// <summary>
    ///     Compound accessor to call multiple cache accessor functions in one transaction
    /// </summary>
    [Serializable()]
    public class CompoundCacheAccessor : BaseCacheAccessor
    {
        private ArrayList _CacheAccessors =
            new ArrayList();

        public CompoundCacheAccessor()
        {}

        public CompoundCacheAccessor(IList cacheAccessors)
        {
            foreach (ICacheAccessor cacheAccessor in cacheAccessors)
            {
                AddCacheAccessor(cacheAccessor);
            }
        }

        public CompoundCacheAccessor(ICacheAccessor[] cacheAccessors)
        {
            foreach (ICacheAccessor cacheAccessor in cacheAccessors)
            {
                AddCacheAccessor(cacheAccessor);
            }
        }

        public void AddCacheAccessor(ICacheAccessor cacheAccessor)
        {
            // The first accessor must name a data set, and each later one must match that name
            // exactly. Otherwise ApplicationException is thrown and the accessor is not added,
            // which also aborts either list-taking constructor partway through.
            if (string.IsNullOrEmpty(_RequiredDataSetName))
            {
                if (cacheAccessor.RequiredDataSetName == null || cacheAccessor.RequiredDataSetName == "")
                {
                    throw
                        new ApplicationException("cacheAccessor.RequiredDataSetName is not defined");
                }
                _RequiredDataSetName = cacheAccessor.RequiredDataSetName;
            }
            else if (_RequiredDataSetName != cacheAccessor.RequiredDataSetName)
            {
                throw
                    new ApplicationException("cacheAccessor.RequiredDataSetName does not match base._RequiredDataSetName");
            }
            _CacheAccessors.Add(cacheAccessor);
        }

        public override object AccessCache(DataSet dataSet)
        {

            ArrayList results =
                new ArrayList();

            // An accessor that throws stops the ones after it. With no accessors added, the result
            // is an empty list.
            foreach (ICacheAccessor cacheAccessor in _CacheAccessors)
            {
                results.Add(cacheAccessor.AccessCache(dataSet));
            }

            return results;
        }
    }
}
