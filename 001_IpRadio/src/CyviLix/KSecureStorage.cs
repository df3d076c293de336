/*
 * Keeps many key/value strings inside one Xamarin.Essentials SecureStorage entry, named by
 * ServiceId, as a single JSON object. SetAsync reads the entry, changes one property through KJson
 * and writes the whole object back, while GetAsync reads and parses the entry to pick out one
 * property.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace CyviLix
{
    public class KSecureStorage
    {
        protected string _serviceId;

        public string ServiceId
        {
            get
            {
                return _serviceId;
            }
            set
            {
                // A null or empty id is rejected here, so the constructor throws the same way.
                if ((value == null) || (value == ""))
                {
                    throw new Exception("Bad ServiceId");
                }

                _serviceId = value;
            }
        }

        public KSecureStorage(string serviceId)
        {
            ServiceId = serviceId;
        }

        public async Task SetAsync(string key, string value)
        {
            string secretStr = await SecureStorage.GetAsync(ServiceId);
            KJson kJson = new KJson();

            // When the entry is missing or not valid JSON, Import fails and kJson stays an empty
            // object, so the write below starts a fresh set holding only this key.
            kJson.Import(secretStr);
            if (!kJson.SetValue(null, key, value))
            {
                throw new Exception("KSecureStorage.SetAsync - kJson.SetValue(" + key + ") failure");
            }

            secretStr = kJson.Export(false);

            await SecureStorage.SetAsync(ServiceId, secretStr);
        }
        public async Task<string> GetAsync(string key)
        {
            string val = await SecureStorage.GetAsync(ServiceId);
            if ((val == null) || (val == ""))
            {
                DBG.MSG("KSecureStorage.GetAsync - SecureStorage is empty\n");
                return null;
            }

            KJson kJson = new KJson();

            if (!kJson.Import(val))
            {
                DBG.MSG("KSecureStorage.GetAsync - Bad JSON\n");
                return null;
            }

            // A missing key throws, unlike an empty entry or bad JSON, which return null.
            if (!kJson.GetValue(null, key, out val))
            {
                throw new Exception("KSecureStorage.GetAsync - kJson.GetValue(" + key + ") failure");
            }

            return val;
        }
    }
}
