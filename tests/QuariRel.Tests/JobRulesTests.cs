/*
 * Checks the job rules that need no device: FiscalJob.Parse, JobPlanner.Validate, JobPlanner.Plan
 * and Money, MealProviders and RunnerOptions.Apply. Amounts are in kuruş and tax rates in
 * hundredths of a percent, so taxRate 1000 is %10 and 123456 is 1.234,56 TL. Tables builds a fixed
 * device table for the planning tests. Sale builds a valid one-line job, and each Validate case
 * breaks it in one way through extra JSON.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Jobs;
using Xunit;

namespace QuariRel.Tests
{
    /// <summary>The rules a job passes before it reaches the device: parsing, validation, planning.</summary>
    public class JobRulesTests
    {
        /// <summary>
        /// Rates by index are 0, 100, 1000 and 2000. GENEL sits on index 3 (%20), while GIDA and
        /// YEMEK both sit on index 2 (%10), and only YEMEK takes meal vouchers. A %10 line
        /// therefore has two candidate departments.
        /// </summary>
        private static DeviceTables Tables()
        {
            var t = new DeviceTables();
            t.TaxRates.AddRange(new[] { 0, 100, 1000, 2000 });
            t.Departments.Add(new DeviceDepartment { Index = 0, Name = "GENEL", TaxIndex = 3 });
            t.Departments.Add(new DeviceDepartment { Index = 1, Name = "GIDA", TaxIndex = 2 });
            t.Departments.Add(new DeviceDepartment { Index = 2, Name = "YEMEK", TaxIndex = 2, MealVoucher = true });
            return t;
        }

        /// <summary>
        /// Two Çay at 1500 make 3000, paid exactly in cash. extra is pasted in before the closing
        /// brace, so it must begin with a comma.
        /// </summary>
        private static FiscalJob Sale(string extra = "")
        {
            return FiscalJob.Parse("{\"jobId\":\"j1\",\"serial\":\"JI20000001\",\"items\":[{\"title\":\"Çay\",\"quantity\":2,\"unitAmount\":1500,\"taxRate\":1000}],"
                                   + "\"payments\":[{\"type\":\"cash\",\"amount\":3000}]" + extra + "}");
        }

        [Fact]
        public void Parse_reads_lines_payments_charge_customer_and_footer()
        {
            // Uses the other spellings the parser accepts: reference for the id, name for title,
            // comma decimals inside strings, vkn for the tax number, and a payment given only by
            // group.
            var job = FiscalJob.Parse(@"{""reference"":""R-7"",""serial"":""JI20000001"",""documentType"":""e-fatura"",""discount"":100,""charge"":""28,50"",
                ""items"":[{""name"":""Kahve"",""quantity"":""1,5"",""unitAmount"":2000,""taxRate"":2000,""discount"":100}],
                ""payments"":[{""type"":""SYS_KREDI_KARTI"",""amount"":1000},{""group"":""meal"",""provider"":""Pluxee"",""amount"":1850}],
                ""customer"":{""title"":""Ada Ltd"",""vkn"":""123-456-7890""},""footer"":[""Teşekkürler"","" "",null]}");

            Assert.Equal("R-7", job.JobId);
            Assert.True(job.Invoice);
            // The expected numbers chain together: 1,5 × 2000 = 3000 gross, less the line discount
            // of 100 gives 2900, less the job discount of 100 gives 2800. The charge "28,50" reads
            // as 2850.
            Assert.Equal(3000, job.Lines[0].Gross);
            Assert.Equal(2900, job.LinesTotal);
            Assert.Equal(2800, job.Total);
            Assert.Equal(2850, job.ExpectedTotal);
            // SYS_KREDI_KARTI maps to a card payment and group meal to a meal payment. The
            // provider comes back in lower case, dashes are dropped from the vkn, and blank and
            // null footer lines are left out.
            Assert.Equal(new[] { PaymentKind.Card, PaymentKind.Meal }, job.Payments.Select(p => p.Kind).ToArray());
            Assert.Equal("pluxee", job.Payments[1].Provider);
            Assert.Equal("1234567890", job.Customer.TaxNo);
            Assert.Equal(new[] { "Teşekkürler" }, job.Footer);
        }

        [Fact]
        public void Parse_without_payments_takes_payment_type_for_the_charge_or_total()
        {
            // No quantity is given, and the single cash payment built from paymentType equals the
            // line's 500. With no charge, or a blank one, ExpectedTotal stays null and the payment
            // takes the total.
            var job = FiscalJob.Parse(@"{""id"":""x"",""paymentType"":""NAKIT"",""items"":[{""title"":""A"",""unitAmount"":500,""taxRate"":1000}]}");
            Assert.Equal("sale", job.Kind);
            Assert.Single(job.Payments);
            Assert.Equal(PaymentKind.Cash, job.Payments[0].Kind);
            Assert.Equal(500, job.Payments[0].Amount);
            Assert.Null(job.ExpectedTotal);

            var blankCharge = FiscalJob.Parse(@"{""id"":""y"",""charge"":"" "",""paymentType"":""NAKIT"",""items"":[{""title"":""A"",""unitAmount"":500,""taxRate"":1000}]}");
            Assert.Null(blankCharge.ExpectedTotal);
            Assert.Equal(500, blankCharge.Payments[0].Amount);
        }

        [Fact]
        public void Validate_refuses_each_broken_rule_with_its_reason()
        {
            // The device serial is compared with separators ignored, so "JI-2000 0001" matches the
            // job's JI20000001.
            Assert.Null(JobPlanner.Validate(Sale(), "JI-2000 0001"));
            Assert.Contains("başka bir cihaz", JobPlanner.Validate(Sale(), "JI20000002"));
            Assert.Contains("iş türü", JobPlanner.Validate(Sale(",\"kind\":\"refund\""), "JI20000001"));
            // A cancel job passes with no items or payments.
            Assert.Null(JobPlanner.Validate(FiscalJob.Parse("{\"jobId\":\"c\",\"kind\":\"cancel\"}"), "JI20000001"));
            Assert.Contains("satır yok", JobPlanner.Validate(FiscalJob.Parse("{\"jobId\":\"e\",\"payments\":[]}"), "JI20000001"));
            // Both serials are empty here, so the job fails on the zero quantity rather than on
            // the device check.
            Assert.Contains("miktar", JobPlanner.Validate(FiscalJob.Parse("{\"items\":[{\"title\":\"A\",\"quantity\":0,\"unitAmount\":5,\"taxRate\":1000}]}"), ""));
            // A numeric charge is read in lira. 31 is refused against the 3000 kuruş total, shown
            // as 30,00 TL, while 30 passes.
            Assert.Contains("30,00 TL", JobPlanner.Validate(Sale(",\"charge\":31"), "JI20000001"));
            Assert.Null(JobPlanner.Validate(Sale(",\"charge\":30"), "JI20000001"));
            // A five-digit tax number is refused on an invoice.
            Assert.Contains("vergi", JobPlanner.Validate(Sale(",\"documentType\":\"invoice\",\"customer\":{\"taxNo\":\"12345\"}"), "JI20000001"));
            // A payment of 499 against a total of 500 is refused as not covering it.
            Assert.Contains("karşılamıyor", JobPlanner.Validate(FiscalJob.Parse("{\"items\":[{\"title\":\"A\",\"unitAmount\":500,\"taxRate\":1000}],\"payments\":[{\"type\":\"cash\",\"amount\":499}]}"), ""));
        }

        [Fact]
        public void Plan_puts_each_line_on_the_department_of_its_rate_meal_first_when_paid_by_meal_card()
        {
            // The %10 line lands on GIDA (index 1) with count 2, and the plan total equals the
            // 3000 gross.
            var plan = JobPlanner.Plan(Sale(), Tables(), out var error);
            Assert.Null(error);
            Assert.Equal(1, plan.Items[0].DepartmentIndex);
            Assert.Equal(2u, plan.Items[0].Count);
            Assert.Equal(3000, plan.Total);

            // Paid by meal card, the same %10 rate goes to YEMEK (index 2) ahead of GIDA, and the
            // line discount of 50 appears in Discounts.
            var meal = FiscalJob.Parse("{\"items\":[{\"title\":\"Menü\",\"unitAmount\":500,\"taxRate\":1000,\"discount\":50}],\"payments\":[{\"type\":\"meal\",\"amount\":450}]}");
            plan = JobPlanner.Plan(meal, Tables(), out _);
            Assert.Equal(2, plan.Items[0].DepartmentIndex);
            Assert.Equal(new List<long> { 50 }, plan.Discounts);
        }

        [Fact]
        public void Plan_sends_decimal_quantity_so_the_device_line_total_is_the_gross()
        {
            // Peynir is 0.375 × 18990 = 7121.25 and Un is 1.23456 × 1000 = 1234.56, so both gross
            // amounts need rounding.
            var job = FiscalJob.Parse("{\"items\":[{\"title\":\"Peynir\",\"quantity\":0.375,\"unitAmount\":18990,\"taxRate\":100},"
                                      + "{\"title\":\"Un\",\"quantity\":1.23456,\"unitAmount\":1000,\"taxRate\":100}]}");
            var plan = JobPlanner.Plan(job, new DeviceTables { TaxRates = { 100 }, Departments = { new DeviceDepartment { Index = 4, Name = "A" } } }, out _);
            for (int i = 0; i < 2; i++)
            {
                var item = plan.Items[i];
                // Recomputes the line as the device would: unit amount × count ÷ 10^precision,
                // rounded half away from zero. For Peynir, 18990 × 375 ÷ 1000 = 7121.25 gives
                // 7121, which must equal the parsed gross.
                var deviceLine = System.Math.Round(item.UnitAmount * (decimal)item.Count / (decimal)System.Math.Pow(10, item.CountPrecision), System.MidpointRounding.AwayFromZero);
                Assert.Equal(job.Lines[i].Gross, (long)deviceLine);
            }
            Assert.Equal(375u, plan.Items[0].Count);
            Assert.Equal(3, plan.Items[0].CountPrecision);
        }

        [Fact]
        public void Plan_refuses_a_rate_without_department_naming_it_and_the_device_rates()
        {
            // 800 is %8, a rate with no department in Tables. The error must name the line and the
            // missing rate and list the device's rates.
            var job = FiscalJob.Parse("{\"items\":[{\"title\":\"Kitap\",\"unitAmount\":500,\"taxRate\":800}]}");
            Assert.Null(JobPlanner.Plan(job, Tables(), out var error));
            Assert.Contains("Kitap", error);
            Assert.Contains("%8", error);
            Assert.Contains("%10, %20", error);
        }

        [Fact]
        public void Money_is_written_the_turkish_way()
        {
            // Thousands take a dot and kuruş follow a comma, always with two digits, so 5 is 0,05
            // TL.
            Assert.Equal("1.234,56 TL", JobPlanner.Money(123456));
            Assert.Equal("0,05 TL", JobPlanner.Money(5));
        }

        [Fact]
        public void Meal_card_brand_is_found_by_number_or_by_any_of_its_names()
        {
            var apps = new List<PaymentApp> { new PaymentApp { Name = "MULTİNET", AppId = 3 }, new PaymentApp { Name = "SODEXO", AppId = 7 } };
            // A numeric provider is read as its number, and a name gives 0.
            Assert.Equal(62, MealProviders.BkmIdOf("62"));
            Assert.Equal(0, MealProviders.BkmIdOf("Pluxee"));
            // Pluxee Kart finds the app named SODEXO, and lower-case multinet finds MULTİNET
            // despite the dotted capital İ. A name that matches no app gives null.
            Assert.Equal(7, MealProviders.MatchByName(apps, "Pluxee Kart").AppId);
            Assert.Equal(3, MealProviders.MatchByName(apps, "multinet").AppId);
            Assert.Null(MealProviders.MatchByName(apps, "Setcard"));
        }

        [Fact]
        public void Runner_options_take_only_numeric_keys()
        {
            var options = new RunnerOptions();
            // busyRetrySeconds is a number and is taken. paperWaitSeconds comes as the string
            // "900" and is not, so it stays at 600. cardSubtype -1 is stored as uint and wraps to
            // 4294967295. Apply(null) changes nothing.
            options.Apply(JObject.Parse("{\"busyRetrySeconds\":30,\"paperWaitSeconds\":\"900\",\"cardSubtype\":-1}"));
            options.Apply(null);
            Assert.Equal(30, options.BusyRetrySeconds);
            Assert.Equal(600, options.PaperWaitSeconds);
            Assert.Equal(4294967295u, options.CardSubtype);
        }
    }
}
