using System;
using System.IO;
using System.Reflection;

namespace CyviLix
{
    public class KResource
    {
        static public byte[] Load(Type Type, string name)
        {
            Stream stream = Type.GetTypeInfo().Assembly.GetManifestResourceStream(name);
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

        static public string[] EnumResource(Type Type)
        {
            return Type.GetTypeInfo().Assembly.GetManifestResourceNames();
        }
    }
}
