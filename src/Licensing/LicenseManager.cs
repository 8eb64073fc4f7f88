using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace FormulaTracerVSTO.Licensing
{
    /// <summary>
    /// What the licence allows right now: its mode and, during a trial, the whole days left.
    /// </summary>
    public class LicenseState
    {
        public LicenseMode Mode { get; set; }
        public int TrialDaysLeft { get; set; }
    }

    /// <summary>
    /// The trial (a protected record of its start, kept per user beside auth.dat) and the
    /// activation (an AuthInfo stored by AuthStorage for this machine).
    /// </summary>
    public static class LicenseManager
    {
        public const int TrialDays = 30;
        private const string ProductId = "exceltracex_pro";

        private class TrialRecord
        {
            public DateTime StartUtc { get; set; }
        }

        internal static string TrialPath =>
            Path.Combine(Path.GetDirectoryName(AuthStorage.FilePath), "trial.dat");

        private static string MachineId => Environment.MachineName;

        /// <summary>Read afresh on every call, so a change on disk shows at once.</summary>
        public static LicenseState CurrentContext
        {
            get
            {
                AuthInfo info = null;
                // A file that does not decrypt (another user or machine, or altered) counts as no
                // activation.
                try { info = AuthStorage.Load(); } catch { }
                if (info != null && info.MachineId == MachineId)
                    return new LicenseState { Mode = LicenseMode.Full };

                if (!File.Exists(TrialPath))
                    return new LicenseState { Mode = LicenseMode.None };

                DateTime start;
                try
                {
                    var bytes = ProtectedData.Unprotect(File.ReadAllBytes(TrialPath), null, DataProtectionScope.CurrentUser);
                    start = JsonConvert.DeserializeObject<TrialRecord>(Encoding.UTF8.GetString(bytes)).StartUtc;
                }
                catch
                {
                    return new LicenseState { Mode = LicenseMode.TrialLocked };
                }

                var used = DateTime.UtcNow - start.ToUniversalTime();
                // A start in the future means the record or the clock was changed.
                if (used < TimeSpan.Zero)
                    return new LicenseState { Mode = LicenseMode.TrialLocked };
                if (used.TotalDays >= TrialDays)
                    return new LicenseState { Mode = LicenseMode.TrialExpired };
                return new LicenseState { Mode = LicenseMode.TrialActive, TrialDaysLeft = TrialDays - (int)used.TotalDays };
            }
        }

        /// <summary>Starts the trial now, unless one was ever started.</summary>
        public static void StartTrial()
        {
            if (!File.Exists(TrialPath))
                WriteTrialRecord(DateTime.UtcNow);
        }

        internal static void WriteTrialRecord(DateTime startUtc)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TrialPath));
            var json = JsonConvert.SerializeObject(new TrialRecord { StartUtc = startUtc });
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(TrialPath, encrypted);
        }

        /// <summary>
        /// Checks the key with the licence server, counting one use, and stores the activation
        /// when the purchase is valid. Every refusal is explained in a message.
        /// </summary>
        public static async Task<bool> ActivateLicenseAsync(string key)
        {
            var response = await GumroadApi.VerifyLicenseAsync(ProductId, key, true);
            if (response == null)
            {
                MessageBox.Show("The license server could not be reached. Please check your connection and try again.", "License");
                return false;
            }
            if (!response.success || response.purchase == null)
            {
                MessageBox.Show("The license key is invalid.", "License");
                return false;
            }

            var purchase = response.purchase;
            if (purchase.refunded || purchase.chargebacked)
            {
                MessageBox.Show("This license was refunded or charged back and is no longer valid.", "License");
                return false;
            }
            if (purchase.IsSubscriptionEnded)
            {
                MessageBox.Show("The subscription for this license has ended.", "License");
                return false;
            }
            if (purchase.max_uses > 0 && purchase.uses > purchase.max_uses)
            {
                MessageBox.Show("This license key has been activated too many times.", "License");
                return false;
            }

            var now = DateTime.UtcNow;
            AuthStorage.Save(new AuthInfo
            {
                LicenseKey = key,
                MachineId = MachineId,
                ActivatedDate = now,
                IsSubscription = purchase.IsSubscription,
                LastVerifiedUtc = now,
                LastCheckAttemptUtc = now
            });
            return true;
        }

        /// <summary>
        /// A subscription last verified over 7 days ago is verified again (without counting a
        /// use), at most once a day. A refusal or an ended subscription clears the activation; no
        /// answer keeps it.
        /// </summary>
        public static async Task VerifySubscriptionAsync()
        {
            AuthInfo info;
            try { info = AuthStorage.Load(); } catch { return; }
            if (info == null || !info.IsSubscription)
                return;

            var now = DateTime.UtcNow;
            if (now - info.LastVerifiedUtc.ToUniversalTime() <= TimeSpan.FromDays(7) ||
                now - info.LastCheckAttemptUtc.ToUniversalTime() < TimeSpan.FromDays(1))
                return;

            info.LastCheckAttemptUtc = now;
            var response = await GumroadApi.VerifyLicenseAsync(ProductId, info.LicenseKey, false);
            if (response == null)
            {
                AuthStorage.Save(info);
                return;
            }
            if (!response.success || response.purchase == null || response.purchase.IsSubscriptionEnded)
            {
                AuthStorage.Clear();
                return;
            }
            info.LastVerifiedUtc = now;
            AuthStorage.Save(info);
        }
    }
}
