// Stand-in for the terminal maker's HicapsConnectControl: the request and response types that the connector
// and the monitor use, with only the members they use.
using System;
using System.Collections.Generic;

namespace HicapsConnectControl
{
    public partial class HicapsConnectControl
    {
        public class BaseRequest
        {
            public string PmsKey { get; set; }
            public string SoftwareVendorName { get; set; }
            public string ServerUrl { get; set; }
        }

        public class BaseResponse
        {
            public string ResponseCode { get; set; }
            public string ResponseText { get; set; }
            public string MerchantId { get; set; }
            public string TerminalId { get; set; }
            public DateTime TransactionDate { get; set; }
            public DateTime ResponseTime { get; set; }
        }

        public class TerminalTestResponse : BaseResponse { }

        public class AllProviderListRequest : BaseRequest { }

        public class AllProviderListResponse : BaseResponse
        {
            public string[] ProviderListDetailsStr { get; set; } = new string[0];
        }

        public class AllMerchantListRequest : BaseRequest { }

        public class AllMerchantListResponse : BaseResponse
        {
            public string[] MerchantListDetailsStr { get; set; } = new string[0];
        }

        public class CardListRequest : BaseRequest { }

        public class CardListResponse : BaseResponse
        {
            public string[] CardFundDetailsStr { get; set; } = new string[0];
        }

        internal class ClaimLine
        {
            public string PatientId, ItemNumber, BodyPart;
            public DateTime DateOfService;
            public decimal Fee;
        }

        public class QuoteRequest : BaseRequest
        {
            internal readonly List<ClaimLine> Lines = new List<ClaimLine>();

            public bool PrintReceiptOnTerminal { get; set; }
            public string ProviderNumberId { get; set; }
            public decimal TransactionAmount { get; set; }

            public void addClaimLine(string patientId, string itemNumber, string bodyPart, DateTime dateOfService, decimal fee)
            {
                Lines.Add(new ClaimLine { PatientId = patientId, ItemNumber = itemNumber, BodyPart = bodyPart, DateOfService = dateOfService, Fee = fee });
            }

            /// <summary>
            /// A patient's name would only be printed on the terminal's receipt, which the simulated terminals do not print.
            /// </summary>
            public void addPatientName(string patientId, string patientName)
            {
            }
        }

        public class QuoteResponse : BaseResponse
        {
            public string[] ClaimDetailsStr { get; set; } = new string[0];
            public decimal BenefitAmount { get; set; }
            public string MembershipId { get; set; }
            public string PrimaryAccountNumber { get; set; }
            public string ExpiryDate { get; set; }
        }

        public class ClaimRequest : QuoteRequest { }

        public class ClaimResponse : QuoteResponse
        {
            internal string FundName;

            public decimal TransactionAmount { get; set; }
            public string RrnNumber { get; set; }
            public string ProviderName { get; set; }
            public string ProviderNumberId { get; set; }
        }

        public class ClaimCancelRequest : BaseRequest
        {
            public bool PrintReceiptOnTerminal { get; set; }
            public string ProviderNumberId { get; set; }
            public decimal TransactionAmount { get; set; }
            public string RrnNumber { get; set; }
        }

        public class ClaimCancelResponse : ClaimResponse { }

        internal class MedicareClaimLine
        {
            public string ItemNumber, ItemOverrideCode;
            public DateTime DateOfService;
            public decimal Fee, PatientContribution;
        }

        public class MedicareClaimRequest : BaseRequest
        {
            internal readonly List<MedicareClaimLine> Lines = new List<MedicareClaimLine>();

            public int ClaimType { get; set; }
            public string ServiceTypeCde { get; set; }
            public string ServicingProviderNum { get; set; }
            public string PayeeProviderNum { get; set; }
            public string ClaimantMedicareCardNum { get; set; }
            public string ClaimantIRN { get; set; }
            public string PatientMedicareCardNum { get; set; }
            public string PatientIRN { get; set; }
            public string ReferringProviderNum { get; set; }
            public DateTime ReferralIssueDate { get; set; }
            public string ReferralPeriodTypeCde { get; set; }
            public string ReferralOverrideTypeCde { get; set; }
            public string CevRequestInd { get; set; }
            public decimal TransactionAmount { get; set; }

            public void addMediClaimLine(string itemNumber, decimal fee, DateTime dateOfService, string itemOverrideCode, string claimantCardExpiry,
                string patientPin, string patientCardExpiry, decimal patientContribution, string claimantPin)
            {
                Lines.Add(new MedicareClaimLine { ItemNumber = itemNumber, Fee = fee, DateOfService = dateOfService, ItemOverrideCode = itemOverrideCode, PatientContribution = patientContribution });
            }
        }

        public class MedicareClaimResponse : BaseResponse
        {
            public string[] MedicareClaimDetailsStr { get; set; } = new string[0];
            public string AcceptanceTypeCde { get; set; }
            public string AssessmentErrorCde { get; set; }
            public string TransactionId { get; set; }
        }

        public class SaleRequest : BaseRequest
        {
            public string MerchantId { get; set; }
            public decimal TransactionAmount { get; set; }
        }

        public class SaleResponse : BaseResponse
        {
            public decimal TransactionAmount { get; set; }
            public decimal SurchargeAmount { get; set; }
            public string PrimaryAccountNumber { get; set; }
            public string ExpiryDate { get; set; }
            public string RrnNumber { get; set; }
            public string ApprovalCode { get; set; }
            public string AuthResponseCode { get; set; }
            public string InvoiceNumber { get; set; }
        }

        public class RefundRequest : SaleRequest { }

        public class RefundResponse : SaleResponse { }

        public class SaleCashoutResponse : SaleResponse
        {
            public decimal CashoutAmount { get; set; }
        }

        public class CashoutResponse : SaleCashoutResponse { }

        public class EftposTransListingRequest : BaseRequest
        {
            public string MerchantId { get; set; }
        }

        public class EftposTransListingResponse : BaseResponse
        {
            public List<SaleResponse> SaleTransactionList { get; } = new List<SaleResponse>();
            public List<RefundResponse> RefundTransactionList { get; } = new List<RefundResponse>();
            public List<SaleCashoutResponse> SaleCashoutTransactionList { get; } = new List<SaleCashoutResponse>();
            public List<CashoutResponse> CashoutTransactionList { get; } = new List<CashoutResponse>();
        }

        public class HicapsTotalsRequest : BaseRequest
        {
            public string ProviderNumberId { get; set; }
        }

        public class HicapsTotalsResponse : BaseResponse
        {
            public string[] HicapsTotalsListDetailsStr { get; set; } = new string[0];
        }
    }
}
