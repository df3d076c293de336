/*
 * Gives static access to the running Xamarin.Forms application's persistent Properties dictionary
 * and a blocking save of it, reporting through DBG.INFO when no application is current.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace CyviLix
{
    class KProperties
    {
        public static IDictionary<string, object> Properties
        {
            get
            {
                if (Application.Current == null)
                {
                    DBG.INFO("KProperties.Properties - Application.Current is null");
                }

                // Null when no application is current, so callers that index it will throw.
                return Application.Current?.Properties;
            }
        }

        public static void SaveProperties()
        {
            try
            {
                if (Application.Current == null)
                {
                    throw new Exception("Application.Current is null");
                }

                // Runs the save on a pool thread and blocks until it finishes, so the awaited work
                // never needs the blocked calling thread; failures arrive wrapped by Wait and are
                // only reported.
                System.Threading.Tasks.Task.Run(async () => await Application.Current.SavePropertiesAsync()).Wait();
            }
            catch (Exception ex)
            {
                DBG.INFO($"KProperties.SaveProperties - Exception while saving Application Properties: {ex}");
            }
        }
    }
}
