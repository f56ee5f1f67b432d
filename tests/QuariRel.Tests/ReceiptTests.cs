using System;
using System.Linq;
using System.Threading;
using QuariRel.Core.Fiscal;
using QuariRel.Windows;
using Xunit;

namespace QuariRel.Tests
{
    /// <summary>Jobs printed by ReceiptRunner through GmpDevice on the device stand-in.</summary>
    public class ReceiptTests
    {
        /// <summary>
        /// Expected figures: Çay 2 × 1500 = 3000 less 200 is 2800, and Peynir 0.375 × 18990 =
        /// 7121.25 rounds to 7121, together 9921. Less the job discount of 100 this gives 9821.
        /// Cash 3000 is taken in full and the card only up to the remaining 6821.
        /// </summary>
        private const string TwoItems = "{\"jobId\":\"s-1\",\"serial\":\"JI20000001\",\"discount\":100,\"footer\":[\"Teşekkürler\"],\"items\":["
            + "{\"title\":\"Çay\",\"quantity\":2,\"unitAmount\":1500,\"taxRate\":1000,\"discount\":200},"
            + "{\"title\":\"Peynir\",\"quantity\":0.375,\"unitAmount\":18990,\"taxRate\":100}],"
            + "\"payments\":[{\"type\":\"cash\",\"amount\":3000},{\"type\":\"card\",\"amount\":7000}]}";

        /// <summary>
        /// One Defter line of 2000 at %20, paid by default with exactly 2000 in cash. payments is
        /// pasted inside the array and extra after it.
        /// </summary>
        private static string OneItem(string id, string payments = "{\"type\":\"cash\",\"amount\":2000}", string extra = "")
        {
            return "{\"jobId\":\"" + id + "\",\"items\":[{\"title\":\"Defter\",\"quantity\":1,\"unitAmount\":2000,\"taxRate\":2000}],\"payments\":[" + payments + "]" + extra + "}";
        }

        [Fact]
        public void Connects_by_tcp_and_serial_port_pairs_and_reads_the_tables()
        {
            using var rig = new DeviceRig();
            // Port 7599 must fail with a non-zero code and a "yanıt vermedi" error before the
            // default port succeeds.
            Assert.NotEqual(0u, rig.Connect(DeviceRig.Tcp(7599)));
            Assert.Contains("yanıt vermedi", rig.Session.LastError);

            Assert.Equal(0u, rig.Connect());
            Assert.True(rig.Session.Paired);
            Assert.Equal("JI20000001", rig.Session.Identity.Serial);
            Assert.Equal(new[] { 0, 100, 1000, 2000 }, rig.Session.Tables.AvailableRates().ToArray());
            Assert.NotEmpty(rig.Session.BankApps);
            Assert.NotEmpty(rig.Session.MealApps);

            var usb = new ConnectionPlan { Tcp = false, ComPort = "COM3", BaudRate = 115200 };
            Assert.Equal(0u, rig.Connect(usb));
            Assert.Equal("COM3", rig.Session.FoundComPort);

            var port = System.IO.Ports.SerialPort.GetPortNames().FirstOrDefault();
            rig.Device(d => d["SerialPort"] = port ?? "COM3");
            rig.Connect(new ConnectionPlan { Tcp = false, BaudRate = 115200 });
            if (port != null) Assert.Equal(port, rig.Session.FoundComPort);
            else Assert.Contains("port yok", rig.Session.LastError);

            // Asking for a serial other than the device's fails with 2064. An expiry in the past
            // fails with 2339 and a "hash süresi dolmuş" error.
            Assert.Equal(2064u, rig.Session.Connect(DeviceRig.Tcp(), "JI20000009", string.Empty));
            rig.Device(d => d["Registrations"][0]["ExpireDate"] = "20200101");
            Assert.Equal(2339u, rig.Connect());
            Assert.Contains("hash süresi dolmuş", rig.Session.LastError);
        }

