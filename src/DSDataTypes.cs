/*
 * Holds the list of data type names for a request. Each constructor turns its input (strings,
 * objects or any sequence) into one private list. The collection is then exposed only through
 * Count and enumeration, so its contents stay fixed after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalvizo.DswsApi
{
    /// <summary>
    /// A collection of DSDataType objects that represent DataTypes to be used in a DataRequest.
    /// </summary>
    public sealed class DSDataTypes : IEnumerable<DSDataType>
    {
        #region Internal store of DataTypes

        /// <summary>
        /// Owned by this instance, and no member adds to it or removes from it.
        /// </summary>
        private List<DSDataType> _datatypes;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the DSDataTypes class using string names of DataTypes
        /// </summary>
        /// <param name="dataTypes">The DataTypes for the DataRequest</param>
        public DSDataTypes(params string[] dataTypes)
        {
            // An explicit null array becomes an empty collection instead of failing in Select.
            dataTypes = dataTypes ?? new String[0];
            SetDataTypes(dataTypes.Select(x => new DSDataType(x)).ToArray());
        }

        public DSDataTypes(params DSDataType[] dataTypes)
        {
            dataTypes = dataTypes ?? new DSDataType[0];
            SetDataTypes(dataTypes);
        }

        /// <summary>
        /// This overload has no null guard, so null reaches the List constructor, which throws
        /// ArgumentNullException.
        /// </summary>
        public DSDataTypes(IEnumerable<DSDataType> dataTypes)
        {
            SetDataTypes(dataTypes);
        }

        private void SetDataTypes(IEnumerable<DSDataType> dataTypes)
        {
            // Copying into a new list means later changes to the caller's array or sequence do not
            // affect this collection.
            _datatypes = new List<DSDataType>(dataTypes);
        }

        #endregion

        #region IEnumerable implementation

        /// <summary>
        /// Gets the number of Datatypes contained within this instance
        /// </summary>
        public int Count
        {
            get { return _datatypes.Count; }
        }
        public IEnumerator<DSDataType> GetEnumerator()
        {
            return _datatypes.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator walks the same list as the generic one.
            return _datatypes.GetEnumerator();
        }

        #endregion
    }
}
