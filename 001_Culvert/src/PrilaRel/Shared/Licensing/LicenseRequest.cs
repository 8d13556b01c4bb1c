namespace PrilaRel.Shared.Licensing {
    internal enum LicenseState { NotActivated, Trial, TrialExpired, Licensed, Invalid }
    internal enum LicenseKind { Full, Trial }

    internal static class LicenseApi {
        public const string ActivatePath = "api/v1/activate";
        public const string TrialPath = "api/v1/trial";
        /// <summary>
        /// Paths are relative, without a leading slash. The trial lasts three days.
        /// </summary>
        public const int TrialDays = 3;
    }
}
