/*
 * Wraps a Newtonsoft JToken and reads or writes values inside it by a backslash-separated path,
 * such as stations\list[2]\info, plus a property name. Every getter and setter goes through the
 * private recursive GetJToken, which walks one path segment per call. In lookup mode it returns
 * null when anything is missing, and in create mode it builds missing objects and pads arrays. The
 * typed GetValue overloads fetch the raw token with the JToken overloads and then convert it. The
 * SetValue overloads wrap their argument as a JValue or JArray and hand it to the JToken SetValue.
 * Lookup and conversion failures are caught and reported through a false result, a null or an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviLix
{
    public class KJson
    {
        /// <summary>
        /// The wrapped token; a KJson made from a child token shares that token with its parent
        /// document, so writes through it show up in the parent.
        /// </summary>
        JToken jToken;

        /// <summary>
        /// Starts as an empty JSON object so SetValue can add properties right away.
        /// </summary>
        public KJson()
        {
            jToken = new JObject();
        }

        public KJson(JToken jToken)
        {
            this.jToken = jToken;
        }

        public void DUMP()
        {
            DBG.MSG("\n{0}\n", Export(true));
        }

        /// <summary>
        /// Replaces the wrapped token only when the text parses as a JSON object; a top-level array
        /// or invalid text returns false and leaves the previous token in place.
        /// </summary>
        public bool Import(string data)
        {
            bool result = false;

            try
            {
                jToken = JObject.Parse(data);
                result = true;
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.Import - Exception {0}\n", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// On any serialization exception the result is an empty string rather than partial text.
        /// </summary>
        public string Export(bool indent)
        {
            string result = string.Empty;

            try
            {
                result = jToken.ToString(indent ? Formatting.Indented : Formatting.None);
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.Export - Exception {0}\n", ex.Message);
                result = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Lets a KJson be passed wherever a JToken is expected by handing over the wrapped token
        /// itself; SetValue(KJson) and ToJArray rely on it.
        /// </summary>
        public static implicit operator JToken(KJson j)
        {
            return j.jToken;
        }

        /// <summary>
        /// Each element goes through the implicit conversion, so the array holds the wrapped tokens
        /// in input order; an empty input gives an empty JArray.
        /// </summary>
        public static JArray ToJArray(KJson[] j)
        {
            JArray ja = new JArray();

            for (int ix = 0; ix < j.Length; ix++)
            {
                ja.Add(j[ix]);
            }

            return ja;
        }

        /// <summary>
        /// Resolves path[index] against root and recurses on the rest, so a\b[1]\c walks a, then
        /// element 1 of b, then c. A segment name[n] is split into a property name and an index,
        /// which must parse as an integer of at least zero. In create mode a missing property
        /// becomes a JArray when indexed or a JObject otherwise, and the array is padded with empty
        /// objects until index n exists, so b[2] on a one-element array adds two objects. Any
        /// exception, such as an indexed segment landing on a non-array, yields null.
        /// </summary>
        static JToken GetJToken(JToken root, string[] path, int index, bool isCreate)
        {
            JToken result = null;
            string iname;
            bool isArray = false;
            int aix = -1;

            DBG.MSG("KJson.GetJToken - {0}, create={1}\n", path[index], isCreate);

            try
            {
                iname = path[index];
                if (iname.IndexOf("[") != -1)
                {
                    isArray = true;
                    // For list[3] the text after "[" is "3]", and trimming "]" leaves "3"; list[x]
                    // fails the parse and throws.
                    if (!int.TryParse(iname.Substring(iname.IndexOf("[") + 1).Trim(new char[] { ']' }), out aix))
                    {
                        throw new Exception(string.Format("{0} is invalid index string.", iname));
                    }

                    if (aix < 0)
                    {
                        throw new Exception(string.Format("{0} is invalid index({1}.", iname, aix));
                    }

                    iname = iname.Substring(0, iname.IndexOf("["));
                }

                result = root[iname];

                if (isCreate)
                {
                    if (result == null)
                    {
                        if (isArray)
                        {
                            root[iname] = new JArray();
                        }
                        else
                        {
                            root[iname] = new JObject();
                        }

                        result = root[iname];
                    }

                    if (isArray)
                    {
                        JArray ja = (JArray)result;

                        // Padding uses empty objects, so a later segment below the new element has
                        // an object to add properties to.
                        while (ja.Count() < aix + 1)
                        {
                            ja.Add(new JObject());
                        }

                        result = result[aix];
                    }
                }
                else
                {
                    // Lookup mode creates nothing; a missing name throws here and the catch turns
                    // it into null.
                    if (result == null)
                    {
                        throw new Exception(string.Format("{0} not found.", iname));
                    }

                    // A missing element ends in null whether the indexer returns null or throws,
                    // because the catch below handles both.
                    if (isArray)
                    {
                        result = result[aix];
                        if (result == null)
                        {
                            throw new Exception(string.Format("{0}[{1}] not found.", iname, aix));
                        }
                    }
                }

                // Recursion stops at the last segment, whose token is the result; a null or
                // failure deeper down comes back up as null.
                if (path.Count() > index + 1)
                {
                    result = GetJToken(result, path, index + 1, isCreate);
                }
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.GetJToken - Exception {0}\n", ex.Message);
                result = null;
            }

            return result;
        }

        /// <summary>
        /// A null or empty path means the root itself, which is how SetValue(null, ...) and
        /// GetValue(null, ...) address top-level properties.
        /// </summary>
        static JToken GetJToken(JToken root, string path, bool isCreate)
        {
            // Only the backslash separates segments; a dot or slash stays part of the property
            // name.
            char[] delimiter = { '\\' };

            if (string.IsNullOrEmpty(path))
            {
                return root;
            }

            return GetJToken(root, path.Split(delimiter), 0, isCreate);
        }

        public JToken GetJToken(string path)
        {
            return GetJToken(jToken, path, false);
        }

        /// <summary>
        /// Builds every missing step of the path, so it returns null only when a segment has a bad
        /// index or reaches a token of the wrong kind.
        /// </summary>
        public JToken CreateJToken(string path)
        {
            return GetJToken(jToken, path, true);
        }

        /// <summary>
        /// Number of direct child tokens; 0 when there are none or when counting throws.
        /// </summary>
        public int Count()
        {
            int result = 0;

            try
            {
                result = jToken.Count();
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.Count - Exception {0}\n", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// The returned KJson shares the found token rather than holding a separate tree, so its
        /// SetValue calls change this document too.
        /// </summary>
        public bool GetKJson(string path, out KJson value)
        {
            bool result = false;

            value = null;

            try
            {
                JToken t;

                t = GetJToken(path);
                if (t == null)
                {
                    throw new Exception(string.Format("{0} not found.", path));
                }

                value = new KJson(t);

                result = true;
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.GetKJson(KJson) - Exception {0}\n", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Wraps each direct child of the token at the path in its own KJson; an empty container
        /// returns false with values null, the same as a missing path.
        /// </summary>
        public bool GetKJson(string path, out KJson[] values)
        {
            bool result = false;

            values = null;

            try
            {
                JToken t;

                t = GetJToken(path);
                if (t == null)
                {
                    throw new Exception(string.Format("{0} not found.", path));
                }

                if (t.Count() > 0)
                {
                    JToken[] ja = t.ToArray<JToken>();

                    values = new KJson[ja.Length];

                    for (int ix = 0; ix < ja.Length; ix++)
                    {
                        values[ix] = new KJson(ja[ix]);
                    }

                    result = true;
                }
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.GetKJson(KJson[]) - Exception {0}\n", ex.Message);
                values = null;
            }

            return result;
        }

        /// <summary>
        /// Quiet base for the typed getters: returns false with no message when the path or name is
        /// missing, or when the token at the path cannot be indexed by name, such as an array.
        /// </summary>
        public bool GetValue(string path, string name, out JToken value)
        {
            bool result = false;
            JToken t;

            value = null;

            try
            {
                t = GetJToken(path);
                if (t != null)
                {
                    value = t[name];
                    if (value != null)
                    {
                        result = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Enumerates the named token's children, which for an array are its elements in order; a
        /// missing path or name returns false.
        /// </summary>
        public bool GetValue(string path, string name, out JToken[] values)
        {
            bool result = false;
            JToken t;

            values = null;

            try
            {
                t = GetJToken(path);
                if (t == null)
                {
                    throw new Exception(string.Format("{0} not found.", path));
                }

                t = t[name];
                if (t == null)
                {
                    throw new Exception(string.Format("{0} : {1} not found.", path, name));
                }

                values = t.ToArray<JToken>();

                result = true;
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.GetValue(JToken[]) - Exception {0}\n", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Converts any scalar through its .NET value's ToString, so 12 gives "12" and true gives
        /// "True". A JSON null or a container makes the cast or the ToString throw, and the method
        /// returns false.
        /// </summary>
        public bool GetValue(string path, string name, out string value)
        {
            bool result = false;
            JToken t;

            value = null;

            try
            {
                if (GetValue(path, name, out t))
                {
                    JValue v = (JValue)t;
                    value = v.Value.ToString();
                    result = true;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Every element must be a non-null scalar; one object or null element fails the whole call
        /// and leaves values null.
        /// </summary>
        public bool GetValue(string path, string name, out string[] values)
        {
            bool result = false;
            JToken[] ja;

            values = null;

            try
            {
                if (!GetValue(path, name, out ja))
                {
                    throw new Exception(string.Format("{0}[{1}] not found.", path, name));
                }

                values = new string[ja.Length];

                for (int ix = 0; ix < ja.Length; ix++)
                {
                    JValue v = (JValue)ja[ix];
                    values[ix] = v.Value.ToString();
                }

                result = true;
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.GetValue(string[]) - Exception {0}\n", ex.Message);
                values = null;
            }

            return result;
        }

        /// <summary>
        /// Integers are unboxed as long and strings go through long.TryParse, so "42" gives 42
        /// while "4x" returns false with 0. Floats, booleans and other types return false, and an
        /// integer not boxed as long makes the cast throw, which is also caught as false.
        /// </summary>
        public bool GetValue(string path, string name, out long value)
        {
            bool result = false;
            JToken t;

            value = 0;

            try
            {
                if (GetValue(path, name, out t))
                {
                    JValue v = (JValue)t;
                    if (v.Type == JTokenType.Integer)
                    {
                        value = (long)v.Value;
                        result = true;
                    }
                    else if (v.Type == JTokenType.String)
                    {
                        result = long.TryParse(v.Value.ToString(), out value);
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// A string element that fails to parse does not fail the call but leaves 0 in its slot,
        /// while an element of any type other than integer or string fails the whole call.
        /// </summary>
        public bool GetValue(string path, string name, out long[] values)
        {
            bool result = false;
            JToken[] ja = null;

            values = null;

            try
            {
                if (!GetValue(path, name, out ja))
                {
                    throw new Exception(string.Format("GetValue ({0}, {1}) failed.", path, name));
                }

                values = new long[ja.Length];

                for (int ix = 0; ix < ja.Length; ix++)
                {
                    JValue v = (JValue)ja[ix];
                    if (v.Type == JTokenType.Integer)
                    {
                        values[ix] = (long)v.Value;
                    }
                    else if (v.Type == JTokenType.String)
                    {
                        long.TryParse(v.Value.ToString(), out values[ix]);
                    }
                    else
                    {
                        throw new Exception(string.Format("{0}[{1}] - {2} type not supported.", path, name, v.Type.ToString()));
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.GetValue(long[]) - Exception {0}\n", ex.Message);
                values = null;
            }

            return result;
        }

        /// <summary>
        /// Accepts a JSON boolean, an integer where anything but 0 is true, and a string that
        /// bool.TryParse accepts, such as "true" or "False" in any case.
        /// </summary>
        public bool GetValue(string path, string name, out bool value)
        {
            bool result = false;
            JToken t;

            value = false;

            try
            {
                if (GetValue(path, name, out t))
                {
                    JValue v = (JValue)t;
                    if (v.Type == JTokenType.Boolean)
                    {
                        value = (bool)v.Value;
                        result = true;
                    }
                    else if (v.Type == JTokenType.Integer)
                    {
                        value = (long)v.Value != 0;
                        result = true;
                    }
                    else if (v.Type == JTokenType.String)
                    {
                        result = bool.TryParse(v.Value.ToString(), out value);
                    }
                }
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.GetValue(bool) - Exception {0}\n", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Uses the same conversions as the scalar version, but a string that does not parse leaves
        /// false in its slot instead of failing; other element types fail the call and null the
        /// array.
        /// </summary>
        public bool GetValue(string path, string name, out bool[] values)
        {
            bool result = false;
            JToken[] ja;

            values = null;

            try
            {
                if (!GetValue(path, name, out ja))
                {
                    throw new Exception(string.Format("GetValue ({0}, {1}) failed.", path, name));
                }

                values = new bool[ja.Length];

                for (int ix = 0; ix < ja.Length; ix++)
                {
                    JValue v = (JValue)ja[ix];
                    if (v.Type == JTokenType.Boolean)
                    {
                        values[ix] = (bool)v.Value;
                    }
                    else if (v.Type == JTokenType.Integer)
                    {
                        values[ix] = (long)v.Value != 0;
                    }
                    else if (v.Type == JTokenType.String)
                    {
                        bool.TryParse(v.Value.ToString(), out values[ix]);
                    }
                    else
                    {
                        throw new Exception(string.Format("{0} not supported.", v.Type.ToString()));
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.GetValue(bool[]) - Exception {0}\n", ex.Message);
                values = null;
            }

            return result;
        }

        /// <summary>
        /// Creates any missing containers along the path first, so SetValue of name x to 1 under
        /// path a\b on an empty object yields {"a":{"b":{"x":1}}}. Fails when the path ends on a
        /// token that cannot take a named property, such as a scalar.
        /// </summary>
        public bool SetValue(string path, string name, JToken value)
        {
            bool result = false;

            try
            {
                JToken t;

                t = CreateJToken(path);
                if (t == null)
                {
                    throw new Exception(string.Format("{0} not found.", path));
                }

                // Assigning through the indexer replaces an existing property of that name instead
                // of adding a second one.
                t[name] = value;

                result = true;
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.SetValue(JToken) - Exception {0}\n", ex.Message);
            }

            return result;
        }

        public bool SetValue(string path, string name, KJson value)
        {
            return SetValue(path, name, (JToken)value);
        }

        public bool SetValue(string path, string name, KJson[] value)
        {
            return SetValue(path, name, ToJArray(value));
        }

        public bool SetValue(string path, string name, string value)
        {
            return SetValue(path, name, new JValue(value));
        }

        public bool SetValue(string path, string name, string[] value)
        {
            return SetValue(path, name, new JArray(value));
        }

        public bool SetValue(string path, string name, long value)
        {
            return SetValue(path, name, new JValue(value));
        }

        public bool SetValue(string path, string name, long[] value)
        {
            return SetValue(path, name, new JArray(value));
        }

        public bool SetValue(string path, string name, bool value)
        {
            return SetValue(path, name, new JValue(value));
        }

        public bool SetValue(string path, string name, bool[] value)
        {
            return SetValue(path, name, new JArray(value));
        }

        /// <summary>
        /// Only an object can lose a property; a missing path, a missing name or a path ending on
        /// an array returns false.
        /// </summary>
        public bool Remove(string path, string name)
        {
            bool result = false;

            try
            {
                JToken t;
                JProperty jp;

                t = GetJToken(path);
                if (t == null)
                {
                    throw new Exception(string.Format("{0} not found.", path));
                }

                jp = ((JObject)t).Property(name);
                if (jp == null)
                {
                    throw new Exception(string.Format("{0}[{1}] not found.", path, name));
                }

                jp.Remove();

                result = true;
            }
            catch (Exception ex)
            {
                DBG.MSG("KJson.Remove - Exception {0}\n", ex.Message);
            }

            return result;
        }
    }
}
