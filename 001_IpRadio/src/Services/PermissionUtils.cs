/*
 * Declares listing permissions, an asynchronous check for one, and a location-enabled query.
 */
using System.Threading.Tasks;

namespace IpRadio.Services {
    public interface IPermissionUtils { 
        string[] Permissions();
        bool IsLocationEnabled();
        Task<bool> Check(string permission);
    }
} 
