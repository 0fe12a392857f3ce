using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Seldevo.Infrastructure;
using Seldevo.Net;
using Xunit;

namespace Tests
{
    public class ConnectorTests
    {
        /// <summary>
        /// Fields every command carries. Keys follow the shape Json.NET gives XML: "@" marks an
        /// attribute and "#text" the element's text.
        /// </summary>
        const string Terminal = @"""@sServerURL"":""TERM0001"",""@sMerchantId"":""10000001"",""@sPMSKey"":""KEY"",""@sSoftwareVendorName"":""Vendor""";

        static JToken Command(string name, string fields)
        {
            // With no extra fields no comma is added, since a trailing comma would make the JSON
            // invalid.
            return ConnectorSocket.Json(@"{""command"":{""#text"":""" + name + @"""," + Terminal + (fields == "" ? "" : "," + fields) + "}}");
        }

        /// <summary>
        /// The appointments text is wrapped in a JSON array; totalFee is the claim's total fee.
        /// </summary>
        static JToken Claim(string appointments, int totalFee)
        {
            return Command("sendClaimCombined", @"""claim"":{""@iPracticeId"":1,""@iTotalFee"":" + totalFee + @",""@sProviderNumber"":""2401234A"",""@sGuarantorName"":""Jo Citizen"",""@iGuarantorPersonId"":7,""appointment"":[" + appointments + "]}");
        }

        [Fact]
        public void Monitorping_AnswersTheVersionInPlainText()
        {
            Assert.Equal("SeldevoWS v. " + typeof(HicapsConnector).Assembly.GetName().Version, ConnectorSocket.Text(@"{""command"":{""#text"":""monitorping""}}"));
        }

        [Fact]
        public void Heartbeat_TestsEveryTerminal()
        {
            JToken heartbeat = JObject.Parse(ConnectorSocket.Text(@"{""command"":{""#text"":""heartbeat""}}"))["heartbeat"]["terminals"]["terminal"];
            Assert.Equal(new[] { "00", "TO" }, heartbeat.Select(t => (string)t["@sResponseCode"]));
            Assert.Equal("Transaction Timed Out", (string)heartbeat[1]["@sResponseText"]);
        }

        [Fact]
        public void Init_ListsProvidersMerchantsAndCardsOfTheTerminalsThatAnswer()
        {
            JToken terminals = Command("init", "")["terminals"]["terminal"];
            Assert.Equal(new[] { "2401234A", "2405678B", "0" }, terminals[0]["providers"]["provider"].Select(p => (string)p["@sProviderNumber"]));
            Assert.Equal("Torvovel Dental Clinic", (string)terminals[0]["merchants"]["merchant"][0]["@sMerchantName"]);
            Assert.Equal("600157", (string)terminals[0]["cards"]["card"][1]["@sCardPrefix"]);
            // The second terminal times out in the heartbeat, so it lists no providers.
            Assert.Null(terminals[1]["providers"]);
        }

        [Fact]
        public void SendQuote_AnswersTheBenefitOfEachProcedure()
        {
            JToken quote = Command("sendQuote", @"""quote"":{""@sPatientNumber"":""01"",""@sPatientName"":""Jo O'Neil"",""@sProviderNumber"":""2401234A"",""@iTotalFee"":10000,
                ""proc"":{""@iProcedureId"":1,""@iItemNumber"":""0011"",""@iToothNumber"":"""",""@iFee"":10000,""@sDate"":""2026-12-14""}}")["quote"];
            // The quote's total is in dollars and the procedure benefits are in cents: 55 is the
            // 5000 shown here plus 500 more.
            Assert.Equal(55m, (decimal)quote["@dBenefitAmount"]);
            Assert.Equal("5000", (string)quote["proc"][0]["@iBenefit"]);
        }

        [Fact]
        public void SendClaimCombined_SpreadsTheBonusOverTheAppointmentsGaps()
        {
            // Appointment 10 has a fee of 0 and so no gap. Appointment 11 has a benefit of 5000 on
            // 10000, a gap of 5000, which takes the whole 500 bonus. Appointment 12 gets its 10000
            // benefit only.
            JToken claim = Claim(@"{""@iAppointmentId"":10,""@sPatientNumber"":""01"",""proc"":[{""@iProcedureId"":3,""@iItemNumber"":""0012"",""@iToothNumber"":"""",""@iFee"":0,""@sDate"":""2026-12-14""}]},
                {""@iAppointmentId"":11,""@sPatientNumber"":""01"",""proc"":[{""@iProcedureId"":1,""@iItemNumber"":""0011"",""@iToothNumber"":"""",""@iFee"":10000,""@sDate"":""2026-12-14""}]},
                {""@iAppointmentId"":12,""@sPatientNumber"":""02"",""proc"":{""@iProcedureId"":2,""@iItemNumber"":""0114"",""@iToothNumber"":""11"",""@iFee"":20000,""@sDate"":""2026-12-14""}}", 30000)["claim"];

            Assert.Equal("00", (string)claim["@sResponseCode"]);
            // In dollars: 5000 + 500 + 10000 cents = 15500 cents = 155.
            Assert.Equal(155m, (decimal)claim["@dBenefitAmount"]);
            JToken appointments = claim["appointments"]["appointment"];
            // The fee-0 appointment keeps its one procedure and gets no bonus line.
            Assert.Single(appointments[0]["procedure"]);
            Assert.Equal(new uint[] { 5000, 500 }, appointments[1]["procedure"].Select(p => (uint)p["@iBenefit"]));
            Assert.Equal(5500u, (uint)appointments[1]["@iBenefitAmount"]);
            Assert.Equal(10000u, (uint)appointments[2]["@iBenefitAmount"]);
        }

        [Fact]
        public void SendClaimCombined_GivesTheBonusLeftOverTheGapsToThePatientsAppointment()
        {
            // A benefit of 300 on a fee of 600 leaves a gap of 300. The 500 bonus fills it and the
            // 200 left over follows as a third line, so the appointment totals 800, above its fee.
            JToken appointment = Claim(@"{""@iAppointmentId"":11,""@sPatientNumber"":""01"",""proc"":[{""@iProcedureId"":1,""@iItemNumber"":""0011"",""@iToothNumber"":"""",""@iFee"":600,""@sDate"":""2026-12-14""}]}", 600)["claim"]["appointments"]["appointment"][0];

            Assert.Equal(new uint[] { 300, 300, 200 }, appointment["procedure"].Select(p => (uint)p["@iBenefit"]));
            Assert.Equal(800u, (uint)appointment["@iBenefitAmount"]);
        }

        [Fact]
        public void SendCombinedClaimCancelRequest_CancelsAClaimByItsRrn()
        {
            string rrn = (string)Claim(@"{""@iAppointmentId"":11,""@sPatientNumber"":""01"",""proc"":[{""@iProcedureId"":1,""@iItemNumber"":""0011"",""@iToothNumber"":"""",""@iFee"":1000,""@sDate"":""2026-12-14""}]}", 1000)["claim"]["@sRRN"];
            string cancel = @"""cancelClaim"":{""@iPracticeId"":1,""@iTransactionId"":3,""@iAmount"":1000,""@sRRN"":""" + rrn + @""",""@sProviderNumber"":""2401234A""}";

            JToken cancelled = Command("sendCombinedClaimCancelRequest", cancel)["claimCancel"];
            Assert.Equal(rrn, (string)cancelled["@sOldRRN"]);
            Assert.Equal("0011", (string)cancelled["procedure"][0]["@sItemNo"]);
            // A second cancel with the same RRN is answered NF because the claim is already
            // cancelled.
            Assert.Equal("NF", (string)Command("sendCombinedClaimCancelRequest", cancel)["@sResponseCode"]);
        }

        [Fact]
        public void SendMedicareClaimCombined_AnswersTheBenefitByAppointment()
        {
            JToken claim = Command("sendMedicareClaimCombined", @"""claim"":{""@iPracticeId"":1,""@iPatientId"":5,""@iMedicareClaimType"":1,""@sServiceTypeCode"":""O"",""@iTotalFee"":10000,
                ""@sServicingProviderNumber"":""2401234A"",""@sPayeeProviderName"":""Dr Anna Smith"",""@sPayeeProviderNumber"":""2401234A"",""@sPatientMedicareCardNumber"":""2123456701"",""@sPatientMedicareSubNumerate"":""1"",
                ""@sReferralOverrideRequest"":""N"",""appointment"":[{""@iAppointmentId"":11,""procedure"":[{""@iProcedureId"":1,""@iItemNumber"":""23"",""@iFee"":10000,""@sDate"":""2026-12-14""}]}]}")["claim"];
            Assert.Equal(8500, (int)claim["appointments"]["appointment"][0]["@iBenefitAmount"]);
            Assert.Equal("00", (string)claim["appointments"]["appointment"][0]["procedure"][0]["@sResponseCode"]);
        }

        [Fact]
        public void SalesAndRefunds_AreListedInTheEftposReport()
        {
            JToken sale = Command("sendSaleCombined", @"""sale"":{""@iPracticeId"":1,""@iPaymentTypeId"":2,""@iGuarantorPersonId"":7,""@iAmount"":1500,""appointment"":[{""@iAppointmentId"":11}]}")["sale"];
            JToken refund = Command("sendRefundCombined", @"""refund"":{""@iTransactionId"":3,""@iPracticeId"":1,""@iAmount"":500,""@sRRN"":""" + sale["@sRRN"] + @"""}")["refund"];
            JToken deposit = Command("transferDeposit", @"""deposit"":{""@iPracticeId"":1,""@iPatientId"":5,""@iDepositId"":9,""@iPaymentTypeId"":2,""@iAmount"":2000}")["deposit"];
            JToken depositRefund = Command("refundDeposit", @"""refund"":{""@iPracticeId"":1,""@iPatientId"":5,""@iDepositId"":9,""@iTransactionId"":4,""@iAmount"":2000}")["refund"];

            Assert.Equal(1500, (int)sale["@iTransactionAmount"]);
            // The account number keeps the first six digits and the last three; 600157 is the card
            // prefix listed by init.
            Assert.Equal("600157-678", (string)sale["@sPrimaryAccountNumber"]);
            Assert.Equal(500, (int)refund["@iTransactionAmount"]);
            Assert.Equal(2000, (int)deposit["@iTransactionAmount"]);
            Assert.Equal(2000, (int)depositRefund["@iTransactionAmount"]);

            JToken[] listed = Command("sendEFTPOSReport", "")["report"]["transaction"].ToArray();
            Assert.Contains(listed, t => (string)t["@sRRN"] == (string)sale["@sRRN"] && (string)t["@sType"] == "Sale");
            // Refunds are listed as negative dollars: 2000 cents gives -20.
            Assert.Contains(listed, t => (string)t["@sRRN"] == (string)depositRefund["@sRRN"] && (decimal)t["@dTransactionAmount"] == -20m);
        }

        [Fact]
        public void SendHicapsTotalsReport_TotalsTheProvidersClaimsByFund()
        {
            decimal before = Totals();
            Claim(@"{""@iAppointmentId"":11,""@sPatientNumber"":""01"",""proc"":[{""@iProcedureId"":1,""@iItemNumber"":""0011"",""@iToothNumber"":"""",""@iFee"":1000,""@sDate"":""2026-12-14""}]}", 1000);
            // A claim of 1000 cents adds 10 dollars to the provider's total.
            Assert.Equal(before + 10m, Totals());
        }

        static decimal Totals()
        {
            JToken report = Command("sendHICAPSTotalsReport", @"""report"":{""@sProviderNumber"":""2401234A""}");
            JToken provider = report["report"]["provider"].Single();
            Assert.Equal("Dr Anna Smith (2401234A)", (string)provider["@sProviderNameNumber"]);
            // Before any claim the provider may have no fund. Then its amount is 0 and the flat
            // report holds one row. With one fund, the fund amount equals the provider amount and
            // the flat report holds two rows.
            JToken fund = provider["fund"]?.Single();
            Assert.Equal((decimal)provider["@dAmount"], fund == null ? 0 : (decimal)fund["@dFundAmount"]);
            Assert.Equal(provider["fund"] == null ? 1 : 2, report["flatReport"]["fullProvider"].Count());
            return (decimal)provider["@dAmount"];
        }

        [Theory]
        [InlineData(@"{""command"":{""#text"":""reboot""}}", "Unknown command (reboot) received!")]
        [InlineData(@"{""command"":{""#text"":""sendSaleCombined"",""sale"":{""@iPracticeId"":1,""@iPaymentTypeId"":2,""@iGuarantorPersonId"":7,""@iAmount"":0}}}", "Transaction amount is <= 0")]
        [InlineData(@"{""command"":{""#text"":""sendSaleCombined"",""sale"":{""@iPracticeId"":1,""@iPaymentTypeId"":2,""@iGuarantorPersonId"":7}}}", "Value cannot be null.")]
        public void ABadRequest_IsAnsweredWithMinusOneAndItsMessage(string request, string message)
        {
            JToken response = ConnectorSocket.Json(request);
            Assert.Equal("-1", (string)response["@sResponseCode"]);
            // StartsWith, because the response text may carry more after the message.
            Assert.StartsWith(message, (string)response["@sResponseText"]);
        }

        [Fact]
        public void ABusyTerminalLock_IsAnsweredWithRetryLater()
        {
            // The private lock is taken by another thread. The request is sent only after held is
            // set, so the request meets the lock while it is still held.
            object terminalLock = typeof(HicapsConnector).GetField("SYNC_ROOT", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            using (ManualResetEvent held = new ManualResetEvent(false), release = new ManualResetEvent(false))
            {
                Thread holder = new Thread(() => Safe.Lock(terminalLock, 0, () => { held.Set(); release.WaitOne(); }));
                holder.Start();
                held.WaitOne();
                JToken response = ConnectorSocket.Json(@"{""command"":{""#text"":""monitorping""}}");
                // Released and joined before the asserts, so a failing assert cannot leave the
                // holder thread blocked.
                release.Set();
                holder.Join();
                Assert.Equal("-1", (string)response["@sResponseCode"]);
                Assert.Equal("Unable to connect to terminal, will retry again.", (string)response["@sResponseText"]);
            }
        }

        [Theory]
        [InlineData(null, "")]
        [InlineData("12345678901", "12345678901")]
        [InlineData("4564123412341234", "456412-234")]
        public void CardNumbers_AreMaskedFromTwelveDigitsOn(string cardNumber, string masked)
        {
            MethodInfo mask = typeof(HicapsConnector).GetMethod("fObfuscateCardNumber", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(masked, mask.Invoke(null, new object[] { cardNumber }));
        }
    }
}
