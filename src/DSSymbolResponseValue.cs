/*
 * Holds one symbol's returned value, currency and value kind, and converts the value on demand to
 * the type a caller asks for. The known-type list lets the serializer restore the arrays and
 * faults that Value, typed as object, can hold. GetValue first handles error and empty entries,
 * then returns an exact type match unchanged. Otherwise it converts single values and arrays in
 * either direction through Convert.ChangeType, using SafeChangeType to fill null array elements.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Zalvizo.DswsApi
{
    [DataContract(Namespace=NamespaceConstants.DataContractV1)]
    [KnownType(typeof(string[]))]
    [KnownType(typeof(int[]))]
    [KnownType(typeof(DateTime[]))]
    [KnownType(typeof(double[]))]
    [KnownType(typeof(bool[]))]
    [KnownType(typeof(object[]))]
    [KnownType(typeof(DateTime?[]))]
    [KnownType(typeof(int?[]))]
    [KnownType(typeof(double?[]))]
    [KnownType(typeof(bool?[]))]
    [KnownType(typeof(DSFault))]
    public class DSSymbolResponseValue
    {
        [DataMember]
        public string Symbol { get; internal set; }
        [DataMember]
        public string Currency { get; internal set; }
        [DataMember]
        public object Value { get; internal set; }
        [DataMember]
        public DSSymbolResponseValueType Type { get; internal set; }

        public T GetValue<T>()
        {
            Type desiredValueType = typeof(T);

            if (this.Type == DSSymbolResponseValueType.Error)
            {
                // An error entry asked for as a string yields its error text; any other requested
                // type throws with that text and the data-error code.
                if (desiredValueType == typeof(string)) return (T)this.Value;
                
                string err = (string)this.Value;
                throw new DSException(err, DSFaultCodes.DataError.ToString());
            }

            if (this.Type == DSSymbolResponseValueType.Empty) return default(T);
            if (this.Value == null) return default(T);
            // An exact match skips conversion, e.g. a stored double[] requested as double[] comes
            // back as the same instance.
            if (desiredValueType == this.Value.GetType()) return (T)this.Value;

            bool isSingular = !(this.Value is Array);
            if (desiredValueType.IsArray == false)
            {
                if (isSingular)
                {
                    // Nullable targets convert to their underlying type, e.g. T = int? with Value
                    // 3.0 converts to int 3, which is then boxed as int?.
                    return (T)Convert.ChangeType(this.Value, Nullable.GetUnderlyingType(desiredValueType) ?? desiredValueType);
                }
                else
                {
                    // A scalar asked for from an array takes only element 0, e.g. {5, 7} as int
                    // gives 5; an empty array gives default(T).
                    if (((Array)this.Value).GetLength(0) > 0)
                    {
                        return (T)Convert.ChangeType(((Array)this.Value).GetValue(0), Nullable.GetUnderlyingType(desiredValueType) ?? desiredValueType);
                    }
                    else
                    {
                        return default(T);
                    }
                }
            }
            else
            {
                if (isSingular)
                {
                    // A scalar asked for as an array is wrapped in a one-element array of the
                    // requested element type.
                    Array primitiveArray = Array.CreateInstance(desiredValueType.GetElementType(), 1);
                    primitiveArray.SetValue(Convert.ChangeType(this.Value, Nullable.GetUnderlyingType(desiredValueType.GetElementType()) ?? desiredValueType.GetElementType()), 0);
                    return (T)(object)primitiveArray;
                }
                else
                {
                    Array arrayVal = (Array)this.Value;
                    Type elementType = desiredValueType.GetElementType();
                    Array primitiveArray = Array.CreateInstance(elementType, arrayVal.GetLength(0));

                    if (elementType.IsPrimitive)
                    {
                        // For primitive elements, null entries become the type's zero value, e.g.
                        // {1.5, null} as double[] gives {1.5, 0.0}.
                        object defaultPrimitive = Activator.CreateInstance(elementType);
                        for (int i = 0; i < arrayVal.GetLength(0); i++)
                        {
                            primitiveArray.SetValue(SafeChangeType(arrayVal.GetValue(i), elementType, defaultPrimitive), i);
                        }
                        return (T)(object)primitiveArray;
                    }
                    else if (typeof(IConvertible).IsAssignableFrom(Nullable.GetUnderlyingType(elementType) ?? elementType))
                    {
                        Type primitiveType = Nullable.GetUnderlyingType(elementType) ?? elementType;
                        for (int i = 0; i < arrayVal.GetLength(0); i++)
                        {
                            primitiveArray.SetValue(SafeChangeType(arrayVal.GetValue(i), primitiveType, null), i);
                        }
                        return (T)(object)primitiveArray;
                    }
                }
            }

            // Reached when the element type is neither primitive nor IConvertible, e.g. a string[]
            // value requested as object[].
            throw new DSException(string.Format("There is no conversion available from the response's type '{0}' to '{1}'", this.Value.GetType().Name, desiredValueType.Name));
        }

        /// <summary>
        /// Returns the supplied fallback for a null value and converts anything else with
        /// Convert.ChangeType.
        /// </summary>
        private object SafeChangeType(object value, Type targetType, object primitiveTypeDefaultValue)
        {
            return (value == null) ? primitiveTypeDefaultValue : Convert.ChangeType(value, targetType);
        }
    }
}
