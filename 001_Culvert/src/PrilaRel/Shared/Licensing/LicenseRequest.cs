/*
 * Defines the license states and kinds, the relative activation and trial API paths, the trial
 * length in days, and the request data sent for activation or a trial.
 */
namespace PrilaRel.Shared.Licensing {
    internal enum LicenseState { NotActivated, Trial, TrialExpired, Licensed, Invalid }
    internal enum LicenseKind { Full, Trial }

    internal static class LicenseApi {
        public const string ActivatePath = "api/v1/activate";
        public const string TrialPath = "api/v1/trial";
        public const int TrialDays = 3;
    }
}

namespace PrilaRel.Shared.Licensing {
    /// <summary>
    /// Запрос активации или пробного периода; Key пуст для пробного периода.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class LicenseRequest {
        /// <summary>
        /// Because the class is a DataContract, only these four DataMember properties are
        /// serialized.
        /// </summary>
        [System.Runtime.Serialization.DataMember] public string Product { get; set; }
        [System.Runtime.Serialization.DataMember] public string Version { get; set; }
        [System.Runtime.Serialization.DataMember] public string Key { get; set; }
        [System.Runtime.Serialization.DataMember] public string Machine { get; set; }
    }
}
