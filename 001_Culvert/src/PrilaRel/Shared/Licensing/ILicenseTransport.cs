/*
 * Sends a request object to a relative path and awaits the license response.
 */
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing {
    internal interface ILicenseTransport {
        Task<LicenseResponse> PostAsync(string path, object request);
    }
}
