/*
 * Exercises the licensing flow. It covers how LicenseManager derives its mode from the trial
 * record and the stored activation, and how ribbon commands wait behind the licence dialog. It
 * also covers how activation and subscription checks behave against a license server started at
 * StandInPrefix. Async calls are awaited by pumping messages rather than blocking, so any dialogs
 * they raise can still be answered.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using FormulaTracerVSTO;
using FormulaTracerVSTO.Licensing;
using Xunit;
using static Tests.AddInHarness;

namespace Tests
{
    public class LicenseTests
    {
        private const string StandInPrefix = "http://127.0.0.1:8791/";

        /// <summary>
        /// Spins on Pump until the task completes, so message boxes the task shows get processed.
        /// Result then rethrows any failure.
        /// </summary>
        private static T Wait<T>(Task<T> task)
        {
            while (!task.IsCompleted)
                Pump(20);
            return task.Result;
        }

        [Fact]
        public void Commands_stay_behind_the_licence_dialog_until_a_trial_starts()
        {
            // Without a trial no licence is in place, so the mode is None.
            var ribbon = Start(out var app, trial: false);
            Assert.Equal(LicenseMode.None, LicenseManager.CurrentContext.Mode);

            // The first click only shows the licence dialog. Closing it leaves the history window
            // unopened.
            var shown = AnsweringDialogs(() => ribbon.btnBookmarks_Click(null, EventArgs.Empty), d => d.Close());
            Assert.Equal(new[] { "ExcelTraceX License" }, shown);
            Assert.Null(Open<HistoryForm>());

            // This time the trial button is pressed. The confirmation is the second dialog, after
            // which the command continues and opens HistoryForm.
            shown = AnsweringDialogs(() => ribbon.btnBookmarks_Click(null, EventArgs.Empty), d =>
            {
                if (d.Text.Contains("License"))
                    Find<Button>(d, "btnTrial").PerformClick();
                else
                    d.Close();
            });
            Assert.Equal("Your 30-day trial has started. Days left: 30.", shown[1]);
            Assert.True(Open<HistoryForm>().Visible);
            Assert.Equal(LicenseMode.TrialActive, LicenseManager.CurrentContext.Mode);
        }

        [Fact]
        public void The_trial_record_decides_active_expired_and_locked()
        {
            FreshLicense(trial: false);
            // 30 days minus 10.5 elapsed gives 19.5, reported as 20 days left.
            LicenseManager.WriteTrialRecord(DateTime.UtcNow.AddDays(-10.5));
            Assert.Equal(LicenseMode.TrialActive, LicenseManager.CurrentContext.Mode);
            Assert.Equal(20, LicenseManager.CurrentContext.TrialDaysLeft);

            LicenseManager.StartTrial();   // an existing trial is not restarted
            Assert.Equal(20, LicenseManager.CurrentContext.TrialDaysLeft);

            // A start 31 days ago is past the 30-day trial.
            LicenseManager.WriteTrialRecord(DateTime.UtcNow.AddDays(-31));
            Assert.Equal(LicenseMode.TrialExpired, LicenseManager.CurrentContext.Mode);

            // A start date in the future locks the trial.
            LicenseManager.WriteTrialRecord(DateTime.UtcNow.AddDays(3));
            Assert.Equal(LicenseMode.TrialLocked, LicenseManager.CurrentContext.Mode);

            LicenseManager.WriteTrialRecord(DateTime.UtcNow);
            var bytes = File.ReadAllBytes(LicenseManager.TrialPath);
            // Flipping one byte in the middle of the saved record damages it. A damaged record
            // locks the trial rather than resetting it.
            bytes[bytes.Length / 2] ^= 0x5A;
            File.WriteAllBytes(LicenseManager.TrialPath, bytes);
            Assert.Equal(LicenseMode.TrialLocked, LicenseManager.CurrentContext.Mode);
        }

        [Fact]
        public void A_key_the_server_refuses_is_not_stored()
        {
            // Start with no arguments begins in an active trial, which a refused key must leave
            // unchanged.
            Start(out var app);
            var server = LicenseServerStandIn.LicenseServer.Start(StandInPrefix);
            try
            {
                bool ok = true;
                // The refusal is shown as a message, the call returns false, and AuthStorage keeps
                // nothing.
                var messages = AnsweringDialogs(() => ok = Wait(LicenseManager.ActivateLicenseAsync("MADE-UP-KEY")), d => d.Close());

                Assert.False(ok);
                Assert.Equal(new[] { "The license key is invalid." }, messages);
                Assert.Null(AuthStorage.Load());
                Assert.Equal(LicenseMode.TrialActive, LicenseManager.CurrentContext.Mode);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void A_subscription_due_for_verification_is_kept_without_an_answer_and_cleared_when_refused()
        {
            FreshLicense(trial: false);
            // Last verified 8 days ago makes the subscription due for a check. The last attempt, 2
            // days ago, allows a new one.
            Action storeDue = () => AuthStorage.Save(new AuthInfo
            {
                LicenseKey = "SUB-KEY",
                MachineId = Environment.MachineName,
                IsSubscription = true,
                LastVerifiedUtc = DateTime.UtcNow.AddDays(-8),
                LastCheckAttemptUtc = DateTime.UtcNow.AddDays(-2)
            });

            storeDue();
            Assert.Equal(LicenseMode.Full, LicenseManager.CurrentContext.Mode);
            // ContinueWith yields a task that always completes with true, so Wait returns even
            // when verification fails.
            Wait(LicenseManager.VerifySubscriptionAsync().ContinueWith(t => true));   // no server answers
            // Without an answer the key stays and Full mode holds; only the attempt time moves to
            // now.
            Assert.Equal(LicenseMode.Full, LicenseManager.CurrentContext.Mode);
            Assert.True(AuthStorage.Load().LastCheckAttemptUtc > DateTime.UtcNow.AddMinutes(-1));

            var server = LicenseServerStandIn.LicenseServer.Start(StandInPrefix);
            try
            {
                Wait(LicenseManager.VerifySubscriptionAsync().ContinueWith(t => true));   // tried today already
                // Since an attempt was just recorded, the server is not asked and the stored key
                // survives.
                Assert.NotNull(AuthStorage.Load());

                // Saving again makes the check due, so the server is asked and refuses. The stored
                // record is removed and the mode drops to None.
                storeDue();
                Wait(LicenseManager.VerifySubscriptionAsync().ContinueWith(t => true));
                Assert.Null(AuthStorage.Load());
                Assert.Equal(LicenseMode.None, LicenseManager.CurrentContext.Mode);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
