/*
 * Reads embedded manifest resources from the assembly that defines the given type, either one
 * resource as a byte array or the list of all resource names.
 */
using System;
using System.IO;
using System.Reflection;

namespace CyviLix
{
    public class KResource
    {
        /// <summary>
        /// The name must be the full manifest resource name, as listed by EnumResource; the buffer
        /// is sized from the stream length and becomes null if reading throws.
        /// </summary>
        static public byte[] Load(Type type, string name)
        {
            Stream stream = type.GetTypeInfo().Assembly.GetManifestResourceStream(name);
            byte[] data = null;

            using (BinaryReader breader = new BinaryReader(stream))
            {
                data = new byte[stream.Length];
                try
                {
                    breader.Read(data, 0, (int)stream.Length);
                }
                catch (Exception ex)
                {
                    DBG.MSG("KResource.Load - Exception {0}\n", ex.Message);
                    data = null;
                }
            }

            return data;
        }

        static public string[] EnumResource(Type type)
        {
            return type.GetTypeInfo().Assembly.GetManifestResourceNames();
        }
    }
}
