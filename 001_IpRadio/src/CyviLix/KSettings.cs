/*
 * Reads, writes and removes named values in the application Properties dictionary obtained through
 * KProperties, saving to storage after each change.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace CyviLix
{
    public class KSettings
    {
        public static object Get(string name, object defVal)
        {
            object val = defVal;

            if (KProperties.Properties.ContainsKey(name))
            {
                val = KProperties.Properties[name];
            }

            return val;
        }

        public static bool Set(string name, object val)
        {
            bool result = false;

            // != on object compares references, so a freshly boxed number equal to the stored one
            // still counts as changed and is saved again; returns true only when a write happened.
            if (!KProperties.Properties.ContainsKey(name) || (KProperties.Properties[name] != val))
            {
                KProperties.Properties[name] = val;
                KProperties.SaveProperties();

                result = true;
            }

            return result;
        }

        public static bool Remove(string name)
        {
            bool result;

            result = KProperties.Properties.Remove(name);

            // Saves even when the name was absent and nothing was removed.
            KProperties.SaveProperties();

            return result;
        }
    }
}
