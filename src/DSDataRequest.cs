/*
 * Holds one market-data request and writes its request options into the property lists of the
 * instrument and of each data type. The Instrument, DataTypes and Properties setters each rerun
 * the matching update helpers, so the options apply whichever of them is assigned last.
 * Serialization goes through private members instead of the public DataTypes and Date. These
 * convert the collection to a plain array and the date to the single DSDate contract type, then
 * rebuild the snapshot or time-series form when reading.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalvizo.DswsApi
{
    [System.Runtime.Serialization.DataContractAttribute(Namespace=NamespaceConstants.DataContractV1)]
    public sealed class DSDataRequest
    {
        #region fields

        private DSDataRequestProperties _reqProps;
        private DSInstrument _instrument;
        private DSDataTypes _datatypes;
        #endregion

        [System.Runtime.Serialization.DataMember]
        public DSInstrument Instrument
        {
            get { return _instrument; }
            set
            {
                _instrument = value;
                UpdateRequestPropertiesForInstrument();
            }
        }

        /// <summary>
        /// Not a data member itself; it is written and read through DataTypes_Original under the
        /// name "DataTypes".
        /// </summary>
        public DSDataTypes DataTypes
        {
            get { return _datatypes; }
            set
            {
                _datatypes = value;
                UpdateRequestPropertiesForDataType();
            }
        }

        /// <summary>
        /// Serialized through Date_Original under the name "Date".
        /// </summary>
        public DSDateBase Date { get; set; }

        public DSDataRequestProperties Properties
        {
            get { return _reqProps; }
            set
            {
                _reqProps = value;
                // Both helpers rerun because the options touch both the instrument and the data
                // types. They only add or replace entries, so a flag set by an earlier options
                // object stays on.
                UpdateRequestPropertiesForInstrument();
                UpdateRequestPropertiesForDataType();
            }
        }

        #region extra members for backwards compatibility with serialization
        
        [System.Runtime.Serialization.DataMember(Name="DataTypes")]
        private DSDataType[] DataTypes_Original
        {
            get
            {
                return this.DataTypes == null ? null : this.DataTypes.ToArray();
            }
            set
            {
                // A null array from the wire becomes an empty DSDataTypes, so DataTypes is never
                // null after deserialization. Going through the public setter also reapplies the
                // options.
                this.DataTypes = new DSDataTypes(value == null ? new DSDataType[] { } : value);
            }
        }

        [System.Runtime.Serialization.DataMember(Name="Date")]
        private DSDate Date_Original
        {
            get
            {
                if (Date == null)
                {
                    return null;
                }

                if (Date is DSSnapshotDate)
                {
                    return ((DSSnapshotDate)Date).ToDSDate();
                }

                // Any date that is not a snapshot is treated as a time-series date; the cast
                // throws for any other DSDateBase type.
                return ((DSTimeSeriesDate)Date).ToDSDate();
            }
            set
            {
                DSDateBase date;
                if (value == null)
                {
                    date = null;
                }
                else if (value.Kind == DSDateKind.Snapshot) // for snapshot dates
                {
                    // The Kind of the DSDate decides which concrete date type is rebuilt.
                    date = DSSnapshotDate.FromDSDate(value);
                }
                else                                        // time series dates
                {
                    date = DSTimeSeriesDate.FromDSDate(value);
                }

                Date = date;
            }
        }
        #endregion

        [System.Runtime.Serialization.DataMember]
        public string Tag { get; set; }

        /// <summary>
        /// Works on a list copy of the instrument's properties. For each set flag it removes the
        /// first entry with that key and appends one with Value true, and each entry of the
        /// dictionary form does the same with its own key and value. Example: with only
        /// ReturnCurrency set and properties [ReturnCurrency=false], the result is
        /// [ReturnCurrency=true].
        /// </summary>
        private void UpdateRequestPropertiesForInstrument()
        {
            // Does nothing until both the options and the instrument exist; the setter that runs
            // second applies the options.
            if (_reqProps == null || _instrument == null)
            {
                return;
            }

            var properties = _instrument.Properties == null ? new List<DSStringObjectKVPair>() : _instrument.Properties.ToList();

            // _propertyTypes is a bit mask, so several options can be set at once.
            if ((_reqProps._propertyTypes & DSDataRequestPropertyTypes.ReturnInstrumentExpandedName) != 0)
            {
                var key = properties.FirstOrDefault(x => x.Key == DSInstrumentPropertyNames.ReturnName.ToString());
                if (key != null)
                {
                    properties.Remove(key);
                }

                properties.Add(new DSStringObjectKVPair() { Key = DSInstrumentPropertyNames.ReturnName.ToString(), Value = true });
            }

            if ((_reqProps._propertyTypes & DSDataRequestPropertyTypes.ReturnCurrency) != 0)
            {
                var key = properties.FirstOrDefault(x => x.Key == DSInstrumentPropertyNames.ReturnCurrency.ToString());
                if (key != null)
                {
                    properties.Remove(key);
                }

                properties.Add(new DSStringObjectKVPair() { Key = DSInstrumentPropertyNames.ReturnCurrency.ToString(), Value = true });
            }

            if ((_reqProps._propertyTypes & DSDataRequestPropertyTypes.DontReturnDates) != 0)
            {
                var key = properties.FirstOrDefault(x => x.Key == DSInstrumentPropertyNames.ReturnNoDates.ToString());
                if (key != null)
                {
                    properties.Remove(key);
                }

                properties.Add(new DSStringObjectKVPair() { Key = DSInstrumentPropertyNames.ReturnNoDates.ToString(), Value = true });
            }

            // The dictionary form: each entry replaces the one with the same key, as a flag does.
            if (_reqProps.Properties != null)
            {
                foreach (var entry in _reqProps.Properties)
                {
                    properties.Remove(properties.FirstOrDefault(x => x.Key == entry.Key));
                    properties.Add(new DSStringObjectKVPair() { Key = entry.Key, Value = entry.Value });
                }
            }

            // An empty result is stored as null, so an instrument that had an empty array ends up
            // with null.
            _instrument.Properties = properties.Any() ? properties.ToArray() : null;
        }

        /// <summary>
        /// Applies only ReturnDataTypeExpandedName, giving every data type a ReturnName=true entry
        /// that replaces any existing one.
        /// </summary>
        private void UpdateRequestPropertiesForDataType()
        {
            // An empty collection returns early, leaving nothing to update.
            if (_reqProps == null || _datatypes == null || !_datatypes.Any())
            {
                return;
            }

            if ((_reqProps._propertyTypes & DSDataRequestPropertyTypes.ReturnDataTypeExpandedName) != 0)
            {
                foreach (var dt in _datatypes)
                {
                    var properties = dt.Properties == null ? new List<DSStringObjectKVPair>() : dt.Properties.ToList();

                    var key = properties.FirstOrDefault(x => x.Key == DSDataTypePropertyNames.ReturnName.ToString());
                    if (key != null)
                    {
                        properties.Remove(key);
                    }

                    properties.Add(new DSStringObjectKVPair() { Key = DSDataTypePropertyNames.ReturnName.ToString(), Value = true });

                    // Always holds at least the ReturnName entry, so it is never set to null here.
                    dt.Properties = properties.ToArray();
                }
            }
        }
    }
}
