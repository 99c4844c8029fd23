/*
 * Base for cache accessors. A derived class sets _RequiredDataSetName, which RequiredDataSetName
 * exposes, and overrides AccessCache to act on the DataSet it is given. The default AccessCache
 * does nothing and returns null.
 */
using System;
using System.Data;
using System.Reflection;

namespace Torrimex.Navsuite.DataCaching
{
    [Serializable]
    [Obfuscation(Feature = "renaming")]
    public abstract class BaseCacheAccessor : ICacheAccessor
    {
        /// <summary>
        /// Null unless a derived constructor assigns it.
        /// </summary>
        protected string _RequiredDataSetName;
        #region ICacheAccessor Members

        /// <summary>
        /// the required data set name
        /// </summary>
        public string RequiredDataSetName
        {
            get
            {
                return _RequiredDataSetName;
            }
        }

        public virtual object AccessCache(DataSet dataSet)
        {
            return null;
        }
        #endregion
    }
}
