/*
 * Groups data type codes as compile-time string constants, nested by area and topic, so a request
 * can name a code through a typed path instead of a literal. Each constant's value is the same as
 * its own name.
 */
namespace Zalvizo.DswsApi
{
    /// <summary>
    /// This static class has members of constant strings representing 
    /// the DataTypeCodes for all the individual data types. Instead 
    /// of passing the DataTypeCodes as strings to the request; use 
    /// the constants. 
    /// </summary>
    /// <example>Request(new string[] { "#USINDON" }, new string[] { DSDataTypeCodes.Economics.ESFREQ });</example>
    public static class DSDataTypeCodes
    {
        /// <summary>
        /// These are const fields, so their values are copied into calling assemblies at compile
        /// time. Changing a value needs those callers rebuilt.
        /// </summary>
        public static class Economics
        {
            public const string ESFREQ = "ESFREQ";
            public const string EADJ = "EADJ";
            public const string ESUNT = "ESUNT";
        }

        public static class Equity
        {
            public static class Fundamentals
            {
                public const string PTBV = "PTBV";
                public const string RPC = "RPC";
                public const string ACUR = "ACUR";
            }

            public static class Pricing
            {
                public const string P = "P";
                public const string PH = "PH";
                public const string PL = "PL";
            }
        }
    }
}