        [Fact]
        public void Prints_items_discounts_cash_and_card_and_gives_the_numbers()
        {
            using var rig = new DeviceRig();
            rig.Connect();
            var result = rig.Run(TwoItems);

            Assert.Equal(JobOutcome.Done, result.Outcome);
            Assert.Equal(9821, result.Total);
            Assert.Equal(9821, result.Paid);
            Assert.Equal(new[] { "nakit:3000", "kart:6821" }, result.Payments.Select(p => p.Type + ":" + p.Amount).ToArray());
            Assert.Equal(1, result.FNo);
            Assert.Equal("fis", result.Document);
            Assert.Contains("TOPLAM                    *98,21", rig.Paper);
            Assert.Contains("Teşekkürler", rig.Paper);
            // A finished job leaves no journal entry and no open ticket on the device.
            Assert.Null(rig.Journal.Load());
            Assert.Equal(0ul, rig.Echo().OpenHandle);
        }

        [Fact]
        public void Invoice_is_an_e_invoice_when_the_tax_number_has_an_alias_else_e_archive()
        {
            using var rig = new DeviceRig();
            rig.Connect();
            // Both are invoice jobs, and the result's Document tells which kind was issued:
            // e-fatura for the first and e-arsiv for the second.
            var einvoice = rig.Run(OneItem("f-1", extra: ",\"documentType\":\"invoice\",\"customer\":{\"title\":\"Ada Ltd\",\"taxNo\":\"1234567890\"}"));
            var earchive = rig.Run(OneItem("f-2", extra: ",\"documentType\":\"e-arsiv\",\"customer\":{\"name\":\"Ada\",\"taxNo\":\"11111111111\"}"));
            Assert.Equal("e-fatura", einvoice.Document);
            Assert.Equal("e-arsiv", earchive.Document);
            Assert.Equal(JobOutcome.Done, earchive.Outcome);
        }

        [Fact]
        public void A_job_that_does_not_plan_is_refused_before_anything_is_printed()
        {
            using var rig = new DeviceRig();
            rig.Connect();
            var noDepartment = rig.Run("{\"jobId\":\"r-1\",\"items\":[{\"title\":\"Kitap\",\"unitAmount\":500,\"taxRate\":800}],\"payments\":[{\"type\":\"cash\",\"amount\":500}]}");
            var otherDevice = rig.Run(OneItem("r-2", extra: ",\"serial\":\"JI99\""));
            Assert.Equal(JobOutcome.Failed, noDepartment.Outcome);
            Assert.Contains("%8", noDepartment.Message);
            Assert.Equal(JobOutcome.Failed, otherDevice.Outcome);
            // Both jobs are refused before printing, so Paper stays empty.
            Assert.Equal(string.Empty, rig.Paper);
        }

        [Fact]
        public void A_step_the_device_refuses_cancels_the_ticket()
        {
            using var rig = new DeviceRig();
            rig.Connect();
            // A limit of 1000, below the 2000 ticket, makes a step fail after the ticket opened.
            // The runner must then cancel the ticket and leave no handle open.
            rig.Device(d => d["ReceiptLimit"] = 1000);
            var limit = rig.Run(OneItem("c-1"));
            Assert.Equal(JobOutcome.Failed, limit.Outcome);
            Assert.Contains("Yasal fiş limiti", limit.Message);
            Assert.Contains("Fiş iptal edildi", limit.Message);
            Assert.Equal(0ul, rig.Echo().OpenHandle);

            // Setting ReceiptLimit back to 0 lets the sale through, so the declined card part is
            // the failure. The ticket must still be cancelled, and "MF" must never reach the
            // paper.
            rig.Device(d => { d["ReceiptLimit"] = 0; d["CardDeclined"] = true; });
            var declined = rig.Run(OneItem("c-2", "{\"type\":\"cash\",\"amount\":500},{\"type\":\"card\",\"amount\":1500}"));
            Assert.Equal(JobOutcome.Failed, declined.Outcome);
            Assert.Contains("YETERSİZ BAKİYE", declined.Message);
            Assert.Equal(0ul, rig.Echo().OpenHandle);
            Assert.DoesNotContain("MF", rig.Paper);
        }

