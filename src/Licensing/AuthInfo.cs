/*
 * Holds one stored activation record: the license key, machine, activation time, subscription flag
 * and the times of the last successful verification and last check attempt.
 */
using System;

namespace FormulaTracerVSTO.Licensing
{
    public class AuthInfo
    {
        public string LicenseKey { get; set; }
        public string MachineId { get; set; }
        public DateTime ActivatedDate { get; set; }
        public bool IsSubscription { get; set; }
        public DateTime LastVerifiedUtc { get; set; }
        public DateTime LastCheckAttemptUtc { get; set; }
    }
}
