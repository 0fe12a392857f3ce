// Stand-in for the terminal maker's HicapsConnectControl, which no registry serves. The terminals are devices,
// so they are simulated: each request names its terminal through ServerUrl, and the terminals, their merchant,
// providers, cards and funds come from terminals.xml beside the program. Approved claims, sales and refunds are
// kept for the life of the process, so that cancels, the EFTPOS listing and the totals report see them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace HicapsConnectControl
{
    public partial class HicapsConnectControl
    {
        private const string TimedOut = "Transaction Timed Out";
        private static readonly XElement Data = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "terminals.xml"));
        private static readonly Dictionary<string, List<BaseResponse>> Kept = new Dictionary<string, List<BaseResponse>>();
        private static int s_sequence = 0;

        /// <summary>
        /// The simulated terminals have no status window to show or hide.
        /// </summary>
        public void DisplayStatusWindow(bool display)
        {
        }

        public string[] getTerminalList()
        {
            return Data.Elements("terminal").Select(t => (string)t.Attribute("id")).ToArray();
        }

        public TerminalTestResponse sendTerminalTest(string terminalId)
        {
            TerminalTestResponse response = new TerminalTestResponse();
            Answer(terminalId, response);
            return response;
        }

        public AllProviderListResponse sendAllProviderList(AllProviderListRequest request)
        {
            AllProviderListResponse response = new AllProviderListResponse();
            XElement terminal = Answer(request.ServerUrl, response);
            if (terminal != null)
            {
                response.ProviderListDetailsStr = terminal.Elements("provider").Select((p, i) =>
                    Field(terminal, "id", 8) + Field(terminal, "merchantId", 15) + Field(p, "number", 8) + Field(p, "name", 15) + (i + 1).ToString("D2")).ToArray();
            }
            return response;
        }

        public AllMerchantListResponse sendAllMerchantList(AllMerchantListRequest request)
        {
            AllMerchantListResponse response = new AllMerchantListResponse();
            XElement terminal = Answer(request.ServerUrl, response);
            if (terminal != null)
            {
                response.MerchantListDetailsStr = new[] { Field(terminal, "id", 8) + Field(terminal, "merchantId", 15) + (string)terminal.Attribute("merchantName") };
            }
            return response;
        }

        public CardListResponse sendCardList(CardListRequest request)
        {
            CardListResponse response = new CardListResponse();
            XElement terminal = Answer(request.ServerUrl, response);
            if (terminal != null)
            {
                response.CardFundDetailsStr = terminal.Elements("card").Select(c => Field(c, "shortName", 6) + Field(c, "prefix", 8) + Field(c, "maxItems", 2)).ToArray();
            }
            return response;
        }

        public QuoteResponse sendQuoteRequest(QuoteRequest request)
        {
            QuoteResponse response = new QuoteResponse();
            Assess(request, response);
            return response;
        }

        public ClaimResponse sendClaimRequest(ClaimRequest request)
        {
            ClaimResponse response = new ClaimResponse();
            XElement terminal = Assess(request, response);
            if (response.ResponseCode == "00")
            {
                response.TransactionAmount = request.TransactionAmount;
                response.RrnNumber = NextNumber(12);
                Keep(terminal, response);
            }
            return response;
        }

        public ClaimCancelResponse sendClaimCancelRequest(ClaimCancelRequest request)
        {
            ClaimCancelResponse response = new ClaimCancelResponse();
            XElement terminal = Answer(request.ServerUrl, response);
            if (terminal == null)
                return response;

            lock (Kept)
            {
                ClaimResponse claim = KeptOf(terminal).OfType<ClaimResponse>().FirstOrDefault(c => c.RrnNumber == request.RrnNumber);
                if (claim == null)
                {
                    response.ResponseCode = "NF";
                    response.ResponseText = "Transaction Not Found";
                    return response;
                }
                KeptOf(terminal).Remove(claim);
                response.ClaimDetailsStr = claim.ClaimDetailsStr;
                response.BenefitAmount = claim.BenefitAmount;
                response.MembershipId = claim.MembershipId;
                response.PrimaryAccountNumber = claim.PrimaryAccountNumber;
                response.ExpiryDate = claim.ExpiryDate;
                response.ProviderNumberId = claim.ProviderNumberId;
                response.ProviderName = claim.ProviderName;
                response.RrnNumber = NextNumber(12);
            }
            return response;
        }

        public MedicareClaimResponse sendMedicareClaimRequest(MedicareClaimRequest request)
        {
            MedicareClaimResponse response = new MedicareClaimResponse();
            if (Answer(request.ServerUrl, response) == null)
                return response;

            // Every line is accepted here: it pays medicareBenefitPercent of its fee from
            // terminals.xml, with acceptance "A" and an empty error code. The public control
            // instead returns Medicare's own assessment from the terminal.
            int percent = (int)Data.Attribute("medicareBenefitPercent");
            response.MedicareClaimDetailsStr = request.Lines.Select(line =>
            {
                int fee = Cents(line.Fee);
                return (Pad(line.ItemNumber, 6) + line.DateOfService.ToString("ddMMyyyy") + Number(fee, 6) + Pad(line.ItemOverrideCode, 3)
                        + Number(Cents(line.PatientContribution), 6)).PadRight(45) + Number(fee * percent / 100, 6) + Pad("00", 4) + Number(0, 6);
            }).ToArray();
            response.AcceptanceTypeCde = "A";
            response.AssessmentErrorCde = "";
            response.TransactionId = NextNumber(8);
            return response;
        }

        public SaleResponse sendSale(SaleRequest request)
        {
            return Pay(request, new SaleResponse());
        }

        public RefundResponse sendRefund(RefundRequest request)
        {
            return Pay(request, new RefundResponse());
        }

        public EftposTransListingResponse sendEftposTransListing(EftposTransListingRequest request)
        {
            EftposTransListingResponse response = new EftposTransListingResponse();
            XElement terminal = Answer(request.ServerUrl, response);
            if (terminal == null)
                return response;

            lock (Kept)
            {
                IEnumerable<SaleResponse> payments = KeptOf(terminal).OfType<SaleResponse>()
                    .Where(p => String.IsNullOrEmpty(request.MerchantId) || p.MerchantId == request.MerchantId);
                response.RefundTransactionList.AddRange(payments.OfType<RefundResponse>());
                response.SaleTransactionList.AddRange(payments.Where(p => !(p is RefundResponse)));
            }
            return response;
        }

        public HicapsTotalsResponse sendHicapsTotals(HicapsTotalsRequest request)
        {
            HicapsTotalsResponse response = new HicapsTotalsResponse();
            XElement terminal = Answer(request.ServerUrl, response);
            if (terminal == null)
                return response;

            DateTime now = response.TransactionDate;
            lock (Kept)
            {
                List<ClaimResponse> claims = KeptOf(terminal).OfType<ClaimResponse>().ToList();
                response.HicapsTotalsListDetailsStr = terminal.Elements("provider")
                    .Where(p => String.IsNullOrEmpty(request.ProviderNumberId) || (string)p.Attribute("number") == request.ProviderNumberId)
                    .Select(p =>
                    {
                        List<ClaimResponse> byProvider = claims.Where(c => c.ProviderNumberId == (string)p.Attribute("number")).ToList();
                        string row = Field(terminal, "merchantName", 40) + now.ToString("ddMMyy") + now.ToString("HHmm") + Field(terminal, "merchantId", 8)
                                     + Field(terminal, "id", 8) + Field(p, "number", 8) + Field(p, "name", 15) + now.ToString("ddMMyy")
                                     + Amount(byProvider.Sum(c => c.BenefitAmount)) + Pad(byProvider.Count.ToString(), 4) + new string(' ', 13);
                        foreach (IGrouping<string, ClaimResponse> fund in byProvider.GroupBy(c => c.FundName))
                        {
                            row += Pad(fund.Key, 12) + Amount(fund.Sum(c => c.BenefitAmount)) + Pad(fund.Count().ToString(), 4) + new string(' ', 4);
                        }
                        return row;
                    }).ToArray();
            }
            return response;
        }

        /// <summary>
        /// Finds the terminal that the request names. One that is unknown or does not answer times out and gives null.
        /// </summary>
        private static XElement Answer(string terminalId, BaseResponse response)
        {
            response.TransactionDate = response.ResponseTime = DateTime.Now;
            XElement terminal = Data.Elements("terminal").FirstOrDefault(t => (string)t.Attribute("id") == (terminalId ?? "").Trim());
            if (terminal == null || !(bool)terminal.Attribute("answers"))
            {
                response.ResponseCode = "TO";
                response.ResponseText = TimedOut;
                return null;
            }
            // A terminal that answers always approves with "00" here, while the public control
            // passes on the response code and text that the terminal or the fund returns.
            response.ResponseCode = "00";
            response.ResponseText = "APPROVED";
            response.MerchantId = (string)terminal.Attribute("merchantId");
            response.TerminalId = (string)terminal.Attribute("id");
            return terminal;
        }

        /// <summary>
        /// Assesses each claim line against the fund of the swiped card: one claim detail row a line with its benefit,
        /// and the fund's loyalty bonus, where it has one, as a last row.
        /// </summary>
        private static XElement Assess(QuoteRequest request, QuoteResponse response)
        {
            XElement terminal = Answer(request.ServerUrl, response);
            if (terminal == null)
                return null;

            XElement provider = terminal.Elements("provider").FirstOrDefault(p => (string)p.Attribute("number") == request.ProviderNumberId);
            if (provider == null)
            {
                response.ResponseCode = "IP";
                response.ResponseText = "Invalid Provider";
                return terminal;
            }
            XElement swipe = terminal.Element("swipe");
            // Here the benefit comes from terminals.xml: each line pays the card's benefitPercent
            // of its fee, and a flat bonus is added. The card is the first whose prefix starts the
            // swiped PAN. For example, a fee of 85.50 at 60 percent is 8550 cents, and 8550 * 60 /
            // 100 gives 5130, with integer division cutting any fraction. The public control
            // returns the fund's own assessment instead.
            XElement card = terminal.Elements("card").First(c => ((string)swipe.Attribute("pan")).StartsWith((string)c.Attribute("prefix")));
            int percent = (int)card.Attribute("benefitPercent");
            int bonus = (int)card.Attribute("bonus");

            List<string> rows = new List<string>();
            int totalBenefit = 0;
            foreach (ClaimLine line in request.Lines)
            {
                int fee = Cents(line.Fee);
                int benefit = fee * percent / 100;
                totalBenefit += benefit;
                rows.Add(ClaimRow(line.PatientId, line.ItemNumber, line.BodyPart, line.DateOfService, fee, benefit));
            }
            if (bonus > 0 && request.Lines.Count > 0)
            {
                totalBenefit += bonus;
                rows.Add(ClaimRow(request.Lines[0].PatientId, (string)card.Attribute("bonusItem"), "", DateTime.Today, 0, bonus));
            }

            response.ClaimDetailsStr = rows.ToArray();
            response.BenefitAmount = totalBenefit / 100m;
            response.MembershipId = (string)swipe.Attribute("membershipId");
            response.PrimaryAccountNumber = (string)swipe.Attribute("pan");
            response.ExpiryDate = (string)swipe.Attribute("expiry");
            if (response is ClaimResponse claim)
            {
                claim.ProviderNumberId = (string)provider.Attribute("number");
                claim.ProviderName = (string)provider.Attribute("name");
                claim.FundName = (string)card.Attribute("shortName");
            }
            return terminal;
        }

        private static T Pay<T>(SaleRequest request, T response) where T : SaleResponse
        {
            XElement terminal = Answer(request.ServerUrl, response);
            if (terminal == null)
                return response;

            XElement swipe = terminal.Element("swipe");
            response.TransactionAmount = request.TransactionAmount;
            response.SurchargeAmount = 0;
            response.PrimaryAccountNumber = (string)swipe.Attribute("pan");
            response.ExpiryDate = (string)swipe.Attribute("expiry");
            response.RrnNumber = NextNumber(12);
            response.ApprovalCode = NextNumber(6);
            response.AuthResponseCode = "00";
            response.InvoiceNumber = NextNumber(6);
            Keep(terminal, response);
            return response;
        }

        private static string ClaimRow(string patientId, string itemNumber, string bodyPart, DateTime date, int fee, int benefit)
        {
            return Pad(patientId, 2) + Pad(itemNumber, 4) + Pad(bodyPart, 2) + date.ToString("ddMM") + Number(fee, 6) + Number(benefit, 6) + "00";
        }

        private static void Keep(XElement terminal, BaseResponse response)
        {
            lock (Kept)
            {
                KeptOf(terminal).Add(response);
            }
        }

        private static List<BaseResponse> KeptOf(XElement terminal)
        {
            string id = (string)terminal.Attribute("id");
            if (!Kept.ContainsKey(id))
                Kept[id] = new List<BaseResponse>();
            return Kept[id];
        }

        private static string NextNumber(int digits)
        {
            lock (Kept)
            {
                return (++s_sequence).ToString("D" + digits);
            }
        }

        private static int Cents(decimal amount)
        {
            return (int)Math.Round(amount * 100);
        }

        private static string Number(int value, int width)
        {
            return value.ToString().PadLeft(width);
        }

        private static string Amount(decimal amount)
        {
            return Pad(amount.ToString("0.00", CultureInfo.InvariantCulture), 12);
        }

        private static string Field(XElement element, string attribute, int width)
        {
            return Pad((string)element.Attribute(attribute), width);
        }

        private static string Pad(string value, int width)
        {
            value = value ?? "";
            return value.Length > width ? value.Substring(0, width) : value.PadRight(width);
        }
    }
}
