/*
 * JSON text to and from Hashtable (an object), ArrayList (an array), string, number, bool and
 * null. Parsing and writing are the framework's JavaScriptSerializer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace HouseCommon
{
    /// <summary>
    /// Turns JSON text into plain Hashtable and ArrayList trees and turns such values back into
    /// JSON, both through JavaScriptSerializer.
    /// </summary>
    public class JSON
    {
        /// <summary>
        /// Null for text that is not JSON.
        /// </summary>
        public static object JsonDecode(string json)
        {
            // Any exception from parsing or from the conversion below gives null. JSON text that
            // is the literal null also gives null, so a null result alone can't tell bad text from
            // that.
            try
            {
                return ToHashtable(CreateSerializer().DeserializeObject(json));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string JsonEncode(object value)
        {
            return CreateSerializer().Serialize(value);
        }

        private static JavaScriptSerializer CreateSerializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The serializer's default length limit is far smaller. Without raising it, decoding
            // or encoding a long list would throw.
            serializer.MaxJsonLength = int.MaxValue;
            return serializer;
        }

        /// <summary>
        /// The serializer gives objects as Dictionary&lt;string, object&gt; and arrays as object[].
        /// This rebuilds them depth first: {"a":[1,{"b":2}]} becomes a Hashtable whose "a" holds an
        /// ArrayList of 1 and a Hashtable with "b" set to 2. Strings, numbers, bools and null pass
        /// through as the serializer typed them.
        /// </summary>
        private static object ToHashtable(object value)
        {
            IDictionary<string, object> dict = value as IDictionary<string, object>;
            if (dict != null)
            {
                Hashtable table = new Hashtable();
                foreach (KeyValuePair<string, object> pair in dict)
                {
                    table[pair.Key] = ToHashtable(pair.Value);
                }
                return table;
            }
            object[] array = value as object[];
            if (array != null)
            {
                ArrayList list = new ArrayList(array.Length);
                foreach (object item in array)
                {
                    list.Add(ToHashtable(item));
                }
                return list;
            }
            return value;
        }
    }
}