        [Fact]
        public void Out_of_paper_waits_for_paper_and_goes_on()
        {
            using var rig = new DeviceRig();
            rig.Connect();
            rig.Device(d => d["PaperOut"] = true);
            // The wait callback puts paper back and returns true, so the job goes on. Both the
            // status list and the result's notes record the paper stop.
            rig.OnWait = () => { rig.Device(d => d["PaperOut"] = false); return true; };
            var result = rig.Run(OneItem("p-1"));
            Assert.Equal(JobOutcome.Done, result.Outcome);
            Assert.Contains("Kağıt bitti — cihaza kağıt takın.", rig.Statuses);
            Assert.Contains(result.Notes, n => n.StartsWith("Kağıt bitti"));
        }

        [Fact]
        public void After_a_restart_a_ticket_paid_but_not_closed_goes_on_where_it_stopped()
        {
            using var rig = new DeviceRig();
            rig.Connect();
            // Paper runs out as the totals step starts, and the wait returns false. This ends the
            // run as Interrupted, with the journal left at step odemeler.
            rig.OnStatus = s => { if (s == "Toplamlar basılıyor…") rig.Device(d => d["PaperOut"] = true); };
            rig.OnWait = () => false; // the program is closed while it waits for paper
            var cut = rig.Run(TwoItems);
            Assert.Equal(JobOutcome.Interrupted, cut.Outcome);
            Assert.Equal("odemeler", rig.Journal.Load().Step);

            rig.Device(d => d["PaperOut"] = false);
            rig.OnStatus = _ => { };
            // Restart builds a new session and runner on the same folder and journal. Resume must
            // finish the open ticket with both payments counted, print NAKİT only once and clear
            // the journal.
            rig.Restart();
            rig.Connect();
            var resumed = rig.Runner.Resume(rig.Journal.Load(), CancellationToken.None);
            Assert.Equal(JobOutcome.Done, resumed.Outcome);
            Assert.Equal(9821, resumed.Paid);
            Assert.Equal(2, resumed.Payments.Count);
            Assert.Contains("kaldığı yerden", string.Join(" ", resumed.Notes));
            Assert.Null(rig.Journal.Load());
            Assert.Single(rig.Paper.Split('\n'), l => l.StartsWith("NAKİT"));
        }

        [Fact]
        public void A_paid_job_whose_ticket_is_gone_after_a_restart_needs_attention()
        {
            using var rig = new DeviceRig();
            rig.Connect();
            // The journal says the job was paid at handle 5, but this device has no open ticket.
            // Resume must report NeedsAttention rather than print, and must clear the journal.
            rig.Journal.Save(new Core.Jobs.JobProgress { JobId = "g-1", JobJson = OneItem("g-1"), Step = "odemeler", Handle = 5 });
            var result = rig.Runner.Resume(rig.Journal.Load(), CancellationToken.None);
            Assert.Equal(JobOutcome.NeedsAttention, result.Outcome);
            Assert.Null(rig.Journal.Load());
        }

        [Fact]
        public void A_cancel_job_voids_the_open_ticket_with_its_payments()
        {
            using var rig = new DeviceRig();
            rig.Connect();
            rig.OnStatus = s => { if (s == "Toplamlar basılıyor…") rig.Device(d => d["PaperOut"] = true); };
            rig.OnWait = () => false;
            // This run stops at the paper wait and leaves its ticket open; its result is not
            // checked.
            rig.Run(OneItem("x-1"));
            Assert.NotEqual(0ul, rig.Echo().OpenHandle);

            rig.Device(d => d["PaperOut"] = false);
            // A cancel job carries no items. It voids the ticket left open above, and a second
            // cancel then finds none.
            var cancel = rig.Run("{\"jobId\":\"x-2\",\"kind\":\"cancel\"}");
            Assert.Equal(JobOutcome.Done, cancel.Outcome);
            Assert.Equal("Açık fiş iptal edildi.", cancel.Message);
            Assert.Equal(0ul, rig.Echo().OpenHandle);
            Assert.Equal("Cihazda açık fiş yok.", rig.Runner.CancelOpenTicket("x-3", CancellationToken.None).Message);
        }
    }
}
