using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// The older licence status: what <see cref="LicenseValidation.CheckLicenseResultOnly"/> says of
    /// the licence row, as JSON. Reads only; it never starts a trial.
    /// </summary>
    public class GetLicenseStatusOperation : BaseOperation
    {
        public void GetLicenseStatus(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            LicenseValidation.LicenseValidationResult result = LicenseValidation.CheckLicenseResultOnly(pluginContext.OrganizationServiceAsSystem);
            operation.cow_Response = JsonConvert.SerializeObject(result);
        }
    }
}
