/*
 * Declares the contract a platform logging backend implements: setup through Initialize, a
 * permission switch, asynchronous writing of key-value log entries, forced upload, and proxy
 * configuration.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BfLogger
{
    public interface IBfPlatformLib
    {
        void Initialize(string clientId, int rotateLines, int remainingHours,
                        string appId, string appVersion, string logVersion,
                        string serverBaseUrl, string logBaseDir);
        
        void SetPermission(bool isPermitted);
        
        Task WriteLog(Dictionary<string, string> log);
        
        Task ForceUpload();
        
        void SetProxy(object webProxy);
    }
}
