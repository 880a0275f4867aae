/*
 * Holds one or more instrument strings plus optional key/value properties in a data contract.
 * Every public constructor passes its input to SetInstrument, which checks the values, keeps the
 * array in Value and fills the serialized Value_Original field. A single value is serialized as
 * itself. Several values are serialized as one comma-joined string and also mark the instrument
 * with an IsSymbolSet property set to true. Properties are flattened into DSStringObjectKVPair
 * entries.
 */
namespace Zalvizo.DswsApi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    
    [DataContract(Namespace = NamespaceConstants.DataContractV1)]
    public sealed class DSInstrument
    {
        /// <summary>
        /// Not a data member, so deserialization does not fill it; only SetInstrument assigns it.
        /// </summary>
        public string[] Value { get; private set; }

        [DataMember]
        public DSStringObjectKVPair[] Properties { get; internal set; }

        #region serialization

        /// <summary>
        /// Workaround to serialize arrays into a single line
        /// </summary>
        [DataMember(Name = "Value")]
        string Value_Original { get; set; }

        #endregion

        /// <summary>
        /// Calls no setup, so Value, Value_Original and Properties stay unset.
        /// </summary>
        internal DSInstrument() { }

        public DSInstrument(string value)
        {
            this.SetInstrument(new[] { value }, null);
        }

        public DSInstrument(string value, DSInstrumentProperties properties)
        {
            var instrumentProperties = new Dictionary<string, object>();

            // The flags are tested bitwise, so passing IsList and IsExpression together adds both
            // entries, each set to true.
            if ((properties & DSInstrumentProperties.IsList) != 0)
            {
                instrumentProperties.Add(DSInstrumentPropertyNames.IsList.ToString(), true);
            }

            if ((properties & DSInstrumentProperties.IsExpression) != 0)
            {
                instrumentProperties.Add(DSInstrumentPropertyNames.IsExpression.ToString(), true);
            }

            this.SetInstrument(new[] { value }, instrumentProperties);
        }

        public DSInstrument(string value, IDictionary<string, object> properties)
        {
            this.SetInstrument(new[] { value }, properties);
        }

        public DSInstrument(params string[] values)
        {
            this.SetInstrument(values, null);
        }

        public DSInstrument(string[] values, IDictionary<string, object> properties)
        {
            this.SetInstrument(values, properties);
        }

        /// <summary>
        /// Example: values {"A","B"} give Value_Original "A,B" plus IsSymbolSet=true, while {"A"}
        /// gives "A" and leaves the properties untouched.
        /// </summary>
        void SetInstrument(string[] values, IDictionary<string, object> properties)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values", "Instrument values cannot be null");
            }

            if (!values.Any())
            {
                throw new ArgumentException("Instrument values cannot be empty", "values");
            }

            this.Value = values;

            //Note: workaround for serialization

            if (values.Length == 1)
            {
                this.Value_Original = values[0];
            }
            else
            {
                this.Value_Original = string.Join(",", values);

                //Note: flag to indicate that this is a symbol set and should be used in place of IsList Property
                properties = properties ?? new Dictionary<string, object>();
                // The indexer overwrites any existing IsSymbolSet key instead of throwing. When
                // the caller passed a dictionary, that same dictionary receives the entry.
                properties[DSInstrumentPropertyNames.IsSymbolSet.ToString()] = true;
            }

            // Properties stays null when no properties are given, or when a single value comes
            // with an empty dictionary.
            if (properties != null && properties.Any())
            {
                this.Properties = properties.Select(x => new DSStringObjectKVPair() { Key = x.Key, Value = x.Value }).ToArray();
            }

        }
    }
}
