/*
 * Runs one receipt job on a fiscal device through a fixed sequence of phases: validation, tax and
 * department tables, planning, starting or adopting a ticket, header, items and discounts, receipt
 * discount, payments, totals, the fiscal section, and close. Before each command, the code checks
 * the device's own ticket snapshot, so a rerun skips work the device already has. After each phase
 * it journals a step name and the handle, so Resume can continue after a restart. Exec and
 * ExecPayment retry commands on busy, paper, restart and uncertain codes, and confirm the result
 * with Refresh. Failures go through Finish and Abort, which either keep the journal for a later
 * resume or void the ticket. All of this state is carried in a private Run object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuariRel.Core.Jobs;
using QuariRel.Core.Storage;

namespace QuariRel.Core.Fiscal
{
    /// <summary>
    /// Fiş süreci — adım adım, yeniden başlayabilir. Her adım önce fazın "uygulandı" işaretini sorar; adımdan sonra
    /// günlüğe yazar.
    /// </summary>
    public sealed class ReceiptRunner
    {
        /// <summary>
        /// Passed as the item index to ItemDiscount so the discount applies to the whole ticket
        /// rather than to one item.
        /// </summary>
        public const int WholeTicket = 65535;
        /// <summary>
        /// Number of consecutive unreachable Refresh failures that ExecPayment tolerates while
        /// waiting on an uncertain payment before it returns Interrupted; a successful refresh
        /// resets the count.
        /// </summary>
        private const int UnreachableGiveUpPolls = 10;
        /// <summary>
        /// Footer lines beyond this count are dropped by Take without any note.
        /// </summary>
        private const int MaxFooterLines = 10;

        private readonly IFiscalDevice _device;
        private readonly IJobJournal _journal;
        private readonly IRunnerHost _host;
        private readonly RunnerOptions _options;
        /// <summary>
        /// Shared table cache that EnsureTables refills in place whenever the device's Z number
        /// changes; JobPlanner.Plan reads from it.
        /// </summary>
        private readonly DeviceTables _tables;
        /// <summary>
        /// Evaluated on every Execute so the current device serial can be compared against the job
        /// by JobPlanner.Validate.
        /// </summary>
        private readonly Func<string> _deviceSerial;

        public ReceiptRunner(IFiscalDevice device, IJobJournal journal, IRunnerHost host,
                             RunnerOptions options, DeviceTables tables, Func<string> deviceSerial)
        {
            _device = device;
            _journal = journal;
            _host = host;
            _options = options;
            _tables = tables;
            _deviceSerial = deviceSerial;
        }

        /// <summary>
        /// Entry point for a new job. The cancel kind short-circuits to CancelOpenTicket. Otherwise
        /// Echo supplies the Z number and any open handle, the tables are made current, and the job
        /// is planned; nothing is printed until the plan exists. An open ticket already on the
        /// device is voided if it is unpaid, and the job's own ticket is then started.
        /// </summary>
        public JobResult Execute(FiscalJob job, CancellationToken token)
        {
            // A non-null return is a mismatch message; the job fails before any device command,
            // with code 0.
            var mismatch = JobPlanner.Validate(job, _deviceSerial());
            if (mismatch != null)
                return JobResult.Fail(job.JobId, 0, mismatch, JobOutcome.Failed);

            // Cancel jobs skip the Echo below because CancelOpenTicket performs its own.
            if (job.Kind == "cancel")
                return CancelOpenTicket(job.JobId, token);

            var code = _device.Echo(out var info);
            if (code != 0u)
                return DeviceUnavailable(job.JobId, code);

            // Must run before Plan, which reads rates and departments from _tables; a read failure
            // is Interrupted so the job can be retried.
            code = EnsureTables(info.ZNo);
            if (code != 0u)
                return JobResult.Fail(job.JobId, code, "Cihazın KDV / departman tablosu okunamadı: " + _device.Describe(code), JobOutcome.Interrupted);

            var plan = JobPlanner.Plan(job, _tables, out var planError);
            if (plan == null)
                return JobResult.Fail(job.JobId, 0, planError, JobOutcome.Failed);

            // Echo reports a nonzero OpenHandle when a ticket is already open; CleanForeignTicket
            // returns null only after voiding it, and any result it does return carries an empty
            // JobId, so the job's id is filled in here.
            if (info.OpenHandle != 0)
            {
                var foreign = CleanForeignTicket(info.OpenHandle, token);
                if (foreign != null) { foreign.JobId = job.JobId; return foreign; }
            }

            var run = new Run { Job = job, Plan = plan, Token = token };
            run.Progress = new JobProgress { JobId = job.JobId, JobJson = job.RawJson, Step = "baslatiliyor", StartedUtc = DateTime.UtcNow };
            // Saved with a zero handle before Start, so a crash during Start still leaves a
            // journal entry for Resume.
            _journal.Save(run.Progress);

            var step = StartTicket(run);
            // Fresh is false when Start returned 2080 or when an uncertain Start adopted the
            // current handle, meaning the handle belongs to a ticket that was already open, not to
            // one this job started.
            if (step == Step.Ok && !run.Fresh)
            {
                var foreign = CleanForeignTicket(run.Handle, token);
                if (foreign != null)
                {
                    // This job never opened its own ticket, so its journal entry is dropped before
                    // returning the foreign ticket's result.
                    _journal.Clear();
                    foreign.JobId = job.JobId;
                    return foreign;
                }
                run.Handle = 0; // iptal edilen fişin tutamacı
                step = StartTicket(run);
                // After the foreign ticket was voided, a second adopted ticket means the device
                // still had one open; Abort then tries to cancel it.
                if (step == Step.Ok && !run.Fresh)
                    return Abort(run, "Cihazdaki açık fiş kapatılamadı; cihazı kontrol edin.");
            }
            if (step != Step.Ok)
                return Finish(run, step, "Fiş başlatılamadı");
            return Continue(run);
        }

        /// <summary>
        /// Used only by ExecPayment's polling to decide which Refresh failures count toward
        /// UnreachableGiveUpPolls; other failing codes neither count nor reset the counter.
        /// </summary>
        private static bool IsUnreachable(uint code)
        {
            return FiscalCodes.NeedsReconnect(code)
                   || code == 61443u
                   || code == 61467u
                   || code == 61447u;
        }

        /// <summary>Cihazda açık fiş var mı? Open Fiş döndürürse cihazda fiş yoktur — tutamaç da sızmasın diye kapatılır.</summary>
        private uint ProbeOpenTicket(out ulong handle)
        {
            // Start doubles as a probe here. A 2080 result with a nonzero handle reports the
            // existing ticket. A 0 result means the probe itself opened a ticket, which is closed
            // at once and reported as handle 0. Any other result, including 2080 with handle 0, is
            // returned as an error with handle 0.
            var code = _device.Start(out handle);
            if (code == 2080u && handle != 0)
                return 0u;
            if (code == 0u)
            {
                _device.Close(handle, out _, out _, out _);
                handle = 0;
                return 0u;
            }
            handle = 0;
            return code;
        }

        /// <summary>Yarım kalan işi sürdür — program kapanınca cihazdaki fişin tutamacı da kayboldu.</summary>
        public JobResult Resume(JobProgress progress, CancellationToken token)
        {
            FiscalJob job;
            // A journal entry that cannot be parsed can never be replayed, so it is cleared and
            // the job fails.
            try { job = FiscalJob.Parse(progress.JobJson); }
            catch (Exception e)
            {
                _journal.Clear();
                return JobResult.Fail(progress.JobId, 0, "Yarım kalan iş okunamadı: " + e.Message, JobOutcome.Failed);
            }

            var echo = _device.Echo(out var info);
            if (echo != 0u)
                return DeviceUnavailable(job.JobId, echo);

            // progress.Handle may be stale; it is replaced below with the handle the probe finds.
            var run = new Run { Job = job, Progress = progress, Handle = progress.Handle, Token = token };

            var probe = ProbeOpenTicket(out var openHandle);
            if (probe != 0u)
                return DeviceUnavailable(job.JobId, probe);

            // With no open ticket, the last journaled step decides the outcome. After mf-basildi
            // or kapatiliyor the receipt is treated as done. After odemeler, toplamlar or
            // mf-oncesi money may have been taken, so it needs attention. Any earlier step means
            // nothing was paid, so the job fails and can be resent.
            if (openHandle == 0)
            {
                _journal.Clear();
                if (progress.Step == "mf-basildi" || progress.Step == "kapatiliyor")
                    return new JobResult { JobId = job.JobId, Outcome = JobOutcome.Done, Message = "Fiş tamamlanmış (program yeniden açıldı).",
                        Notes = { "Fiş numaraları, program kapanmadan önce okunan son değerlerdir." } };
                if (progress.Step == "odemeler" || progress.Step == "toplamlar" || progress.Step == "mf-oncesi")
                    return JobResult.Fail(job.JobId, 0,
                        $"Ödeme alındıktan sonra cihazla bağlantı koptu ve cihazda açık fiş yok. Cihazdaki son fişi kontrol edin (Z {info.ZNo}, son fiş {info.FNo}): "
                        + "basıldıysa SelneNo'ta ödendi olarak kapatın; basılmadıysa ödemeyi iade edip yeniden gönderin.", JobOutcome.NeedsAttention);
                return JobResult.Fail(job.JobId, 0, "Yarım kalan fiş cihazda bulunamadı; fiş basılmadı, yeniden gönderilebilir.", JobOutcome.Failed);
            }

            run.Handle = openHandle;
            // Tables and plan are rebuilt because neither is journaled; Continue needs the plan to
            // compare items and totals.
            if (EnsureTables(info.ZNo) != 0u)
                return Finish(run, Step.Interrupted, "KDV tablosu okunamadı");
            run.Plan = JobPlanner.Plan(job, _tables, out var planError);
            if (run.Plan == null)
                return Abort(run, planError);
            // Kind is not journaled either. It is rebuilt as KindOf's value and upgraded to
            // EInvoice when the customer has aliases; if the alias lookup fails, it stays
            // EArchive.
            run.Kind = KindOf(job);
            if (job.Invoice && _device.CustomerAliases(job.Customer.TaxNo, out var aliases) == 0u && aliases.Count > 0)
                run.Kind = TicketKind.EInvoice; // başlık basıldıysa SetInvoice atlanır
            run.Notes.Add("Program yeniden açıldı; fiş kaldığı yerden sürdürüldü.");
            return Continue(run);
        }

        /// <summary>
        /// Handles cancel jobs. Once the probe succeeds, the journal is cleared on every path,
        /// whether or not the void works, and any resumable progress is discarded with it.
        /// </summary>
        public JobResult CancelOpenTicket(string jobId, CancellationToken token)
        {
            var echo = _device.Echo(out _);
            if (echo != 0u)
                return DeviceUnavailable(jobId, echo);

            var probe = ProbeOpenTicket(out var openHandle);
            if (probe != 0u)
                return DeviceUnavailable(jobId, probe);
            if (openHandle == 0)
            {
                _journal.Clear();
                return new JobResult { JobId = jobId, Outcome = JobOutcome.Done, Message = "Cihazda açık fiş yok." };
            }

            // Placeholder job carrying only the id; Progress stays null, so Refresh will not write
            // the journal during the cancel.
            var run = new Run { Job = new FiscalJob { JobId = jobId }, Handle = openHandle, Token = token };
            var ok = CancelTicket(run);
            _journal.Clear();
            return ok
                ? new JobResult { JobId = jobId, Outcome = JobOutcome.Done, Message = "Açık fiş iptal edildi." }
                : JobResult.Fail(jobId, run.LastCode, "Açık fiş iptal edilemedi: " + _device.Describe(run.LastCode), JobOutcome.NeedsAttention);
        }

        /// <summary>
        /// A 0 result starts a fresh ticket and 2080 adopts an existing one. An uncertain code
        /// falls back to GetCurrentHandle and adopts that handle when it is nonzero. Any other code
        /// fails. On success the handle and the baslatildi step are journaled, device options are
        /// set (their result is ignored), and Kind is reset from the job.
        /// </summary>
        private Step StartTicket(Run run)
        {
            var code = _device.Start(out var handle);
            if (code == 0u || code == 2080u)
            {
                run.Handle = handle;
                run.Fresh = code == 0u;
            }
            else if (FiscalCodes.IsUncertain(code))
            {
                if (_device.GetCurrentHandle(out var current) == 0u && current != 0)
                    run.Handle = current;
                else
                {
                    run.LastCode = code;
                    return Step.Failed;
                }
            }
            else
            {
                run.LastCode = code;
                return Step.Failed;
            }

            // Progress must already be set; Execute assigns it before calling this.
            run.Progress.Handle = run.Handle;
            run.Progress.Step = "baslatildi";
            _journal.Save(run.Progress);

            _device.SetOptions(run.Handle);
            run.Kind = KindOf(run.Job);
            return Step.Ok;
        }

        /// <summary>
        /// Every phase is gated on the ticket snapshot, so the same method serves a fresh start, a
        /// restart after a foreign ticket and a Resume. A fresh ticket gets an empty snapshot
        /// without a device read; any other ticket is read from the device first.
        /// </summary>
        private JobResult Continue(Run run)
        {
            var job = run.Job;

            if (run.Fresh)
                run.Ticket = new DeviceTicket();
            else if (!Refresh(run))
                return Finish(run, Step.Interrupted, "Fiş durumu okunamadı");

            if (!run.Ticket.HeaderPrinted)
            {
                if (job.Invoice)
                {
                    // Runs before the header because SetInvoice also decides Kind, which
                    // TicketHeader receives.
                    var invoiceStep = SetInvoice(run);
                    if (invoiceStep == Step.Interrupted) return Finish(run, invoiceStep, "Fatura bilgisi");
                    if (invoiceStep != Step.Ok) return Abort(run, "Fatura bilgisi cihaza gönderilemedi: " + _device.Describe(run.LastCode));
                }

                _host.Status("Fiş başlığı basılıyor…");
                // The applied predicate lets Exec count the header as done when a later refresh
                // shows it printed, even if the command itself did not return success.
                var step = Exec(run, "Başlık", () => _device.TicketHeader(run.Handle, run.Kind), t => t.HeaderPrinted, allowAlready: true);
                if (step == Step.Interrupted) return Finish(run, step, "Başlık");
                if (step != Step.Ok) return Abort(run, "Fiş başlığı basılamadı: " + _device.Describe(run.LastCode));
                Save(run, "baslik");
            }

            // Starts at the device's item count, so already-sent items are skipped. For example, a
            // plan of 5 items with 3 on the device sends indexes 3 and 4. An item already on the
            // device when resuming also has its discount skipped.
            for (int i = run.Ticket.ItemCount; i < run.Plan.Items.Count; i++)
            {
                // The for-loop variable is shared across iterations, so a copy is captured for the
                // lambdas and the applied predicate.
                int index = i;
                var item = run.Plan.Items[index];
                _host.Status($"Ürün {index + 1}/{run.Plan.Items.Count}: {item.Name}");
                var step = Exec(run, "Ürün " + (index + 1), () =>
                {
                    var code = _device.ItemSale(run.Handle, item, out var t);
                    // Taking the ticket returned by the command keeps ItemCount current without an
                    // extra Refresh; the applied check reads it.
                    if (code == 0u && t != null) run.Ticket = t;
                    return code;
                }, t => t.ItemCount > index);

                if (step != Step.Ok)
                {
                    if (step == Step.Interrupted) return Finish(run, step, "Ürün");
                    if (run.LastCode == 2067u)
                        return Abort(run, "Yasal fiş limiti aşıldı; cari seçilip fatura olarak gönderilmeli.");
                    return Abort(run, item.Name + " cihaza gönderilemedi: " + _device.Describe(run.LastCode));
                }

                // Discounts is indexed in parallel with Items. The null applied predicate makes an
                // uncertain result fail after reconnecting instead of resending the discount.
                var itemDiscount = run.Plan.Discounts[index];
                if (itemDiscount > 0)
                {
                    step = Exec(run, "İndirim", () =>
                    {
                        var code = _device.ItemDiscount(run.Handle, index, (uint)itemDiscount, "İndirim", out var t);
                        if (code == 0u && t != null) run.Ticket = t;
                        return code;
                    }, null);
                    if (step == Step.Interrupted) return Finish(run, step, "İndirim");
                    if (step != Step.Ok) return Abort(run, "İndirim uygulanamadı: " + _device.Describe(run.LastCode));
                }
                run.Progress.ItemsSent = index + 1;
                Save(run, "urunler");
            }

            // The device total before the receipt discount. For example, Total 9000 and
            // ReceiptDiscount 1000 give 10000, so a device showing either 10000 or 9000 is
            // consistent and needs no Refresh.
            var expected = (uint)(run.Plan.Total + run.Plan.ReceiptDiscount);
            if (!(run.Ticket != null
                  && run.Ticket.ItemCount == run.Plan.Items.Count
                  && (run.Ticket.TotalAmount == (uint)run.Plan.Total || run.Ticket.TotalAmount == expected))
                && !Refresh(run))
                return Finish(run, Step.Interrupted, "Fiş durumu okunamadı");

            // Applied only while nothing is paid and the device still shows the undiscounted
            // total; a rerun after the discount landed sees 9000 and skips this.
            if (run.Plan.ReceiptDiscount > 0 && run.Ticket.TotalPayment == 0 && run.Ticket.TotalAmount == expected)
            {
                _host.Status("Fiş indirimi uygulanıyor…");
                var step = Exec(run, "Fiş indirimi", () =>
                {
                    var code = _device.ItemDiscount(run.Handle, WholeTicket, (uint)run.Plan.ReceiptDiscount, "İNDİRİM", out var t);
                    if (code == 0u && t != null) run.Ticket = t;
                    return code;
                }, t => t.TotalAmount == (uint)run.Plan.Total);
                if (step == Step.Interrupted) return Finish(run, step, "Fiş indirimi");
                if (step != Step.Ok) return Abort(run, "Fiş indirimi uygulanamadı: " + _device.Describe(run.LastCode));
                Save(run, "indirim");
            }

            // The totals are compared only while no payment has been taken; once money is on the
            // ticket, a mismatch is no longer aborted here.
            if (run.Ticket.TotalAmount != (uint)run.Plan.Total && run.Ticket.TotalPayment == 0)
                return Abort(run, $"Cihazdaki toplam ({JobPlanner.Money(run.Ticket.TotalAmount)}) SelneNo toplamından ({JobPlanner.Money(run.Plan.Total)}) farklı.");

            if (!run.Ticket.TotalsPrinted)
            {
                var pay = Pay(run);
                if (pay != null) return pay;
            }

            return PrintAndClose(run);
        }

        /// <summary>
        /// Resumes at the device's payment count and stops early once Remaining is zero. Cash sends
        /// its full amount, while other kinds are capped at Remaining; for example, a card payment
        /// of 8000 against 5000 remaining sends 5000. Returns null when the ticket is fully paid.
        /// </summary>
        private JobResult Pay(Run run)
        {
            var job = run.Job;
            for (int i = run.Ticket.Payments.Count; i < job.Payments.Count; i++)
            {
                if (run.Ticket.Remaining == 0)
                    break;
                var p = job.Payments[i];
                var amount = p.Kind == PaymentKind.Cash ? (uint)p.Amount : (uint)Math.Min(p.Amount, run.Ticket.Remaining);

                var request = new DevicePayment { Amount = amount, Label = p.Label, DeviceType = p.DeviceType };
                switch (p.Kind)
                {
                    case PaymentKind.Cash:
                        request.Kind = DevicePaymentKind.Cash;
                        break;
                    case PaymentKind.Card:
                        request.Kind = DevicePaymentKind.BankCard;
                        request.AppId = _options.CardBankBkmId;
                        request.Subtype = _options.CardSubtype;
                        break;
                    case PaymentKind.Meal:
                        request.Kind = DevicePaymentKind.MealVoucher;
                        var meal = FindMealApp(p, out var mealError);
                        if (meal == null) return Abort(run, mealError);
                        request.AppId = meal.AppId;
                        break;
                    default:
                        request.Kind = DevicePaymentKind.Other;
                        break;
                }

                // Both values are captured so ExecPayment can tell whether this payment actually
                // reached the ticket.
                var paidBefore = run.Ticket.TotalPayment;
                var paymentsBefore = run.Ticket.Payments.Count;
                _host.Status(PaymentStatus(p, amount));
                var step = ExecPayment(run, request, paidBefore, paymentsBefore);

                if (step == Step.Interrupted)
                    return Finish(run, step, "Ödeme");
                if (step == Step.Failed)
                {
                    // Codes 2085 and 2086 use the device's LastPaymentError text when present,
                    // 2119 gets the meal-voucher message, and anything else uses Describe.
                    var msg = run.LastCode == 2085u || run.LastCode == 2086u
                        ? "Ödeme alınamadı" + (run.Ticket?.LastPaymentError.Length > 0 ? ": " + run.Ticket.LastPaymentError : ".")
                        : run.LastCode == 2119u
                            ? "Yemek kartıyla ödenebilecek tutar aşıldı (departman yemek çekine açık değil)."
                            : "Ödeme alınamadı: " + _device.Describe(run.LastCode);
                    return Abort(run, msg);
                }

                run.Progress.PaymentsDone = run.Ticket.Payments.Count;
                Save(run, "odemeler");
            }

            // Refreshes only when the snapshot still shows a balance, since a stale snapshot may
            // not reflect the last payment yet.
            if (run.Ticket.Remaining > 0 && !Refresh(run))
                return Finish(run, Step.Interrupted, "Fiş durumu okunamadı");
            if (run.Ticket.Remaining > 0)
                return Abort(run, "Ödeme eksik: " + JobPlanner.Money(run.Ticket.Remaining) + " kaldı.");
            return null;
        }

        /// <summary>
        /// Prints totals, the pre-fiscal part, the footer and the fiscal section, each gated on its
        /// snapshot flag, and then closes. A footer failure only adds a note and does not stop the
        /// receipt.
        /// </summary>
        private JobResult PrintAndClose(Run run)
        {
            if (!run.Ticket.TotalsPrinted)
            {
                _host.Status("Toplamlar basılıyor…");
                var step = Exec(run, "Toplamlar", () => _device.PrintTotalsAndPayments(run.Handle), t => t.TotalsPrinted, allowAlready: true);
                if (step == Step.Interrupted) return Finish(run, step, "Toplamlar");
                if (step != Step.Ok) return Abort(run, "Toplamlar basılamadı: " + _device.Describe(run.LastCode));
                Save(run, "toplamlar");
            }

            if (!run.Ticket.BeforeMfPrinted)
            {
                var step = Exec(run, "Fiş sonu", () => _device.PrintBeforeMF(run.Handle), t => t.BeforeMfPrinted, allowAlready: true);
                if (step == Step.Interrupted) return Finish(run, step, "Fiş sonu");
                if (step != Step.Ok) return Abort(run, "Fiş sonu basılamadı: " + _device.Describe(run.LastCode));
                Save(run, "mf-oncesi");
            }

            if (!run.Ticket.MfPrinted && run.Job.Footer.Count > 0)
            {
                var lines = run.Job.Footer.Take(MaxFooterLines).ToList();
                var footerCode = _device.PrintUserMessages(run.Handle, lines, out _);
                if (footerCode != 0u)
                    run.Notes.Add("Fiş altı notu basılamadı: " + _device.Describe(footerCode));
            }

            if (!run.Ticket.MfPrinted)
            {
                _host.Status("Mali bölüm basılıyor…");
                // Card and meal payments select the separate card timeout for PrintMF.
                var hasCardPayment = run.Job.Payments.Any(p => p.Kind == PaymentKind.Card || p.Kind == PaymentKind.Meal);
                var mfTimeout = hasCardPayment ? _options.PrintMfCardTimeoutMs : _options.PrintMfTimeoutMs;
                // mustFinish keeps Exec waiting on paper and busy codes without a deadline. Any
                // failure here ends as NeedsAttention through Finish, which returns without trying
                // to cancel and does not clear the journal.
                var step = Exec(run, "Mali bölüm", () => _device.PrintMF(run.Handle, mfTimeout), t => t.MfPrinted, allowAlready: true, mustFinish: true);
                if (step != Step.Ok) return Finish(run, step == Step.Interrupted ? Step.Interrupted : Step.Failed, "Mali bölüm", JobOutcome.NeedsAttention);
                Save(run, "mf-basildi");
            }

            // The result is built from the snapshot before Close; the Z, F and EJ numbers from
            // Close replace it only when they are positive.
            var result = BuildResult(run, JobOutcome.Done, "Fiş basıldı.");
            // Journaled before Close, so a restart during Close makes Resume report the receipt as
            // done.
            Save(run, "kapatiliyor");
            var closeCode = _device.Close(run.Handle, out var z, out var f, out var ej);
            if (closeCode == 0u)
            {
                if (z > 0) result.ZNo = z;
                if (f > 0) result.FNo = f;
                if (ej > 0) result.EJNo = ej;
            }
            else if (closeCode != 2341u && closeCode != 2317u)
                result.Notes.Add("Fiş kapatma yanıtı: " + _device.Describe(closeCode));

            _journal.Clear();
            _host.Status("Fiş basıldı.");
            return result;
        }

        /// <summary>
        /// The alias lookup decides the kind: any alias gives EInvoice and the first alias is sent,
        /// no alias gives EArchive with an empty alias. An uncertain lookup code is Interrupted,
        /// and any other error is Failed.
        /// </summary>
        private Step SetInvoice(Run run)
        {
            var customer = run.Job.Customer;
            var aliasCode = _device.CustomerAliases(customer.TaxNo, out var aliases);
            if (aliasCode != 0u)
            {
                run.LastCode = aliasCode;
                return FiscalCodes.IsUncertain(aliasCode) ? Step.Interrupted : Step.Failed;
            }

            run.Kind = aliases.Count > 0 ? TicketKind.EInvoice : TicketKind.EArchive;
            var einvoice = new EInvoiceCustomer
            {
                Alias = aliases.FirstOrDefault() ?? string.Empty,
                Name = customer.Name,
                Surname = customer.Surname,
                TaxNo = customer.TaxNo,
                TaxOffice = customer.TaxOffice,
                Phone = customer.Phone,
                Email = customer.Email,
                City = customer.City,
                District = customer.District,
                Street = customer.Address,
                Country = customer.Country.Length > 0 ? customer.Country : "Türkiye",
            };
            // With a null applied predicate, an uncertain result fails after reconnecting rather
            // than resending.
            return Exec(run, "Fatura bilgisi", () => _device.SetEInvoice(run.Handle, run.Kind, einvoice, out _), null, allowAlready: true);
        }

        /// <summary>
        /// Retries one device command until it settles. A 0 result, or 2080 or 2078 when
        /// allowAlready is set, counts as success. Paper (32) waits until PaperWaitSeconds and busy
        /// (61468) until BusyRetrySeconds, both measured from this call; mustFinish lifts both
        /// limits. Code 2317 restarts the ticket, uncertain codes wait for the device, and
        /// reconnect codes return Interrupted.
        /// </summary>
        private Step Exec(Run run, string what, Func<uint> command, Func<DeviceTicket, bool> applied, bool allowAlready = false, bool mustFinish = false)
        {
            var busyDeadline = DateTime.UtcNow.AddSeconds(_options.BusyRetrySeconds);
            var paperDeadline = DateTime.UtcNow.AddSeconds(_options.PaperWaitSeconds);
            bool paperNoted = false;
            while (true)
            {
                var code = command();
                // Callers build their messages from LastCode, so it is updated on every attempt.
                run.LastCode = code;
                if (code == 0u || (allowAlready && (code == 2080u || code == 2078u)))
                    return Step.Ok;

                _host.Log($"{what}: {code} {_device.Describe(code)}");

                if (code == 32u)
                {
                    if (!paperNoted)
                    {
                        run.Notes.Add("Kağıt bitti; kağıt takıldıktan sonra fiş devam etti.");
                        paperNoted = true;
                    }
                    _host.Status("Kağıt bitti — cihaza kağıt takın.");
                    if (!mustFinish && DateTime.UtcNow > paperDeadline)
                        return Step.Failed;
                    if (!_host.Wait(3000, run.Token)) return Step.Interrupted;
                    // After each paper wait the device is read so a command that printed anyway is
                    // not sent twice.
                    if (applied != null && Refresh(run) && applied(run.Ticket))
                        return Step.Ok;
                    continue;
                }

                if (code == 61468u)
                {
                    _host.Status("Cihaz meşgul (menüde olabilir) — ana ekrana dönün.");
                    if (DateTime.UtcNow > busyDeadline && !mustFinish)
                        return Step.Failed;
                    if (!_host.Wait(2000, run.Token)) return Step.Interrupted;
                    continue;
                }

                if (code == 2317u)
                {
                    // The device has to be started again to get a new handle; the handle is
                    // journaled so Resume uses it.
                    var start = _device.Start(out var handle);
                    if ((start == 0u || start == 2080u) && handle != 0)
                    {
                        run.Handle = handle;
                        run.Progress.Handle = handle;
                        _journal.Save(run.Progress);
                        run.Notes.Add("Cihaz yeniden başladı; fiş yeni numarayla sürdürüldü.");
                        if (applied != null && Refresh(run) && applied(run.Ticket)) return Step.Ok;
                        continue;
                    }
                    run.LastCode = start;
                    return FiscalCodes.IsUncertain(start) ? Step.Interrupted : Step.Failed;
                }

                if (FiscalCodes.IsUncertain(code))
                {
                    if (!WaitForTicket(run)) return Step.Interrupted;
                    // The command is resent only when applied shows it did not land; without a
                    // predicate, success cannot be confirmed, so the step fails.
                    if (applied != null && applied(run.Ticket)) return Step.Ok;
                    if (applied == null) return Step.Failed;
                    continue;
                }

                if (FiscalCodes.NeedsReconnect(code)) return Step.Interrupted;
                return Step.Failed;
            }
        }

        /// <summary>
        /// Unlike Exec, there is no allowAlready and no mustFinish. Success is judged by whether
        /// the payment count or total grew past the values captured before the call, and uncertain
        /// codes are polled for up to CardTimeoutSeconds while the customer completes the card.
        /// </summary>
        private Step ExecPayment(Run run, DevicePayment request, uint paidBefore, int paymentsBefore)
        {
            var busyDeadline = DateTime.UtcNow.AddSeconds(_options.BusyRetrySeconds);
            while (true)
            {
                var code = _device.Payment(run.Handle, request, out var result);
                run.LastCode = code;
                if (code == 0u)
                {
                    // The returned ticket is used only if it shows the payment; otherwise a
                    // Refresh decides, and a failed read is Interrupted.
                    if (result != null && (result.TotalPayment > paidBefore || result.Payments.Count > paymentsBefore))
                        run.Ticket = result;
                    else if (!Refresh(run))
                        return Step.Interrupted;
                    return Step.Ok;
                }

                _host.Log($"Ödeme: {code} {_device.Describe(code)}");

                if (code == 61468u && DateTime.UtcNow < busyDeadline)
                {
                    _host.Status("Cihaz meşgul — ana ekrana dönün.");
                    if (!_host.Wait(2000, run.Token)) return Step.Interrupted;
                    continue;
                }

                if (code == 2317u)
                {
                    var start = _device.Start(out var handle);
                    if ((start == 0u || start == 2080u) && handle != 0)
                    {
                        run.Handle = handle;
                        run.Progress.Handle = handle;
                        _journal.Save(run.Progress);
                        if (Refresh(run) && (run.Ticket.Payments.Count > paymentsBefore || run.Ticket.TotalPayment > paidBefore))
                            return Step.Ok;
                        continue;
                    }
                    run.LastCode = start;
                    // A failed restart is Interrupted whatever code Start returned.
                    return Step.Interrupted;
                }

                if (FiscalCodes.IsUncertain(code))
                {
                    var deadline = DateTime.UtcNow.AddSeconds(_options.CardTimeoutSeconds);
                    int failures = 0;
                    while (DateTime.UtcNow < deadline)
                    {
                        if (Refresh(run))
                        {
                            // The counter resets on any successful read. A failure that
                            // IsUnreachable does not match leaves it unchanged and keeps polling.
                            failures = 0;
                            if (run.Ticket.Payments.Count > paymentsBefore || run.Ticket.TotalPayment > paidBefore)
                            {
                                run.Notes.Add("Ödeme yanıtı gecikti; ödeme cihazdan doğrulandı.");
                                return Step.Ok;
                            }
                        }
                        else if (IsUnreachable(run.LastCode))
                        {
                            if (++failures >= UnreachableGiveUpPolls)
                                return Step.Interrupted;
                        }
                        _host.Status(failures == 0
                            ? "Ödeme cihazda sürüyor — kart / ödeme cevabı bekleniyor…"
                            : "Cihaz yanıt vermiyor — bağlantı bekleniyor…");
                        if (!_host.Wait(3000, run.Token)) return Step.Interrupted;
                    }
                    // The final check after the deadline looks only at TotalPayment, not at the
                    // payment count.
                    if (!Refresh(run)) return Step.Interrupted;
                    return run.Ticket.TotalPayment > paidBefore ? Step.Ok : Step.Failed;
                }

                if (FiscalCodes.NeedsReconnect(code)) return Step.Interrupted;
                // Reads the ticket so Pay can show LastPaymentError; if this read fails, it
                // replaces LastCode with its own code.
                Refresh(run);
                return Step.Failed;
            }
        }

        /// <summary>Fişi tamamen iptal et (önce alınmış ödemeler de iptal edilir).</summary>
        private bool CancelTicket(Run run)
        {
            // Cancelling is refused once the pre-fiscal part is printed; 2357 is stored so callers
            // have a code to Describe.
            if (!Refresh(run)) return false;
            if (run.Ticket.BeforeMfPrinted)
            {
                run.LastCode = 2357u;
                return false;
            }

            // Payments are voided from the highest index down, and the first failure stops the
            // cancel with that code in LastCode.
            foreach (var p in run.Ticket.Payments.OrderByDescending(x => x.Index).ToList())
            {
                _host.Status("Ödeme iptal ediliyor: " + p.Name);
                var code = _device.VoidPayment(run.Handle, p.Index, out _);
                run.LastCode = code;
                if (code != 0u)
                {
                    _host.Log("Ödeme iptali: " + _device.Describe(code));
                    return false;
                }
            }

            _host.Status("Fiş iptal ediliyor…");
            var voidCode = _device.VoidAll(run.Handle, out _);
            run.LastCode = voidCode;
            // VoidAll returning 2358 is treated like success, and the ticket is then closed with
            // the close result ignored.
            if (voidCode == 0u || voidCode == 2358u)
            {
                _device.Close(run.Handle, out _, out _, out _);
                return true;
            }
            return false;
        }

        private JobResult Abort(Run run, string reason)
        {
            // Captured before CancelTicket overwrites LastCode, so the failure report keeps the
            // code that caused the abort; if the cancel also fails, the cancel's code is reported
            // instead.
            var code = run.LastCode;
            if (CancelTicket(run))
            {
                _journal.Clear();
                var r = JobResult.Fail(run.Job.JobId, code, reason + " Fiş iptal edildi.", JobOutcome.Failed);
                r.Notes.AddRange(run.Notes);
                _host.Status(reason);
                return r;
            }
            var open = JobResult.Fail(run.Job.JobId, run.LastCode,
                reason + " Fiş otomatik iptal edilemedi; cihazdan tamamlayın ya da iptal edin.",
                JobOutcome.NeedsAttention);
            open.Notes.AddRange(run.Notes);
            _journal.Clear();
            _host.Status(open.Message);
            return open;
        }

        /// <summary>
        /// Interrupted keeps the journal so Resume can continue. A zero handle means no ticket
        /// exists, so the journal is cleared. NeedsAttention keeps the journal and leaves the
        /// ticket open. Every other case goes to Abort, which tries to void the ticket.
        /// </summary>
        private JobResult Finish(Run run, Step step, string where, JobOutcome failOutcome = JobOutcome.Failed)
        {
            if (step == Step.Interrupted)
            {
                var r = JobResult.Fail(run.Job.JobId, run.LastCode,
                    $"{where}: cihazla bağlantı kesildi ({_device.Describe(run.LastCode)}). Bağlantı gelince fiş kaldığı yerden sürecek.",
                    JobOutcome.Interrupted);
                r.Notes.AddRange(run.Notes);
                return r;
            }
            if (run.Handle == 0)
            {
                _journal.Clear();
                return JobResult.Fail(run.Job.JobId, run.LastCode, where + ": " + _device.Describe(run.LastCode), JobOutcome.Failed);
            }
            if (failOutcome == JobOutcome.NeedsAttention)
            {
                var na = JobResult.Fail(run.Job.JobId, run.LastCode,
                    $"{where} basılamadı: {_device.Describe(run.LastCode)}. Fiş cihazda tamamlanmalı.",
                    JobOutcome.NeedsAttention);
                na.Notes.AddRange(run.Notes);
                return na;
            }
            return Abort(run, $"{where}: {_device.Describe(run.LastCode)}.");
        }

        /// <summary>
        /// Returns null only after an unpaid ticket that has not reached the pre-fiscal part has
        /// been voided. Every error result carries an empty JobId for the caller to fill in.
        /// </summary>
        private JobResult CleanForeignTicket(ulong handle, CancellationToken token)
        {
            var run = new Run { Job = new FiscalJob(), Handle = handle, Token = token };
            if (!Refresh(run))
                return JobResult.Fail(string.Empty, run.LastCode, "Cihazdaki açık fiş okunamadı.", JobOutcome.Interrupted);
            if (run.Ticket.Payments.Count > 0 || run.Ticket.BeforeMfPrinted)
                return JobResult.Fail(string.Empty, 0,
                    "Cihazda ödemesi alınmış açık bir fiş var; önce cihazdan tamamlayın.", JobOutcome.NeedsAttention);

            _host.Log("Cihazda yarım kalmış, ödemesiz açık fiş iptal ediliyor.");
            if (!CancelTicket(run))
                return JobResult.Fail(string.Empty, run.LastCode,
                    "Cihazdaki açık fiş iptal edilemedi: " + _device.Describe(run.LastCode), JobOutcome.NeedsAttention);
            return null;
        }

        /// <summary>
        /// Reads the ticket snapshot. On 2317 the device is started again and the new handle is
        /// adopted, journaled when Progress exists, and read once more. Any failure leaves the
        /// previous snapshot in place and records the code in LastCode.
        /// </summary>
        private bool Refresh(Run run)
        {
            var code = _device.GetTicket(run.Handle, out var ticket);
            if (code == 0u && ticket != null)
            {
                run.Ticket = ticket;
                return true;
            }
            if (code == 2317u)
            {
                var start = _device.Start(out var handle);
                if ((start == 0u || start == 2080u) && handle != 0)
                {
                    run.Handle = handle;
                    if (run.Progress != null)
                    {
                        run.Progress.Handle = handle;
                        _journal.Save(run.Progress);
                    }
                    code = _device.GetTicket(run.Handle, out ticket);
                    if (code == 0u && ticket != null)
                    {
                        run.Ticket = ticket;
                        return true;
                    }
                }
            }
            run.LastCode = code;
            return false;
        }

        /// <summary>
        /// Polls Refresh every three seconds until it succeeds, ReconnectWaitSeconds pass or the
        /// token cancels; the device is read at least once even if the deadline has already passed.
        /// </summary>
        private bool WaitForTicket(Run run)
        {
            var deadline = DateTime.UtcNow.AddSeconds(_options.ReconnectWaitSeconds);
            do
            {
                if (Refresh(run)) return true;
                if (DateTime.UtcNow > deadline) return false;
                _host.Status(run.LastCode == 61468u
                    ? "Cihaz meşgul (fiş / banka slibi basıyor olabilir) — bekleniyor…"
                    : "Cihaza ulaşılamıyor — kablo / ağ bağlantısını kontrol edin.");
            } while (_host.Wait(3000, run.Token));
            return false;
        }

        /// <summary>
        /// The cache is valid only for the Z number it was read under. Both tables are read before
        /// _tables is touched, so a read failure leaves the previous contents intact.
        /// </summary>
        private uint EnsureTables(int zNo)
        {
            if (!_tables.IsEmpty && _tables.ZNo == zNo)
                return 0u;

            var code = _device.ReadTaxRates(out var rates);
            if (code != 0u) return code;
            code = _device.ReadDepartments(out var departments);
            if (code != 0u) return code;

            _tables.TaxRates.Clear();
            _tables.TaxRates.AddRange(rates);
            _tables.Departments.Clear();
            _tables.Departments.AddRange(departments);
            _tables.ZNo = zNo;
            _tables.ReadAtUtc = DateTime.UtcNow;
            _host.Log($"KDV tablosu okundu (Z {zNo}): " + string.Join(", ", _tables.AvailableRates().Select(DeviceTables.FormatRate)));
            return 0u;
        }

        /// <summary>
        /// An explicit BkmId wins; otherwise one is derived from Provider, or from Label when
        /// Provider is empty. With no id, a name match is tried first, then a lone app is used, and
        /// otherwise it is an error. With an id, an exact id match is used, falling back to a name
        /// match.
        /// </summary>
        private PaymentApp FindMealApp(JobPayment payment, out string error)
        {
            error = null;
            var code = _device.ReadMealApps(out var apps);
            if (code != 0u || apps.Count == 0)
            {
                error = "Cihazda yemek kartı uygulaması yok" + (code != 0u ? ": " + _device.Describe(code) : ".");
                return null;
            }
            var bkm = payment.BkmId > 0 ? payment.BkmId : MealProviders.BkmIdOf(payment.Provider.Length > 0 ? payment.Provider : payment.Label);
            if (bkm == 0)
            {
                var byName = MealProviders.MatchByName(apps, payment.Provider.Length > 0 ? payment.Provider : payment.Label);
                if (byName != null) return byName;
            }
            if (bkm == 0)
            {
                if (apps.Count == 1) return apps[0];
                error = "Yemek kartı markası belirtilmedi; cihazda birden çok yemek kartı uygulaması var.";
                return null;
            }
            var found = apps.FirstOrDefault(a => a.BkmId == bkm)
                        ?? MealProviders.MatchByName(apps, payment.Provider.Length > 0 ? payment.Provider : payment.Label);
            if (found == null)
                error = $"Cihazda bu yemek kartının uygulaması yok ({payment.Provider}{payment.Label}).";
            return found;
        }

        private JobResult DeviceUnavailable(string jobId, uint code)
        {
            return JobResult.Fail(jobId, code, "Cihaza ulaşılamıyor: " + _device.Describe(code), JobOutcome.Interrupted);
        }

        /// <summary>
        /// A null ticket gives zero numbers and no payments. Document is derived from Kind, so Kind
        /// must already be final.
        /// </summary>
        private JobResult BuildResult(Run run, JobOutcome outcome, string message)
        {
            var t = run.Ticket ?? new DeviceTicket();
            var result = new JobResult
            {
                JobId = run.Job.JobId,
                Outcome = outcome,
                Message = message,
                Document = run.Kind == TicketKind.EInvoice ? "e-fatura" : run.Kind == TicketKind.EArchive ? "e-arsiv" : "fis",
                ZNo = t.ZNo,
                FNo = t.FNo,
                EJNo = t.EJNo,
                Total = t.TotalAmount,
                Paid = t.TotalPayment,
                Date = t.Date,
                Time = t.Time,
                UniqueId = t.UniqueId,
            };
            foreach (var p in t.Payments)
                result.Payments.Add(new ResultPayment { Type = PaymentTypeName(p.Type), Amount = p.Amount, Name = p.Name, Info = p.Info });
            result.Notes.AddRange(run.Notes);
            return result;
        }

        /// <summary>
        /// Each save records the current handle too, because Refresh, Exec or ExecPayment may have
        /// replaced it after a restart.
        /// </summary>
        private void Save(Run run, string step)
        {
            run.Progress.Step = step;
            run.Progress.Handle = run.Handle;
            _journal.Save(run.Progress);
        }

        /// <summary>
        /// Never returns EInvoice; that kind is set only by SetInvoice or by Resume's alias check.
        /// </summary>
        private static TicketKind KindOf(FiscalJob job)
        {
            if (!job.Invoice) return TicketKind.Sale;
            return TicketKind.EArchive;
        }

        private static string PaymentStatus(JobPayment p, uint amount)
        {
            var money = JobPlanner.Money(amount);
            switch (p.Kind)
            {
                case PaymentKind.Cash: return "Nakit ödeme: " + money;
                case PaymentKind.Card: return "Kart ödemesi bekleniyor — kartı cihaza okutun: " + money;
                case PaymentKind.Meal: return "Yemek kartı ödemesi bekleniyor: " + money;
                default: return "Ödeme: " + money;
            }
        }

        /// <summary>
        /// Payment type values other than 1, 4 and 8 all map to diger.
        /// </summary>
        public static string PaymentTypeName(ulong type)
        {
            if (type == 1ul) return "nakit";
            if (type == 4ul) return "kart";
            if (type == 8ul) return "yemek";
            return "diger";
        }

        /// <summary>
        /// Mutable state for one job that every phase shares; Handle, Ticket and LastCode are
        /// overwritten by whichever call ran last.
        /// </summary>
        private sealed class Run
        {
            public FiscalJob Job;
            public JobPlan Plan;
            public JobProgress Progress;
            public ulong Handle;
            public TicketKind Kind;
            public DeviceTicket Ticket;
            public uint LastCode;
            public bool Fresh;
            public CancellationToken Token;
            public readonly List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Interrupted means the ticket can be resumed later; Failed leads callers to abort or
        /// report the error.
        /// </summary>
        private enum Step { Ok, Failed, Interrupted }
    }
}
