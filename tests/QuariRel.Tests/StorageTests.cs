/*
 * Checks what the agent keeps on disk across restarts, in each case by writing with one object and
 * reading back with a fresh one. The result store and job journal tests work inside a private
 * temporary folder. The constructor creates that folder and Dispose deletes it, and xUnit builds a
 * new instance for each test. The settings test has to use the agent's real data directory
 * instead. It backs up any existing settings file and puts it back afterwards.
 */
using System;
using System.IO;
using System.Linq;
using QuariRel.Core.Config;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Jobs;
using QuariRel.Core.Storage;
using Xunit;

namespace QuariRel.Tests
{
    /// <summary>What the agent keeps on disk: results until reported, the half-done job, settings.</summary>
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps each test's folder apart from the others.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "quarirel-test-" + Guid.NewGuid().ToString("N"));

        public StorageTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void Results_survive_a_restart_until_reported_and_interrupted_ones_are_not_final()
        {
            var store = new ResultStore(_dir);
            // An interrupted result is stored but is not final, so Find does not return it.
            store.Add(JobResult.Fail("a", 61440, "kesildi", JobOutcome.Interrupted));
            Assert.Null(store.Find("a"));
            // The finished result for "a" is added later and is the one Find returns.
            store.Add(new JobResult { JobId = "a", Outcome = JobOutcome.Done, FNo = 12, Payments = { new ResultPayment { Type = "nakit", Amount = 500 } } });
            store.Add(new JobResult { JobId = "b", Outcome = JobOutcome.Failed });
            // Only "a" stays unreported, because "b" is marked as reported here.
            store.MarkReported("b");

            // A new store on the same folder can only get these values from disk.
            var again = new ResultStore(_dir);
            Assert.Equal(12, again.Find("a").FNo);
            Assert.Equal(500, again.Find("a").Payments.Single().Amount);
            Assert.Equal(new[] { "a" }, again.Unreported().Select(r => r.JobId));
            // "b" was added after the last entry for "a", and the test expects the newest to come
            // first.
            Assert.Equal(new[] { "b", "a" }, again.Recent(5).Select(r => r.JobId));
        }

        [Fact]
        public void Journal_keeps_the_half_done_job_and_reads_a_broken_file_as_none()
        {
            var journal = new FileJobJournal(_dir);
            Assert.Null(journal.Load());
            journal.Save(new JobProgress { JobId = "j", Step = "urunler", Handle = 77, ItemsSent = 2 });
            // The second save replaces the first, so loading returns step "odemeler" with the same
            // handle.
            journal.Save(new JobProgress { JobId = "j", Step = "odemeler", Handle = 77, ItemsSent = 2, PaymentsDone = 1 });
            var loaded = new FileJobJournal(_dir).Load();
            Assert.Equal("odemeler", loaded.Step);
            Assert.Equal(77ul, loaded.Handle);

            // The journal keeps a single file. Filling it with invalid JSON must make Load return
            // null rather than throw.
            File.WriteAllText(Directory.GetFiles(_dir).Single(), "{yarım");
            Assert.Null(journal.Load());
            journal.Clear();
            Assert.Empty(Directory.GetFiles(_dir));
        }

        [Fact]
        public void Settings_are_saved_and_loaded_back_and_a_broken_file_gives_defaults()
        {
            // Settings live in the shared data directory, not in _dir, so any file already there
            // is kept to be restored later.
            var path = Path.Combine(AgentSettings.DataDirectory, "ayarlar.json");
            var original = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                var settings = new AgentSettings { Username = "kasa@demo", DeviceSerial = "JI20000001" };
                settings.Override.Enabled = true;
                settings.Save();
                // Saving twice checks that an existing settings file can be overwritten.
                settings.Save();
                var loaded = AgentSettings.Load();
                Assert.Equal("JI20000001", loaded.DeviceSerial);
                Assert.True(loaded.Override.Enabled);
                // HasLogin is expected to stay false when only the username and serial are set.
                Assert.False(loaded.HasLogin);

                // A file holding the JSON literal null loads as defaults, with an empty username.
                File.WriteAllText(path, "null");
                Assert.Equal(string.Empty, AgentSettings.Load().Username);
            }
            finally
            {
                // Puts the earlier file back byte for byte, or deletes the one this test created.
                if (original != null) File.WriteAllBytes(path, original);
                else File.Delete(path);
            }
        }
    }
}
