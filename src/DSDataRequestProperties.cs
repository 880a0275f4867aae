/*
 * Carries one of two ways to ask for instrument-level properties with time series results: a flag
 * mask of property types, or a dictionary of named attributes. Each constructor sets only its own
 * member. With the dictionary form the mask stays at its default of zero, and with the mask form
 * Properties stays null, so code reading this object must check which one was supplied.
 */
namespace Zalvizo.DswsApi
{
    using System.Collections.Generic;

    /// <summary>
    /// Encapsulates a collection of "Property" Datatypes (enum type) whose values are returned along with time series data.
    /// </summary>
    public sealed class DSDataRequestProperties
    {
        /// <summary>
        /// Internal, so other code in the assembly can read the mask directly; it is zero when the
        /// dictionary constructor is used.
        /// </summary>
        internal DSDataRequestPropertyTypes _propertyTypes;

        /// <summary>
        /// Gets or sets a generic collection of strings and values to pass as a list of arbitrary instrument-level attributes
        /// </summary>
        public IDictionary<string, object> Properties { get; private set; }

        /// <summary>
        /// Initializes a new instance of the DSDataRequestProperties object using a list of "Property" Datatypes (<see cref="DSDataRequestPropertyTypes" />) that represent intrument-level
        /// properties we wish to receive in our results.
        /// </summary>
        /// <param name="propertyTypes">A <see cref="DSDataRequestPropertyTypes" /> enum mask (use "|" to combine multiple properties) that selects the properties that we wish to receive.</param> 
        public DSDataRequestProperties(DSDataRequestPropertyTypes propertyTypes)
        {
            // The mask is stored exactly as given, combined flags included.
            _propertyTypes = propertyTypes;
        }

        /// <summary>
        /// Initialises a new instance of the DSDataRequestProperties object using a generic list of strings and values representing arbitrary instrument-level attributes.
        /// </summary>
        /// <param name="properties">The properties parameter is a generic collection of strings and values to pass as a list of arbitrary instrument-level attributes.</param>
        public DSDataRequestProperties(IDictionary<string, object> properties)
        {
            // The caller's dictionary is stored by reference, not copied, so later edits to it
            // show up here; a null argument is stored as null.
            Properties = properties;
        }
    }
}
