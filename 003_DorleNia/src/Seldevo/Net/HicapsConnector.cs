/*
 * Turns JSON command messages from a WebSocket connection into calls on one shared
 * HicapsConnectControl and sends a reply back on the same connection. Process parses the message,
 * reads the command name from command.#text, and runs a switch inside Safe.Lock on a static lock
 * object, so every connector instance in the process shares both the control and the lock. Each
 * case copies request fields into a library request object, sends it, and builds a response tree,
 * adding parsed detail only for selected response codes. Any exception becomes a reply with code
 * "-1", and each call ends in a single Send.
 */
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seldevo.Infrastructure;
using Seldevo.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Seldevo.Net
{
    /// <summary>
    /// One instance is made per connection and keeps only that connection. The terminal control and
    /// the lock object are static, so messages from several connections all reach the same control,
    /// and all of them enter Safe.Lock with the same lock object.
    /// </summary>
    public class HicapsConnector
    {
        /// <summary>
        /// Connection that receives the reply; it is set once in the constructor and used only at
        /// the end of Process.
        /// </summary>
        private IWebSocketConnection m_socket;
        /// <summary>
        /// Single control instance shared by every connector; every terminal call in every command
        /// goes through it, including the status window call in heartbeat. Being a static readonly
        /// field, it is created once when the class is first used and is never replaced.
        /// </summary>
        private static readonly HicapsConnectControl.HicapsConnectControl HicapsConnectControlStaticContext = new HicapsConnectControl.HicapsConnectControl();
        /// <summary>
        /// Lock object handed to Safe.Lock together with the whole command switch. Because it is
        /// static, commands from different connections are locked on the same object, not on one
        /// object per connection.
        /// </summary>
        private static readonly object SYNC_ROOT = new object();

        /// <summary>
        /// Only stores the connection; nothing is parsed or sent until Process is called with a
        /// message.
        /// </summary>
        public HicapsConnector(IWebSocketConnection socket)
        {
            m_socket = socket;
        }

        /// <summary>
        /// Masks a card number before it goes into sale, refund, deposit and EFTPOS report replies.
        /// Null or empty input returns an empty string. Input of 12 or more characters keeps only
        /// its first six and last three characters joined by a dash, so "1234567890123456" becomes
        /// "123456-456". Input of 1 to 11 characters is returned exactly as it came, with nothing
        /// removed.
        /// </summary>
        private static string fObfuscateCardNumber(string psCardNumber)
        {
            string lsRet = "";

            if (String.IsNullOrEmpty(psCardNumber)) {
            } else if (psCardNumber.Length >= 12) {
                lsRet = psCardNumber.Substring(0, 6);

                lsRet += "-";

                lsRet += psCardNumber.Substring(psCardNumber.Length - 3);
            } else {
                lsRet = psCardNumber;
            }

            return lsRet;
        }

        private static bool IsNullOrEmpty(JToken token)
        {
            return (token == null) ||
                   ((token.Type == JTokenType.Array) && !token.HasValues) ||
                   ((token.Type == JTokenType.Object) && !token.HasValues) ||
                   ((token.Type == JTokenType.String) && (token.ToString() == String.Empty)) ||
                   (token.Type == JTokenType.Null);
        }

        /// <summary>
        /// Handles one incoming message from start to finish: parse it, run the matching command
        /// under the shared lock, then send one reply on m_socket. Results leave the lambda through
        /// the captured jsonResponse and simpleString variables. Amounts arrive as integer cents
        /// and are divided by 100 into decimals for the library; amounts coming back are multiplied
        /// by 100 where the reply uses cents. Malformed JSON, a missing command, a failed cast or a
        /// thrown check is caught and reported as a "-1" reply instead of reaching the caller.
        /// </summary>
        public void Process(string message)
        {
            // Stays null only for monitorping, which replies with plain text. Every other case
            // either assigns it or throws, and both catch blocks assign it, so the null test at
            // the end singles out the monitorping path.
            JObject jsonResponse = null;
            // Assigned only by the monitorping case; it is read at the end only when jsonResponse
            // is still null.
            String simpleString = null;

            try
            {
                // Text that is not valid JSON throws here, before any lock is requested, and the
                // general catch replies with the parser's message.
                JObject jsonRequest = JObject.Parse(message);
                // All parameters live on the command object: top-level ones such as @sPMSKey,
                // @sSoftwareVendorName, @sServerURL and @sMerchantId, and a per-command child such
                // as quote, claim, cancelClaim, sale, refund, deposit or report. A request without
                // a command property gives null here and the next line throws; a command that is
                // not an object fails the cast.
                JObject jsonCommand = (JObject)jsonRequest.SelectToken("command");
                // The command name is the #text property of the command object. The switch
                // compares it with case-sensitive string equality, so "Heartbeat" with a capital
                // letter falls to the default case and is rejected.
                string l_sCommand = jsonCommand.SelectToken("#text").ToString();

                // Everything that talks to the terminal runs inside this delegate, passed to
                // Safe.Lock with the static SYNC_ROOT and the argument 10000. The message has
                // already been parsed and the command name read, so a malformed request fails
                // before the lock is asked for.
                Safe.Lock(SYNC_ROOT, 10000, () =>
                {

                    // Each case ends in break and none returns early. The braces around every case
                    // give each one its own scope, which is why names such as practiceId,
                    // saleRequest or x_appointment_array can be declared again in later cases.
                    switch (l_sCommand)
                    {
                        case "heartbeat":
                            {
                                // Heartbeat first calls DisplayStatusWindow with false, then tests
                                // every listed terminal and reports each test's code and text as
                                // they are, passing or failing. Unlike init it fetches no lists
                                // and adds no placeholder entry, so with no terminals the terminal
                                // array is empty.
                                HicapsConnectControlStaticContext.DisplayStatusWindow(false);

                                string[] terminalArray = HicapsConnectControlStaticContext.getTerminalList();
                                JArray terminalResponseJsonArray = new JArray();
                                foreach (string terminal in terminalArray)
                                {
                                    // One terminal test per terminal in list order, so the reply
                                    // array follows the order getTerminalList returned.
                                    HicapsConnectControl.HicapsConnectControl.TerminalTestResponse terminalResponse = HicapsConnectControlStaticContext.sendTerminalTest(terminal);
                                    terminalResponseJsonArray.Add(new JObject(new JProperty("@sTerminalId", terminal),
                                                                              new JProperty("@sResponseCode", terminalResponse.ResponseCode),
                                                                              new JProperty("@sResponseText", terminalResponse.ResponseText)));
                                }

                                // The reply is nested as heartbeat.terminals.terminal and has no
                                // top-level response object or response code, unlike the other
                                // JSON replies.
                                jsonResponse = new JObject(new JProperty("heartbeat", new JObject(
                                                          new JProperty("terminals", new JObject(new JProperty("terminal", terminalResponseJsonArray))))));
                            }
                            break;
                        case "init":
                            {
                                // Init gathers the provider, merchant and card lists of every
                                // terminal that passes its test. Each list, and the terminal array
                                // itself, ends with a placeholder entry added unconditionally, so
                                // none of these arrays is ever empty in the reply.
                                string[] terminalArray = HicapsConnectControlStaticContext.getTerminalList();
                                JArray terminalJsonArray = new JArray();
                                foreach (string terminal in terminalArray)
                                {
                                    HicapsConnectControl.HicapsConnectControl.TerminalTestResponse terminalResponse = HicapsConnectControlStaticContext.sendTerminalTest(terminal);

                                    // A terminal whose test code is anything but "00" gets an
                                    // entry with only its id, code and text; the three list
                                    // requests are not sent to it and the loop moves on.
                                    if (terminalResponse.ResponseCode != "00")
                                    {
                                        terminalJsonArray.Add(new JObject(new JProperty("@sTerminalId", terminal), new JProperty("@sResponseCode", terminalResponse.ResponseCode), new JProperty("@sResponseText", terminalResponse.ResponseText)));
                                        continue;
                                    };

                                    HicapsConnectControl.HicapsConnectControl.AllProviderListRequest allProviderListRequest = new HicapsConnectControl.HicapsConnectControl.AllProviderListRequest();
                                    // The terminal string from getTerminalList is used as the
                                    // ServerUrl of each list request. This provider request
                                    // carries no PMS key or vendor name, while the merchant and
                                    // card requests below do.
                                    allProviderListRequest.ServerUrl = terminal;
                                    HicapsConnectControl.HicapsConnectControl.AllProviderListResponse allProviderListResponse = HicapsConnectControlStaticContext.sendAllProviderList(allProviderListRequest);
                                    JArray providerJsonArray = new JArray();
                                    // Provider lines are fixed width: 0-8 terminal name, 8-23
                                    // merchant id, 23-31 provider number, 31-46 provider name,
                                    // each trimmed of trailing spaces. A line shorter than 46
                                    // characters makes Substring throw, which aborts the whole
                                    // init and turns it into a "-1" reply, not just this
                                    // terminal's entry.
                                    foreach (string providerListDetail in allProviderListResponse.ProviderListDetailsStr)
                                    {
                                        providerJsonArray.Add(
                                        new JObject(new JProperty("@sTerminalName", providerListDetail.Substring(0, 8).TrimEnd()),
                                                    new JProperty("@sMerchantId", providerListDetail.Substring(8, 15).TrimEnd()),
                                                    new JProperty("@sProviderNumber", providerListDetail.Substring(23, 8).TrimEnd()),
                                                    new JProperty("@sProviderName", providerListDetail.Substring(31, 15).TrimEnd())));
                                    }
                                    // Placeholder provider with the number 0 as an integer,
                                    // appended after any real providers for every passing
                                    // terminal.
                                    providerJsonArray.Add(new JObject(new JProperty("@sProviderNumber", 0)));

                                    HicapsConnectControl.HicapsConnectControl.AllMerchantListRequest allMerchantListRequest = new HicapsConnectControl.HicapsConnectControl.AllMerchantListRequest();
                                    // PMS key and vendor name come from the command's top level; a
                                    // missing property casts to null and is passed on as null.
                                    allMerchantListRequest.PmsKey = (string)jsonCommand.SelectToken("@sPMSKey");
                                    allMerchantListRequest.SoftwareVendorName = (string)jsonCommand.SelectToken("@sSoftwareVendorName");
                                    allMerchantListRequest.ServerUrl = terminal;
                                    HicapsConnectControl.HicapsConnectControl.AllMerchantListResponse allMerchantListResponse = HicapsConnectControlStaticContext.sendAllMerchantList(allMerchantListRequest);
                                    JArray merchantJsonArray = new JArray();
                                    // Merchant lines: 0-8 terminal name, 8-23 merchant id, and
                                    // everything from 23 to the end as the merchant name. A line
                                    // shorter than 23 characters throws and fails the whole init.
                                    foreach (string merchantListDetail in allMerchantListResponse.MerchantListDetailsStr)
                                    {
                                        merchantJsonArray.Add(
                                        new JObject(new JProperty("@sTerminalName", merchantListDetail.Substring(0, 8).TrimEnd()),
                                                    new JProperty("@sMerchantId", merchantListDetail.Substring(8, 15).TrimEnd()),
                                                    new JProperty("@sMerchantName", merchantListDetail.Substring(23).TrimEnd())));
                                    }
                                    // Placeholder merchant with id 0, appended for every passing
                                    // terminal even when real merchants were returned.
                                    merchantJsonArray.Add(new JObject(new JProperty("@sMerchantId", 0)));

                                    HicapsConnectControl.HicapsConnectControl.CardListRequest cardListRequest = new HicapsConnectControl.HicapsConnectControl.CardListRequest();
                                    cardListRequest.PmsKey = (string)jsonCommand.SelectToken("@sPMSKey");
                                    cardListRequest.SoftwareVendorName = (string)jsonCommand.SelectToken("@sSoftwareVendorName");
                                    cardListRequest.ServerUrl = terminal;
                                    HicapsConnectControl.HicapsConnectControl.CardListResponse cardListResponse = HicapsConnectControlStaticContext.sendCardList(cardListRequest);
                                    JArray cardJsonArray = new JArray();
                                    // Card lines: 0-6 short name, 6-14 card prefix, 14-16 maximum
                                    // items. The maximum stays a trimmed string even though its
                                    // key has an @i prefix. Lines shorter than 16 characters throw
                                    // and fail the whole init.
                                    foreach (string cardListDetail in cardListResponse.CardFundDetailsStr)
                                    {
                                        cardJsonArray.Add(
                                        new JObject(new JProperty("@sShortName", cardListDetail.Substring(0, 6).TrimEnd()),
                                                    new JProperty("@sCardPrefix", cardListDetail.Substring(6, 8).TrimEnd()),
                                                    new JProperty("@iMaxItems", cardListDetail.Substring(14, 2).TrimEnd())));
                                    }
                                    // Placeholder card with an empty short name, appended whether
                                    // or not real cards were returned.
                                    cardJsonArray.Add(new JObject(new JProperty("@sShortName", "")));

                                    // A passing terminal's entry nests each list under its own
                                    // wrapper, giving providers.provider, merchants.merchant and
                                    // cards.card, beside the test code and text.
                                    terminalJsonArray.Add(new JObject(new JProperty("@sTerminalId", terminal),
                                                                      new JProperty("@sResponseCode", terminalResponse.ResponseCode),
                                                                      new JProperty("@sResponseText", terminalResponse.ResponseText),
                                                                      new JProperty("providers", new JObject(new JProperty("provider", providerJsonArray))),
                                                                      new JProperty("merchants", new JObject(new JProperty("merchant", merchantJsonArray))),
                                                                      new JProperty("cards", new JObject(new JProperty("card", cardJsonArray)))));
                                }
                                // Placeholder terminal whose id is the string "0", added after the
                                // loop whatever the list held.
                                terminalJsonArray.Add(new JObject(new JProperty("@sTerminalId", "0")));

                                // The top-level code is fixed at "00" with "APPROVED", even when
                                // every terminal fails its test or none is listed; per-terminal
                                // results live only on the terminal entries.
                                jsonResponse = new JObject(new JProperty("response", new JObject(
                                                            new JProperty("@sResponseCode", "00"),
                                                            new JProperty("@sResponseText", "APPROVED"),
                                                            new JProperty("terminals", new JObject(new JProperty("terminal", terminalJsonArray))))));
                            }
                            break;
                        // Monitorping never touches the terminal. It only builds a plain-text
                        // version string from the executing assembly's version, which the end of
                        // Process sends without any JSON wrapping.
                        case "monitorping":
                            {
                                // Build the response
                                simpleString = "SeldevoWS v. " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
                            }
                            break;
                        case "sendQuote":
                            {
                                // The patient number is read from @sPatientNumber or, only when
                                // that property is absent, @iPatientNumber. The ?? tests the
                                // token, so a present but JSON-null @sPatientNumber is still
                                // chosen and casts to null. This single number is used for every
                                // claim line and for the patient name.
                                string l_sPatientNumber = (string)(jsonCommand.SelectToken("quote.@sPatientNumber") ?? jsonCommand.SelectToken("quote.@iPatientNumber"));
                                // Apostrophes in the name become spaces, so "ab'cd" is sent as "ab
                                // cd". A missing name casts to null and Replace then throws,
                                // failing the quote with a "-1" reply.
                                string l_sPatientName = ((string)jsonCommand.SelectToken("quote.@sPatientName")).Replace("'", " ");
                                string l_sProviderNumber = (string)jsonCommand.SelectToken("quote.@sProviderNumber");
                                // @iTotalFee is integer cents; 12550 becomes 125.50, which is
                                // later set as the transaction amount.
                                Decimal l_dFee = (Decimal)jsonCommand.SelectToken("quote.@iTotalFee") / 100;

                                HicapsConnectControl.HicapsConnectControl.QuoteRequest quoteRequest = new HicapsConnectControl.HicapsConnectControl.QuoteRequest();
                                {
                                    // proc may be an array of procedures, a single procedure
                                    // object, or absent. All three are normalised into
                                    // x_procArray; when proc is missing or of any other token type
                                    // it stays empty and the quote carries no claim lines.
                                    JToken x_proc_array = jsonCommand.SelectToken("quote.proc");
                                    JArray x_procArray = new JArray();
                                    if (x_proc_array != null)
                                    {
                                        switch (x_proc_array.Type)
                                        {
                                            case JTokenType.Array:
                                                x_procArray = (JArray)x_proc_array;
                                                break;
                                            case JTokenType.Object:
                                                x_procArray.Add(x_proc_array);
                                                break;
                                        }
                                    }

                                    foreach (var item in x_procArray)
                                    {
                                        // Procedures with an id of zero or below are left out of
                                        // the quote; an entry without @iProcedureId makes the int
                                        // cast throw and fails the quote.
                                        if ((int)item["@iProcedureId"] <= 0)
                                            continue;

                                        String l_sItemNumber = (string)item["@iItemNumber"];
                                        String l_sToothNumber = (string)item["@iToothNumber"];
                                        // Each procedure fee is converted from cents the same way
                                        // as the total, e.g. 4500 becomes 45.00.
                                        Decimal l_dProcFee = (Decimal)item["@iFee"] / 100;
                                        DateTime l_dtProcDate = (DateTime)item["@sDate"];

                                        // Every line uses the quote-level patient number, not a
                                        // number taken from the procedure.
                                        quoteRequest.addClaimLine(l_sPatientNumber, l_sItemNumber, l_sToothNumber, l_dtProcDate, l_dProcFee);
                                    }
                                }

                                quoteRequest.PrintReceiptOnTerminal = true;
                                quoteRequest.ProviderNumberId = l_sProviderNumber;
                                quoteRequest.PmsKey = (String)jsonCommand.SelectToken("@sPMSKey");
                                quoteRequest.SoftwareVendorName = (String)jsonCommand.SelectToken("@sSoftwareVendorName");
                                // ServerUrl comes from @sServerURL on the command, not from the
                                // terminal list that heartbeat and init walk.
                                quoteRequest.ServerUrl = (String)jsonCommand.SelectToken("@sServerURL");

                                quoteRequest.addPatientName(l_sPatientNumber, l_sPatientName);
                                // The transaction amount is @iTotalFee alone; the line fees are
                                // not summed or compared with it here.
                                quoteRequest.TransactionAmount = l_dFee;

                                HicapsConnectControl.HicapsConnectControl.QuoteResponse quoteResponse = HicapsConnectControlStaticContext.sendQuoteRequest(quoteRequest);

                                // Code and text appear both on response and on response.quote.
                                // More detail is merged into quote afterwards only for "00"; "IL"
                                // adds just the card number, and any other code leaves quote with
                                // code and text only.
                                jsonResponse = new JObject((
                                        new JProperty("response", new JObject(
                                            new JProperty("@sResponseCode", quoteResponse.ResponseCode),
                                            new JProperty("@sResponseText", quoteResponse.ResponseText),
                                            new JProperty("quote", new JObject(
                                                new JProperty("@sResponseCode", quoteResponse.ResponseCode),
                                                new JProperty("@sResponseText", quoteResponse.ResponseText)))))));

                                // Quote detail lines use a fixed layout: 0-2 patient number, 2-6
                                // item, 6-8 tooth, 8-12 date, 12-18 fee, 18-24 benefit, 24-26
                                // code. All values stay strings trimmed of spaces only, and the
                                // untrimmed patient number is copied into both @iPatientNumber and
                                // @sPatientNumber. A line shorter than 26 characters throws and
                                // fails the quote.
                                if (quoteResponse.ResponseCode.CompareTo("00") == 0)
                                {
                                    JArray l_jaProcArray = new JArray();
                                    String[] l_saResponseProcs = quoteResponse.ClaimDetailsStr;
                                    for (int i = 0; i < l_saResponseProcs.Length; i++)
                                    {
                                        String l_sProc = l_saResponseProcs[i];
                                        l_jaProcArray.Add(new JObject(
                                                            new JProperty("@iPatientNumber", l_sProc.Substring(0, 2)),
                                                            new JProperty("@sPatientNumber", l_sProc.Substring(0, 2)),
                                                            new JProperty("@iItemNumber", l_sProc.Substring(2, 4).Trim()),
                                                            new JProperty("@iToothNumber", l_sProc.Substring(6, 2).Trim()),
                                                            new JProperty("@sDate", l_sProc.Substring(8, 4).Trim()),
                                                            new JProperty("@iFee", l_sProc.Substring(12, 6).Trim()),
                                                            new JProperty("@iBenefit", l_sProc.Substring(18, 6).Trim()),
                                                            new JProperty("@sResponseCode", l_sProc.Substring(24, 2).Trim())
                                                            )
                                                        );
                                    }
                                    // Placeholder entry with an empty patient number ends the proc
                                    // array, so it holds at least one element even when no detail
                                    // lines came back.
                                    l_jaProcArray.Add(new JObject(
                                                            new JProperty("@sPatientNumber", "")
                                                            )
                                                         );

                                    JObject l_joQuote = new JObject(
                                                          new JProperty("@dBenefitAmount", quoteResponse.BenefitAmount),
                                                          new JProperty("@sMembershipId", quoteResponse.MembershipId),
                                                          new JProperty("@sPrimaryAccountNumber", quoteResponse.PrimaryAccountNumber),
                                                          new JProperty("@sExpiryDate", quoteResponse.ExpiryDate),
                                                          new JProperty("proc", l_jaProcArray)
                                                        );
                                    ((JObject)jsonResponse["response"]["quote"]).Merge(l_joQuote);

                                }
                                else if (quoteResponse.ResponseCode.CompareTo("IL") == 0)
                                {
                                    ((JObject)jsonResponse["response"]["quote"]).Add("@sPrimaryAccountNumber", quoteResponse.PrimaryAccountNumber);
                                }
                            }
                            break;
                        case "sendClaimCombined":
                            {
                                // A combined claim covers several appointments, each holding
                                // procedures with fees in cents. The steps: collect valid
                                // procedures, sort them by fee, send them as claim lines, and on
                                // an accepted code write each returned benefit back onto its
                                // procedure, spread any extra detail lines as bonus rows, total
                                // the benefits per appointment and check the sum against the
                                // terminal's benefit amount.
                                int practiceId = (int)jsonCommand.SelectToken("claim.@iPracticeId");
                                uint l_uTotalFee = (uint)jsonCommand.SelectToken("claim.@iTotalFee");
                                String l_sProviderNumber = (String)jsonCommand.SelectToken("claim.@sProviderNumber");
                                String l_sGuarantorName = (String)jsonCommand.SelectToken("claim.@sGuarantorName");
                                int l_iGuarantorPersonId = (int)jsonCommand.SelectToken("claim.@iGuarantorPersonId");
                                bool l_bPrintReceiptOnTerminal = true;
                                List<JObject> l_jaProcedures = new List<JObject>();
                                // claim.appointment must be a JSON array; a single appointment
                                // object fails this cast and ends in a "-1" reply. Its contents,
                                // with every change made to appointments and procedures below, are
                                // what the caller gets back under appointments.appointment.
                                JArray x_appointment_array = (JArray)jsonCommand.SelectToken("claim.appointment");
                                foreach (var x_appointment in x_appointment_array)
                                {
                                    // Appointments with an id of zero or below are skipped here,
                                    // in bonus spreading and in the benefit totals, but they stay
                                    // in the array and are echoed back unchanged.
                                    if ((int)x_appointment["@iAppointmentId"] <= 0)
                                        continue;

                                    // An appointment may send its procedures as proc, either one
                                    // object or an array. This is rewritten to a procedure array
                                    // and proc is removed, so later code only reads procedure;
                                    // appointments that already use procedure are left as they
                                    // are.
                                    if (x_appointment["proc"] != null)
                                    {
                                        if (x_appointment["proc"] is JArray)
                                        {
                                            x_appointment["procedure"] = x_appointment["proc"];
                                        }
                                        else
                                        {
                                            x_appointment["procedure"] = new JArray(x_appointment["proc"]);
                                        }
                                        // The parent of the proc value is its JProperty, so this
                                        // deletes the proc key from the appointment. Json.NET gave
                                        // procedure its own copy when it was assigned, because the
                                        // value already had a parent, so removing proc does not
                                        // empty procedure.
                                        x_appointment["proc"].Parent.Remove();
                                    }

                                    // An appointment with neither proc nor procedure yields null
                                    // here and the foreach throws, failing the whole claim with a
                                    // "-1" reply.
                                    JArray x_procedure_array = (JArray)x_appointment["procedure"];
                                    foreach (var x_procedure in x_procedure_array)
                                    {
                                        if ((int)x_procedure["@iProcedureId"] <= 0)
                                            continue;

                                        // Each procedure is stamped with its appointment's patient
                                        // number, which becomes its claim line's patient number
                                        // and stays on the procedure in the reply.
                                        x_procedure["@sPatientNumber"] = x_appointment["@sPatientNumber"];
                                        // The list holds the very procedure objects that sit
                                        // inside the appointment tree, so benefits written through
                                        // it later appear under their appointments in the reply.
                                        l_jaProcedures.Add((JObject)x_procedure);
                                    }
                                }

                                // Procedures are ordered by fee, highest first. OrderByDescending
                                // is stable, so fees 5000, 12000, 5000 give 12000, then the first
                                // 5000, then the second. The query is lazy and enumerated twice,
                                // for the claim lines and for reading back benefits; no fee
                                // changes in between, so both passes see the same order, which is
                                // what lets returned detail lines be matched by position.
                                IOrderedEnumerable<JObject> l_jaSortedProcedures = l_jaProcedures.OrderByDescending(procedure => (int)procedure["@iFee"]);

                                HicapsConnectControl.HicapsConnectControl.ClaimRequest claimRequest = new HicapsConnectControl.HicapsConnectControl.ClaimRequest();
                                claimRequest.PrintReceiptOnTerminal = l_bPrintReceiptOnTerminal;
                                claimRequest.ProviderNumberId = l_sProviderNumber;
                                claimRequest.PmsKey = (String)jsonCommand.SelectToken("@sPMSKey");
                                claimRequest.SoftwareVendorName = (String)jsonCommand.SelectToken("@sSoftwareVendorName");
                                claimRequest.ServerUrl = (String)jsonCommand.SelectToken("@sServerURL");

                                // One patient name is registered, under patient number "01" with
                                // the guarantor's name, whatever patient numbers the procedures
                                // carry.
                                claimRequest.addPatientName("01", l_sGuarantorName);
                                foreach (var item in l_jaSortedProcedures)
                                {
                                    // Each fee goes from cents to dollars, e.g. 8800 becomes
                                    // 88.00. The date string is parsed by Convert.ToDateTime,
                                    // which follows the current culture's date rules.
                                    Decimal l_dProcedureFee = ((Decimal)item["@iFee"]) / 100;
                                    claimRequest.addClaimLine((String)item["@sPatientNumber"],
                                                            (string)item["@iItemNumber"],
                                                            (string)item["@iToothNumber"],
                                                            Convert.ToDateTime((String)item["@sDate"]),
                                                            l_dProcedureFee);
                                }

                                // The transaction amount is @iTotalFee converted from cents, e.g.
                                // 20800 becomes 208.00; it is not recomputed from the lines.
                                Decimal l_dTransactionAmount = Convert.ToDecimal(l_uTotalFee) / 100;
                                claimRequest.TransactionAmount = l_dTransactionAmount;

                                HicapsConnectControl.HicapsConnectControl.ClaimResponse claimResponse = HicapsConnectControlStaticContext.sendClaimRequest(claimRequest);

                                // @iProceduresClaimed counts every returned detail line, bonus
                                // lines included. claim.@sProviderNumber starts as the request's
                                // value; on an accepted code the Merge below replaces it with the
                                // terminal's trimmed provider number.
                                jsonResponse = new JObject((
                                        new JProperty("response", new JObject(
                                            new JProperty("@sResponseCode", claimResponse.ResponseCode),
                                            new JProperty("@sResponseText", claimResponse.ResponseText),
                                            new JProperty("@iProceduresClaimed", claimResponse.ClaimDetailsStr.Length),
                                            new JProperty("claim", new JObject(
                                                new JProperty("@sResponseCode", claimResponse.ResponseCode),
                                                new JProperty("@sResponseText", claimResponse.ResponseText),
                                                new JProperty("@sProviderNumber", l_sProviderNumber)))))));

                                // Full detail is built only for these five codes; "IL" adds just
                                // the card number, and any other code leaves claim with code, text
                                // and provider number.
                                if (claimResponse.ResponseCode.CompareTo("00") == 0 ||
                                    claimResponse.ResponseCode.CompareTo("09") == 0 ||
                                    claimResponse.ResponseCode.CompareTo("10") == 0 ||
                                    claimResponse.ResponseCode.CompareTo("12") == 0 ||
                                    claimResponse.ResponseCode.CompareTo("76") == 0)
                                {
                                    // Provider, merchant and terminal values are trimmed of
                                    // trailing spaces. The transaction date uses the fixed
                                    // yyyy-MM-dd HH:mm:ss pattern, while the response time uses
                                    // the current culture's short time format.
                                    // @bLoyaltyBonusPresent is set to false on this path.
                                    JObject l_joClaim = new JObject(new JProperty("@iPracticeId", practiceId),
                                                                    new JProperty("@iGuarantorPersonId", l_iGuarantorPersonId),
                                                                    new JProperty("@dBenefitAmount", claimResponse.BenefitAmount),
                                                                    new JProperty("@dTransactionAmount", claimResponse.TransactionAmount),
                                                                    new JProperty("@sPrimaryAccountNumber", claimResponse.PrimaryAccountNumber),
                                                                    new JProperty("@sExpiryDate", claimResponse.ExpiryDate),
                                                                    new JProperty("@sMembershipId", claimResponse.MembershipId),
                                                                    new JProperty("@sRRN", claimResponse.RrnNumber),
                                                                    new JProperty("@dtResponseTime", claimResponse.ResponseTime.ToShortTimeString()),
                                                                    new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", claimResponse.TransactionDate)),
                                                                    new JProperty("@sProviderName", claimResponse.ProviderName.TrimEnd()),
                                                                    new JProperty("@sProviderNumber", claimResponse.ProviderNumberId.TrimEnd()),
                                                                    new JProperty("@sMerchantId", claimResponse.MerchantId.TrimEnd()),
                                                                    new JProperty("@sTerminalId", claimResponse.TerminalId.TrimEnd()),
                                                                    new JProperty("@bLoyaltyBonusPresent", false));

                                    // Detail lines are matched to the sorted procedures by
                                    // position: the first line belongs to the highest-fee
                                    // procedure. The benefit comes from characters 18-24 as a uint
                                    // and the line code from 24-26, e.g. a benefit field "  6000"
                                    // becomes 6000. If fewer lines come back than procedures were
                                    // sent, indexing past the end throws and the general catch
                                    // replaces the reply with "-1".
                                    int responseClaimDetailsIdx = 0;
                                    foreach (var item in l_jaSortedProcedures)
                                    {
                                        String l_sClaimDetails = claimResponse.ClaimDetailsStr[responseClaimDetailsIdx];
                                        item["@iBenefit"] = Convert.ToUInt32(l_sClaimDetails.Substring(18, 6).Trim());
                                        item["@sResponseCode"] = l_sClaimDetails.Substring(24, 2).Trim();
                                        responseClaimDetailsIdx++;
                                    }

                                    // Remaining claim details are bonus benefits spread over the appointments' open gaps
                                    while (responseClaimDetailsIdx < claimResponse.ClaimDetailsStr.Length)
                                    {
                                        // Each line left after the matched ones is a bonus whose
                                        // benefit is handed to valid appointments in array order,
                                        // each taking at most its gap of fee minus benefit in
                                        // cents. E.g. a bonus of 3000, appointment A with fees
                                        // 10000 and benefits 8000 (gap 2000) and B with gap 500: A
                                        // gets a bonus row of 2000, B one of 500, and 500 remains
                                        // for the step after the loop.
                                        String l_sBonusDetails = claimResponse.ClaimDetailsStr[responseClaimDetailsIdx];
                                        uint l_uRemainingBenefit = Convert.ToUInt32(l_sBonusDetails.Substring(18, 6).Trim());
                                        foreach (var x_appointment in x_appointment_array)
                                        {
                                            // Once the bonus is used up no more appointments are
                                            // visited, so later appointments get no row from this
                                            // line.
                                            if (l_uRemainingBenefit == 0)
                                                break;

                                            if ((int)x_appointment["@iAppointmentId"] <= 0)
                                                continue;

                                            uint l_uAppointmentFee = 0;
                                            uint l_uAppointmentBenefit = 0;
                                            JArray x_procedures = (JArray)x_appointment["procedure"];
                                            // These sums take every entry in the procedure array,
                                            // including procedures with an id of zero or below and
                                            // bonus rows added for earlier lines, both their fee
                                            // and their benefit, so a second bonus line sees the
                                            // gaps as they stand after the first.
                                            foreach (var x_procedure in x_procedures)
                                            {
                                                if (x_procedure["@iFee"] != null)
                                                {
                                                    l_uAppointmentFee += (uint)x_procedure["@iFee"];
                                                }
                                                if (x_procedure["@iBenefit"] != null)
                                                {
                                                    l_uAppointmentBenefit += (uint)x_procedure["@iBenefit"];
                                                }
                                            }

                                            uint l_uAppointmentGap = l_uAppointmentFee - l_uAppointmentBenefit;
                                            // An appointment whose benefits already equal its fees
                                            // gets no bonus row.
                                            if (l_uAppointmentGap == 0)
                                                continue;

                                            uint l_uBonusBenefit = 0;
                                            if (l_uAppointmentGap > l_uRemainingBenefit)
                                            {
                                                l_uBonusBenefit = l_uRemainingBenefit;
                                                l_uRemainingBenefit = 0;
                                            }
                                            else
                                            {
                                                l_uBonusBenefit = l_uAppointmentGap;
                                                l_uRemainingBenefit -= l_uAppointmentGap;
                                            }

                                            // Bonus rows carry id -1 and take item, tooth, fee and
                                            // code from the bonus line. The benefit is only this
                                            // appointment's share, while the fee is the line's
                                            // full fee on every row made from it. The tooth is
                                            // stored under @sToothNumber, not the @iToothNumber
                                            // key that request procedures use.
                                            x_procedures.Add(new JObject(new JProperty("@iProcedureId", -1),
                                                                         new JProperty("@sPatientNumber", (string)x_appointment["@sPatientNumber"]),
                                                                         new JProperty("@iItemNumber", l_sBonusDetails.Substring(2, 4).Trim()),
                                                                         new JProperty("@sToothNumber", l_sBonusDetails.Substring(6, 2).Trim()),
                                                                         new JProperty("@iFee", Convert.ToUInt32(l_sBonusDetails.Substring(12, 6).Trim())),
                                                                         new JProperty("@iBenefit", l_uBonusBenefit),
                                                                         new JProperty("@sResponseCode", l_sBonusDetails.Substring(24, 2).Trim())));
                                        }

                                        // Benefit the gaps could not absorb goes, as one more
                                        // bonus row, to the first appointment whose patient number
                                        // equals the line's first two characters compared as
                                        // integers, so "01" matches "1". In the example the
                                        // remaining 500 lands there even if that appointment's gap
                                        // is already filled. This search does not skip
                                        // appointments with an id of zero or below; with no match
                                        // the claim fails with the exception below.
                                        if (l_uRemainingBenefit != 0)
                                        {
                                            JObject l_joBonusProcedure = new JObject(new JProperty("@iProcedureId", -1),
                                                                                     new JProperty("@sPatientNumber", l_sBonusDetails.Substring(0, 2)),
                                                                                     new JProperty("@iItemNumber", l_sBonusDetails.Substring(2, 4).Trim()),
                                                                                     new JProperty("@sToothNumber", l_sBonusDetails.Substring(6, 2).Trim()),
                                                                                     new JProperty("@iFee", Convert.ToUInt32(l_sBonusDetails.Substring(12, 6).Trim())),
                                                                                     new JProperty("@iBenefit", l_uRemainingBenefit),
                                                                                     new JProperty("@sResponseCode", l_sBonusDetails.Substring(24, 2).Trim()));
                                            int iPatientNumber = Convert.ToInt32(l_joBonusProcedure["@sPatientNumber"]);
                                            JToken l_jtBonusAppointment = x_appointment_array.FirstOrDefault(appointment => Convert.ToInt32(appointment["@sPatientNumber"]) == iPatientNumber);
                                            if (l_jtBonusAppointment == null)
                                            {
                                                throw new Exception(String.Format("Loyalty bonus for unknown appointment with patient number: {0}", iPatientNumber));
                                            }
                                            ((JArray)l_jtBonusAppointment["procedure"]).Add(l_joBonusProcedure);
                                        }

                                        // Moves to the next detail line; the while loop ends once
                                        // every returned line has been matched or spread.
                                        responseClaimDetailsIdx++;
                                    }

                                    // Benefits, bonus rows included, are summed per valid
                                    // appointment into its @iBenefitAmount and into a claim total,
                                    // all in cents.
                                    uint l_uTotalBenefit = 0;
                                    foreach (var x_appointment in x_appointment_array)
                                    {
                                        if ((int)x_appointment["@iAppointmentId"] <= 0)
                                            continue;

                                        uint l_uBenefitAmountByAppointment = 0;
                                        JArray x_procedures = (JArray)x_appointment["procedure"];
                                        foreach (var x_procedure in x_procedures)
                                        {
                                            if (x_procedure["@iBenefit"] != null)
                                            {
                                                l_uBenefitAmountByAppointment += (uint)x_procedure["@iBenefit"];
                                            }
                                        }

                                        x_appointment["@iBenefitAmount"] = l_uBenefitAmountByAppointment;
                                        l_uTotalBenefit += l_uBenefitAmountByAppointment;
                                    }

                                    // The total must equal the terminal's BenefitAmount in cents:
                                    // 150.00 needs the rows to add up to 15000. A mismatch throws,
                                    // and the caller gets a "-1" reply with this message in place
                                    // of the claim detail.
                                    if (l_uTotalBenefit != claimResponse.BenefitAmount * 100)
                                    {
                                        throw new Exception("Total benefit does not match!");
                                    }

                                    // Wrapping the array in a new property gives the reply its own
                                    // copy, taken after every change above, as
                                    // appointments.appointment.
                                    JObject l_joAppointment = new JObject(new JProperty("appointment", x_appointment_array));

                                    l_joClaim.Add("appointments", l_joAppointment);

                                    ((JObject)jsonResponse["response"]["claim"]).Merge(l_joClaim);
                                }
                                else if (claimResponse.ResponseCode.CompareTo("IL") == 0)
                                {
                                    ((JObject)jsonResponse["response"]["claim"]).Add("@sPrimaryAccountNumber", claimResponse.PrimaryAccountNumber);
                                }
                            }
                            break;
                        case "sendMedicareClaimCombined":
                            {
                                // A Medicare claim reads its claim.* fields up front. String
                                // fields that are missing become null and are passed on as null,
                                // while a missing @iPracticeId, @iPatientId, @iMedicareClaimType
                                // or @iTotalFee makes its numeric cast throw and fails the claim.
                                int practiceId = (int)jsonCommand.SelectToken("claim.@iPracticeId");
                                int l_iPatientId = (int)jsonCommand.SelectToken("claim.@iPatientId");
                                int l_iClaimType = (int)jsonCommand.SelectToken("claim.@iMedicareClaimType");
                                String l_sServiceTypeCode = (String)jsonCommand.SelectToken("claim.@sServiceTypeCode");
                                // @iTotalFee is cents; 7650 becomes 76.50, used below for every
                                // claim type except 4.
                                Decimal l_dTotalFee = ((Decimal)jsonCommand.SelectToken("claim.@iTotalFee")) / 100;
                                String l_sServicingProviderName = (String)jsonCommand.SelectToken("claim.@sServicingProviderName");
                                String l_sServicingProviderNumber = (String)jsonCommand.SelectToken("claim.@sServicingProviderNumber");
                                String l_sPayeeProviderName = (String)jsonCommand.SelectToken("claim.@sPayeeProviderName");
                                String l_sPayeeProviderNumber = (String)jsonCommand.SelectToken("claim.@sPayeeProviderNumber");
                                String l_sPatientName = (String)jsonCommand.SelectToken("claim.@sPatientName");
                                String l_sPatientMedicareCardNumber = (String)jsonCommand.SelectToken("claim.@sPatientMedicareCardNumber");
                                String l_sPatientMedicareSubNumerate = (String)jsonCommand.SelectToken("claim.@sPatientMedicareSubNumerate");
                                // The patient card expiry is not sent to the terminal; it is only
                                // echoed back as given in the reply's claim detail.
                                string patientCardExpiresDateStr = (string)jsonCommand.SelectToken("claim.@dtPatientMedicareCardExpiryDate");
                                String l_sClaimantMedicareCardNumber = (String)jsonCommand.SelectToken("claim.@sClaimantMedicareCardNumber");
                                String l_sClaimantMedicareSubNumerate = (String)jsonCommand.SelectToken("claim.@sClaimantMedicareSubNumerate");
                                String l_sReferralOverrideRequest = (String)jsonCommand.SelectToken("claim.@sReferralOverrideRequest");
                                String l_sReferralOverrideTypeCode = (String)jsonCommand.SelectToken("claim.@sReferralOverrideTypeCode");
                                String l_sReferrerProviderNumber = (String)jsonCommand.SelectToken("claim.@sReferringProviderNumber");
                                String l_sReferralDate = (String)jsonCommand.SelectToken("claim.@sReferralDate");
                                String l_sReferralPeriodTypeCode = (String)jsonCommand.SelectToken("claim.@sReferralPeriodTypeCode");
                                String l_sCevRequest = (String)jsonCommand.SelectToken("claim.@sCEVRequest");

                                HicapsConnectControl.HicapsConnectControl.MedicareClaimRequest mediClaimRequest = new HicapsConnectControl.HicapsConnectControl.MedicareClaimRequest();
                                mediClaimRequest.PmsKey = (String)jsonCommand.SelectToken("@sPMSKey");
                                mediClaimRequest.SoftwareVendorName = (String)jsonCommand.SelectToken("@sSoftwareVendorName");
                                mediClaimRequest.ServerUrl = (String)jsonCommand.SelectToken("@sServerURL");

                                mediClaimRequest.ClaimType = l_iClaimType;
                                mediClaimRequest.ServiceTypeCde = l_sServiceTypeCode;
                                mediClaimRequest.ServicingProviderNum = l_sServicingProviderNumber;
                                mediClaimRequest.ClaimantMedicareCardNum = l_sClaimantMedicareCardNumber;
                                mediClaimRequest.ClaimantIRN = l_sClaimantMedicareSubNumerate;
                                mediClaimRequest.PatientMedicareCardNum = l_sPatientMedicareCardNumber;
                                mediClaimRequest.PatientIRN = l_sPatientMedicareSubNumerate;

                                // Payee Provider (optional)
                                if (!string.IsNullOrEmpty(l_sPayeeProviderNumber) &&
                                     (l_sServicingProviderNumber.CompareTo(l_sPayeeProviderNumber) != 0))
                                {
                                    // The payee provider is sent only when given and different
                                    // from the servicing provider, so the same number in both
                                    // leaves PayeeProviderNum unset; the reply still reports the
                                    // payee name and number either way.
                                    mediClaimRequest.PayeeProviderNum = l_sPayeeProviderNumber;
                                }

                                // With @sReferralOverrideRequest "Y" and no override type code,
                                // the referring provider, issue date and period type are sent;
                                // with "Y" and a type code, only that code is sent. Any other
                                // value, including a missing one, sends override type "N" and no
                                // referral details.
                                if (l_sReferralOverrideRequest == "Y")
                                {
                                    if (string.IsNullOrEmpty(l_sReferralOverrideTypeCode))
                                    {
                                        mediClaimRequest.ReferringProviderNum = l_sReferrerProviderNumber;

                                        if (!string.IsNullOrEmpty(l_sReferralDate))
                                        {
                                            // The referral date is set only when a date string was
                                            // given, and Convert.ToDateTime parses it with the
                                            // current culture's rules.
                                            mediClaimRequest.ReferralIssueDate = Convert.ToDateTime(l_sReferralDate);
                                        }
                                        mediClaimRequest.ReferralPeriodTypeCde = l_sReferralPeriodTypeCode;
                                    }
                                    else
                                    {
                                        mediClaimRequest.ReferralOverrideTypeCde = l_sReferralOverrideTypeCode;
                                    }
                                }
                                else
                                {
                                    mediClaimRequest.ReferralOverrideTypeCde = "N";
                                }

                                // Claim type 4 is the only type that sends the @sCEVRequest value.
                                if (l_iClaimType == 4)
                                {
                                    mediClaimRequest.CevRequestInd = l_sCevRequest;
                                }

                                String l_sPatMedicareCardExpiry = null;
                                String l_sPatMedicarePin = null;
                                String l_sClaimMedicareCardExpiry = null;
                                String l_sClaimMedicarePin = null;

                                List<JObject> l_jaProceduresMedicare = new List<JObject>();
                                // Unlike the combined claim, appointments here must already hold a
                                // procedure array; proc is not converted, so an appointment
                                // without procedure fails the foreach.
                                JArray x_appointment_array = (JArray)jsonCommand.SelectToken("claim.appointment");
                                foreach (var x_appointment in x_appointment_array)
                                {
                                    if ((int)x_appointment["@iAppointmentId"] <= 0)
                                        continue;

                                    JArray x_procedure_array = (JArray)x_appointment["procedure"];
                                    foreach (var x_procedure in x_procedure_array)
                                    {
                                        if ((int)x_procedure["@iProcedureId"] <= 0)
                                            continue;

                                        // Procedures are kept in request order, not sorted by fee,
                                        // and the returned detail lines are matched to them in
                                        // that order.
                                        l_jaProceduresMedicare.Add((JObject)x_procedure);

                                        String l_sItemNumber = (String)x_procedure["@iItemNumber"];
                                        Decimal l_dProcFee = (Decimal)x_procedure["@iFee"] / 100;
                                        Decimal l_dProcContriAmount = 0;    // Amount the patient has agreed to contribute towards the overall cost of the procedure.
                                        // Claim type 2 also sends @iContributionAmount converted
                                        // from cents, and a missing value throws; types 1 and 3,
                                        // and any value with no case here, send the fee unchanged
                                        // with a zero contribution.
                                        switch (l_iClaimType)
                                        {
                                            case 4: //IF GAP CHECK SET FEE TO $0.00
                                                l_dProcFee = 0;
                                                break;
                                            case 3:
                                                break;
                                            case 2:
                                                l_dProcContriAmount = (Decimal)x_procedure["@iContributionAmount"] / 100;
                                                break;
                                            case 1:
                                                break;
                                        }

                                        String itemOverrideCode = null;
                                        // An override code that is missing or an empty string is
                                        // sent as null.
                                        if (x_procedure["@sItemOverrideCode"] != null && !String.IsNullOrEmpty((String)x_procedure["@sItemOverrideCode"]))
                                        {
                                            itemOverrideCode = (String)x_procedure["@sItemOverrideCode"];
                                        }
                                        DateTime l_dtProcDate = (DateTime)x_procedure["@sDate"];
                                        mediClaimRequest.addMediClaimLine(l_sItemNumber, l_dProcFee, l_dtProcDate, itemOverrideCode, l_sClaimMedicareCardExpiry, l_sPatMedicarePin, l_sPatMedicareCardExpiry, l_dProcContriAmount, l_sClaimMedicarePin);
                                    }
                                }

                                // If Medicare Gap transaction then no need to send total
                                if (l_iClaimType == 4)
                                {
                                    mediClaimRequest.TransactionAmount = Decimal.Zero;
                                }
                                else
                                {
                                    // Every type other than 4 sends the request's total fee in
                                    // dollars, e.g. 76.50.
                                    mediClaimRequest.TransactionAmount = l_dTotalFee;
                                }

                                HicapsConnectControl.HicapsConnectControl.MedicareClaimResponse mediClaimResponse = HicapsConnectControlStaticContext.sendMedicareClaimRequest(mediClaimRequest);

                                // AcceptanceTypeCde and AssessmentErrorCde become empty strings
                                // when null, so both keys always hold a string in the reply.
                                jsonResponse = new JObject((
                                        new JProperty("response", new JObject(
                                            new JProperty("@sResponseCode", mediClaimResponse.ResponseCode),
                                            new JProperty("@sResponseText", mediClaimResponse.ResponseText),
                                            new JProperty("claim", new JObject(
                                                new JProperty("@sResponseCode", mediClaimResponse.ResponseCode),
                                                new JProperty("@sResponseText", mediClaimResponse.ResponseText),
                                                new JProperty("@sAcceptanceTypeCode", mediClaimResponse.AcceptanceTypeCde ?? String.Empty),
                                                new JProperty("@sAssessmentErrorCode", mediClaimResponse.AssessmentErrorCde ?? String.Empty)))))));

                                // Four codes get the full detail; there is no "IL" branch here, so
                                // any other code leaves claim with code, text and the two
                                // assessment fields.
                                if (mediClaimResponse.ResponseCode.CompareTo("00") == 0 ||
                                    mediClaimResponse.ResponseCode.CompareTo("09") == 0 ||
                                    mediClaimResponse.ResponseCode.CompareTo("12") == 0 ||
                                    mediClaimResponse.ResponseCode.CompareTo("76") == 0)
                                {
                                    // Provider name and number in the reply are the payee values
                                    // from the request, even when PayeeProviderNum was not sent.
                                    // Merchant, terminal and transaction reference are trimmed
                                    // with null treated as empty, and @sTerminalReference is an
                                    // empty string.
                                    JObject l_joClaim = new JObject(
                                                        new JProperty("@iPracticeId", practiceId),
                                                        new JProperty("@iPatientId", l_iPatientId),
                                                        new JProperty("@iMedicareClaimType", l_iClaimType),
                                                        new JProperty("@sPatientMedicareCardNumber", l_sPatientMedicareCardNumber),
                                                        new JProperty("@sPatientMedicareSubNumerate", l_sPatientMedicareSubNumerate),
                                                        new JProperty("@dtPatientMedicareCardExpiryDate", patientCardExpiresDateStr),
                                                        new JProperty("@sProviderName", l_sPayeeProviderName),
                                                        new JProperty("@sProviderNumber", l_sPayeeProviderNumber),
                                                        new JProperty("@sMerchantId", (mediClaimResponse.MerchantId ?? String.Empty).TrimEnd()),
                                                        new JProperty("@sTerminalId", (mediClaimResponse.TerminalId ?? String.Empty).TrimEnd()),
                                                        new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", mediClaimResponse.TransactionDate)),
                                                        new JProperty("@sTransactionReference", (mediClaimResponse.TransactionId ?? String.Empty).TrimEnd()),
                                                        new JProperty("@sTerminalReference", "")
                                                        );

                                    // Each detail line gives the benefit as the larger of the
                                    // fields at 45-51 and 55-61, blanks counting as 0, so "3850"
                                    // and "4200" give 4200. Characters 51-55, with blank or "0"
                                    // turned into "00", become the procedure's @sResponseCode.
                                    // Lines shorter than 61 characters throw. Procedures beyond
                                    // the last detail line keep no @iBenefit.
                                    int responseMediClaimDetailsIdx = 0;
                                    foreach (var item in l_jaProceduresMedicare)
                                    {
                                        if (responseMediClaimDetailsIdx >= mediClaimResponse.MedicareClaimDetailsStr.Length)
                                            break;

                                        String l_sClaimDetails = mediClaimResponse.MedicareClaimDetailsStr[responseMediClaimDetailsIdx];
                                        String benefitStr = l_sClaimDetails.Substring(45, 6).Trim();
                                        String patientGapStr = l_sClaimDetails.Substring(51, 4).Trim();
                                        String incGapStr = l_sClaimDetails.Substring(55, 6).Trim();
                                        int iBenefit = Math.Max(String.IsNullOrEmpty(benefitStr) ? 0 : Convert.ToInt32(benefitStr), String.IsNullOrEmpty(incGapStr) ? 0 : Convert.ToInt32(incGapStr));
                                        if (patientGapStr.Length == 0 || patientGapStr == "0")
                                        {
                                            patientGapStr = "00";
                                        }
                                        item["@iBenefit"] = iBenefit;
                                        item["@sResponseCode"] = patientGapStr;
                                        responseMediClaimDetailsIdx++;
                                    }
                                    // More detail lines than procedures fails the claim with this
                                    // message; fewer lines than procedures is accepted.
                                    if (responseMediClaimDetailsIdx < mediClaimResponse.MedicareClaimDetailsStr.Length)
                                    {
                                        throw new Exception("The number of procedures does not match the number of returned claim details!");
                                    }

                                    // Sums @iBenefit per valid appointment into @iBenefitAmount;
                                    // unlike the combined claim, no total is compared with the
                                    // terminal's figure here.
                                    foreach (var x_appointment in x_appointment_array)
                                    {
                                        if ((int)x_appointment["@iAppointmentId"] <= 0)
                                            continue;

                                        Int32 l_iBenefitAmountByAppointment = 0;
                                        JArray x_procedures = (JArray)x_appointment["procedure"];
                                        foreach (var x_procedure in x_procedures)
                                        {
                                            if (x_procedure["@iBenefit"] != null)
                                            {
                                                l_iBenefitAmountByAppointment += (Int32)x_procedure["@iBenefit"];
                                            }
                                        }

                                        x_appointment["@iBenefitAmount"] = l_iBenefitAmountByAppointment;
                                    }

                                    // The appointments, now carrying benefits and codes, are
                                    // copied into the reply under appointments.appointment and
                                    // merged into claim.
                                    l_joClaim.Add("appointments", new JObject(new JProperty("appointment", x_appointment_array)));

                                    ((JObject)jsonResponse["response"]["claim"]).Merge(l_joClaim);
                                }
                            }
                            break;

                        case "sendCombinedClaimCancelRequest":
                            {
                                // A cancel is identified by its RRN and amount in cents;
                                // @iPracticeId and @iTransactionId are not sent to the terminal
                                // and are only echoed in the reply.
                                int practiceId = (int)jsonCommand.SelectToken("cancelClaim.@iPracticeId");
                                int l_iTransactionId = (int)jsonCommand.SelectToken("cancelClaim.@iTransactionId");
                                decimal l_dTransactionAmount = ((decimal)jsonCommand.SelectToken("cancelClaim.@iAmount")) / 100;
                                String l_sRRN = (string)jsonCommand.SelectToken("cancelClaim.@sRRN");
                                String l_sProviderNumber = (string)jsonCommand.SelectToken("cancelClaim.@sProviderNumber");

                                HicapsConnectControl.HicapsConnectControl.ClaimCancelRequest claimCancelRequest = new HicapsConnectControl.HicapsConnectControl.ClaimCancelRequest();
                                claimCancelRequest.PrintReceiptOnTerminal = true;
                                claimCancelRequest.ProviderNumberId = l_sProviderNumber;
                                claimCancelRequest.PmsKey = (String)jsonCommand.SelectToken("@sPMSKey");
                                claimCancelRequest.SoftwareVendorName = (String)jsonCommand.SelectToken("@sSoftwareVendorName");
                                claimCancelRequest.ServerUrl = (String)jsonCommand.SelectToken("@sServerURL");

                                claimCancelRequest.TransactionAmount = l_dTransactionAmount;
                                claimCancelRequest.RrnNumber = l_sRRN;

                                HicapsConnectControl.HicapsConnectControl.ClaimCancelResponse claimCancelResponse = HicapsConnectControlStaticContext.sendClaimCancelRequest(claimCancelRequest);

                                jsonResponse = new JObject((
                                        new JProperty("response", new JObject(
                                            new JProperty("@sResponseCode", claimCancelResponse.ResponseCode),
                                            new JProperty("@sResponseText", claimCancelResponse.ResponseText),
                                            new JProperty("claimCancel", new JObject(
                                                new JProperty("@sResponseCode", claimCancelResponse.ResponseCode),
                                                new JProperty("@sResponseText", claimCancelResponse.ResponseText)))))));

                                // Only "00" adds detail. Lines use the same layout as quote
                                // detail, but the item goes under @sItemNo and each row carries
                                // @iProcedureId -111; a row with @iProcedureId 0 always ends the
                                // list. All values stay strings.
                                if (claimCancelResponse.ResponseCode.CompareTo("00") == 0)
                                {
                                    JArray l_jaProcArray = new JArray();
                                    String[] l_saResponseProcs = claimCancelResponse.ClaimDetailsStr;
                                    for (int i = 0; i < l_saResponseProcs.Length; i++)
                                    {
                                        String l_sProc = l_saResponseProcs[i];
                                        l_jaProcArray.Add(new JObject(
                                                            new JProperty("@iProcedureId", -111),
                                                            new JProperty("@sPatientNumber", l_sProc.Substring(0, 2)),
                                                            new JProperty("@sItemNo", l_sProc.Substring(2, 4).Trim()),
                                                            new JProperty("@iToothNumber", l_sProc.Substring(6, 2).Trim()),
                                                            new JProperty("@sDate", l_sProc.Substring(8, 4).Trim()),
                                                            new JProperty("@iFee", l_sProc.Substring(12, 6).Trim()),
                                                            new JProperty("@iBenefit", l_sProc.Substring(18, 6).Trim()),
                                                            new JProperty("@sResponseCode", l_sProc.Substring(24, 2).Trim()))
                                                         );
                                    }
                                    l_jaProcArray.Add(new JObject(new JProperty("@iProcedureId", 0)));

                                    // @sOldRRN is the RRN the caller asked to cancel and @sRRN the
                                    // one in the terminal's answer. Provider, merchant and
                                    // terminal values are passed through without trimming on this
                                    // path.
                                    JObject l_joClaimCancel = new JObject(
                                                          new JProperty("@iPracticeId", practiceId),
                                                          new JProperty("@iTransactionId", l_iTransactionId),
                                                          new JProperty("@dBenefitAmount", claimCancelResponse.BenefitAmount),
                                                          new JProperty("@sPrimaryAccountNumber", claimCancelResponse.PrimaryAccountNumber),
                                                          new JProperty("@sExpiryDate", claimCancelResponse.ExpiryDate),
                                                          new JProperty("@sMembershipId", claimCancelResponse.MembershipId),
                                                          new JProperty("@sRRN", claimCancelResponse.RrnNumber),
                                                          new JProperty("@sOldRRN", l_sRRN),
                                                          new JProperty("@dtResponseTime", claimCancelResponse.ResponseTime.ToShortTimeString()),
                                                          new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", claimCancelResponse.TransactionDate)),
                                                          new JProperty("@sProviderNumber", claimCancelResponse.ProviderNumberId),
                                                          new JProperty("@sProviderName", claimCancelResponse.ProviderName),
                                                          new JProperty("@sMerchantId", claimCancelResponse.MerchantId),
                                                          new JProperty("@sTerminalId", claimCancelResponse.TerminalId),
                                                          new JProperty("procedure", l_jaProcArray)
                                                        );
                                    ((JObject)jsonResponse["response"]["claimCancel"]).Merge(l_joClaimCancel);

                                }
                            }
                            break;
                        case "sendSaleCombined":
                            {
                                // A sale charges @iAmount cents to the merchant named at command
                                // level. Practice, payment type and guarantor ids are not sent to
                                // the terminal; they are only echoed on success.
                                int practiceId = (int)jsonCommand.SelectToken("sale.@iPracticeId");
                                int l_iPaymentTypeId = (int)jsonCommand.SelectToken("sale.@iPaymentTypeId");
                                int l_iGuarantorPersonId = (int)jsonCommand.SelectToken("sale.@iGuarantorPersonId");
                                int l_iTransactionAmount = (int)jsonCommand.SelectToken("sale.@iAmount");
                                decimal transactionAmount = ((decimal)l_iTransactionAmount) / 100;
                                int l_iSurchargeAmount = 0;

                                // Zero or negative amounts are rejected before the terminal is
                                // called, and this message becomes the "-1" reply text.
                                if (transactionAmount <= 0)
                                {
                                    throw new Exception("Transaction amount is <= 0");
                                }

                                HicapsConnectControl.HicapsConnectControl.SaleRequest saleRequest = new HicapsConnectControl.HicapsConnectControl.SaleRequest();
                                saleRequest.PmsKey = (string)jsonCommand.SelectToken("@sPMSKey");
                                saleRequest.SoftwareVendorName = (string)jsonCommand.SelectToken("@sSoftwareVendorName");
                                saleRequest.ServerUrl = (string)jsonCommand.SelectToken("@sServerURL");

                                saleRequest.MerchantId = (string)jsonCommand.SelectToken("@sMerchantId");
                                saleRequest.TransactionAmount = transactionAmount;

                                HicapsConnectControl.HicapsConnectControl.SaleResponse saleResponse = HicapsConnectControlStaticContext.sendSale(saleRequest);

                                jsonResponse = new JObject((
                                        new JProperty("response", new JObject(
                                            new JProperty("@sResponseCode", saleResponse.ResponseCode),
                                            new JProperty("@sResponseText", saleResponse.ResponseText),
                                            new JProperty("sale", new JObject(
                                                new JProperty("@sResponseCode", saleResponse.ResponseCode),
                                                new JProperty("@sResponseText", saleResponse.ResponseText)))))));

                                // On "00" the amounts the terminal reports replace the request's:
                                // TransactionAmount and SurchargeAmount go back to integer cents,
                                // e.g. 125.50 becomes 12550. Convert.ToInt32 rounds to the nearest
                                // value with ties to even, so 0.125 times 100, which is 12.5,
                                // becomes 12.
                                if (saleResponse.ResponseCode.CompareTo("00") == 0)
                                {
                                    l_iTransactionAmount = Convert.ToInt32(saleResponse.TransactionAmount * 100);
                                    l_iSurchargeAmount = Convert.ToInt32(saleResponse.SurchargeAmount * 100);

                                    JObject l_joClaimSale = new JObject(new JProperty("@sResponseCode", saleResponse.ResponseCode),
                                                                        new JProperty("@sResponseText", saleResponse.ResponseText),
                                                                        new JProperty("@iPracticeId", practiceId),
                                                                        new JProperty("@iPaymentTypeId", l_iPaymentTypeId),
                                                                        new JProperty("@iGuarantorPersonId", l_iGuarantorPersonId),
                                                                        new JProperty("@iTransactionAmount", l_iTransactionAmount),
                                                                        new JProperty("@iSurchargeAmount", l_iSurchargeAmount),
                                                                        new JProperty("@sPrimaryAccountNumber", fObfuscateCardNumber(saleResponse.PrimaryAccountNumber)),
                                                                        new JProperty("@sExpiryDate", saleResponse.ExpiryDate),
                                                                        new JProperty("@sRRN", saleResponse.RrnNumber),
                                                                        new JProperty("@sMerchantId", saleResponse.MerchantId),
                                                                        new JProperty("@sTerminalId", saleResponse.TerminalId),
                                                                        new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", saleResponse.TransactionDate)),
                                                                        new JProperty("@sApprovalCode", saleResponse.ApprovalCode),
                                                                        new JProperty("@sAuthResponseCode", saleResponse.AuthResponseCode),
                                                                        new JProperty("@dtResponseTime", saleResponse.ResponseTime.ToShortTimeString()),
                                                                        new JProperty("@sInvoiceNumber", saleResponse.InvoiceNumber)
                                                                        );

                                    // Appointments from the request are echoed back as given;
                                    // nothing is matched to them or computed for them.
                                    JArray x_appointment_array = (JArray)jsonCommand.SelectToken("sale.appointment");
                                    l_joClaimSale["appointments"] = new JObject(new JProperty("appointment", x_appointment_array));

                                    jsonResponse["response"]["sale"] = l_joClaimSale;
                                }
                            }
                            break;
                        case "sendRefundCombined":
                            {
                                // A refund sends only the amount and the merchant. The original
                                // @sRRN is not passed to the terminal; it appears only as @sOldRRN
                                // in the reply.
                                int transactionId = (int)jsonCommand.SelectToken("refund.@iTransactionId");
                                int practiceId = (int)jsonCommand.SelectToken("refund.@iPracticeId");
                                decimal refundTransactionAmount = ((decimal)jsonCommand.SelectToken("refund.@iAmount")) / 100;
                                string refundRRN = (String)jsonCommand.SelectToken("refund.@sRRN");

                                // Zero or negative amounts are rejected before the terminal is
                                // called; the caller sees this message with code "-1".
                                if (refundTransactionAmount <= 0)
                                {
                                    throw new Exception("Transaction amount is zero");
                                }

                                HicapsConnectControl.HicapsConnectControl.RefundRequest l_oRefundRequest = new HicapsConnectControl.HicapsConnectControl.RefundRequest();
                                l_oRefundRequest.PmsKey = (string)jsonCommand.SelectToken("@sPMSKey");
                                l_oRefundRequest.SoftwareVendorName = (string)jsonCommand.SelectToken("@sSoftwareVendorName");
                                l_oRefundRequest.ServerUrl = (string)jsonCommand.SelectToken("@sServerURL");

                                l_oRefundRequest.MerchantId = (string)jsonCommand.SelectToken("@sMerchantId");
                                l_oRefundRequest.TransactionAmount = refundTransactionAmount;

                                HicapsConnectControl.HicapsConnectControl.RefundResponse l_oRefundResponse = HicapsConnectControlStaticContext.sendRefund(l_oRefundRequest);

                                jsonResponse = new JObject((
                                        new JProperty("response", new JObject(
                                            new JProperty("@sResponseCode", l_oRefundResponse.ResponseCode),
                                            new JProperty("@sResponseText", l_oRefundResponse.ResponseText),
                                            new JProperty("refund", new JObject(
                                                new JProperty("@sResponseCode", l_oRefundResponse.ResponseCode),
                                                new JProperty("@sResponseText", l_oRefundResponse.ResponseText)))))));

                                if (l_oRefundResponse.ResponseCode.CompareTo("00") == 0)
                                {
                                    JObject l_joClaimRefund = new JObject(new JProperty("@sResponseCode", l_oRefundResponse.ResponseCode),
                                                                        new JProperty("@sResponseText", l_oRefundResponse.ResponseText),
                                                                        new JProperty("@iPracticeId", practiceId),
                                                                        new JProperty("@iTransactionId", transactionId),
                                                                        new JProperty("@sOldRRN", refundRRN),
                                                                        new JProperty("@iTransactionAmount", Convert.ToInt32(Math.Abs(l_oRefundResponse.TransactionAmount) * 100)),
                                                                        new JProperty("@iSurchargeAmount", Convert.ToInt32(Math.Abs(l_oRefundResponse.SurchargeAmount) * 100)),
                                                                        new JProperty("@sPrimaryAccountNumber", fObfuscateCardNumber(l_oRefundResponse.PrimaryAccountNumber)),
                                                                        new JProperty("@sExpiryDate", l_oRefundResponse.ExpiryDate),
                                                                        new JProperty("@sRRN", l_oRefundResponse.RrnNumber),
                                                                        new JProperty("@sMerchantId", l_oRefundResponse.MerchantId),
                                                                        new JProperty("@sTerminalId", l_oRefundResponse.TerminalId),
                                                                        new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", l_oRefundResponse.TransactionDate)),
                                                                        new JProperty("@sApprovalCode", l_oRefundResponse.ApprovalCode),
                                                                        new JProperty("@sAuthResponseCode", l_oRefundResponse.AuthResponseCode),
                                                                        new JProperty("@dtResponseTime", l_oRefundResponse.ResponseTime.ToShortTimeString()),
                                                                        new JProperty("@sInvoiceNumber", l_oRefundResponse.InvoiceNumber)
                                                                        );

                                    // Replaces the refund object built above, so code and text are
                                    // repeated inside it.
                                    jsonResponse["response"]["refund"] = l_joClaimRefund;
                                }
                            }
                            break;

                        case "transferDeposit":
                            {
                                // A deposit transfer is charged through the same sendSale call as
                                // a sale. Its reply has no sale sub-object: response holds only
                                // code and text, and a deposit object is added on "00", without an
                                // invoice number.
                                int practiceId = (int)jsonCommand.SelectToken("deposit.@iPracticeId");
                                int patientId = (int)jsonCommand.SelectToken("deposit.@iPatientId");
                                int depositId = (int)jsonCommand.SelectToken("deposit.@iDepositId");
                                int paymentTypeId = (int)jsonCommand.SelectToken("deposit.@iPaymentTypeId");
                                decimal transferAmount = ((decimal)jsonCommand.SelectToken("deposit.@iAmount")) / 100;

                                // Zero or negative amounts are rejected before the terminal is
                                // called.
                                if (transferAmount <= 0)
                                {
                                    throw new Exception("Transaction amount is <= 0");
                                }

                                HicapsConnectControl.HicapsConnectControl.SaleRequest saleRequest = new HicapsConnectControl.HicapsConnectControl.SaleRequest();
                                saleRequest.PmsKey = (string)jsonCommand.SelectToken("@sPMSKey");
                                saleRequest.SoftwareVendorName = (string)jsonCommand.SelectToken("@sSoftwareVendorName");
                                saleRequest.ServerUrl = (string)jsonCommand.SelectToken("@sServerURL");

                                saleRequest.MerchantId = (string)jsonCommand.SelectToken("@sMerchantId");
                                saleRequest.TransactionAmount = transferAmount;

                                HicapsConnectControl.HicapsConnectControl.SaleResponse saleResponse = HicapsConnectControlStaticContext.sendSale(saleRequest);

                                jsonResponse = new JObject(new JProperty("response",
                                                                           new JObject(new JProperty("@sResponseCode", saleResponse.ResponseCode),
                                                                                       new JProperty("@sResponseText", saleResponse.ResponseText))
                                                                    )
                                                            );

                                if (saleResponse.ResponseCode.CompareTo("00") == 0)
                                {
                                    JObject l_joDepositSale = new JObject(new JProperty("@iPracticeId", practiceId),
                                                                        new JProperty("@iPatientId", patientId),
                                                                        new JProperty("@iDepositId", depositId),
                                                                        new JProperty("@iPaymentTypeId", paymentTypeId),
                                                                        new JProperty("@iTransactionAmount", Convert.ToInt32(saleResponse.TransactionAmount * 100)),
                                                                        new JProperty("@iSurchargeAmount", Convert.ToInt32(saleResponse.SurchargeAmount * 100)),
                                                                        new JProperty("@sPrimaryAccountNumber", fObfuscateCardNumber(saleResponse.PrimaryAccountNumber)),
                                                                        new JProperty("@sExpiryDate", saleResponse.ExpiryDate),
                                                                        new JProperty("@sRRN", saleResponse.RrnNumber),
                                                                        new JProperty("@sMerchantId", saleResponse.MerchantId),
                                                                        new JProperty("@sTerminalId", saleResponse.TerminalId),
                                                                        new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", saleResponse.TransactionDate)),
                                                                        new JProperty("@sApprovalCode", saleResponse.ApprovalCode),
                                                                        new JProperty("@sAuthResponseCode", saleResponse.AuthResponseCode),
                                                                        new JProperty("@dtResponseTime", saleResponse.ResponseTime.ToShortTimeString())
                                                                        );

                                    jsonResponse["response"]["deposit"] = l_joDepositSale;
                                }
                            }
                            break;
                        case "refundDeposit":
                            {
                                // Deposit refunds reuse the refund request and the same sign
                                // handling as sendRefundCombined; the deposit and transaction ids
                                // are only echoed. Response holds only code and text unless the
                                // code is "00".
                                int practiceId = (int)jsonCommand.SelectToken("refund.@iPracticeId");
                                int patientId = (int)jsonCommand.SelectToken("refund.@iPatientId");
                                int depositId = (int)jsonCommand.SelectToken("refund.@iDepositId");
                                int transactionId = (int)jsonCommand.SelectToken("refund.@iTransactionId");
                                decimal refundTransactionAmount = ((decimal)jsonCommand.SelectToken("refund.@iAmount")) / 100;

                                // Zero or negative amounts are rejected before the terminal is
                                // called.
                                if (refundTransactionAmount <= 0)
                                {
                                    throw new Exception("Transaction amount is <= 0");
                                }

                                HicapsConnectControl.HicapsConnectControl.RefundRequest l_oRefundRequest = new HicapsConnectControl.HicapsConnectControl.RefundRequest();
                                l_oRefundRequest.PmsKey = (string)jsonCommand.SelectToken("@sPMSKey");
                                l_oRefundRequest.SoftwareVendorName = (string)jsonCommand.SelectToken("@sSoftwareVendorName");
                                l_oRefundRequest.ServerUrl = (string)jsonCommand.SelectToken("@sServerURL");

                                l_oRefundRequest.MerchantId = (string)jsonCommand.SelectToken("@sMerchantId");
                                l_oRefundRequest.TransactionAmount = refundTransactionAmount;

                                HicapsConnectControl.HicapsConnectControl.RefundResponse l_oRefundResponse = HicapsConnectControlStaticContext.sendRefund(l_oRefundRequest);

                                jsonResponse = new JObject((
                                        new JProperty("response", new JObject(
                                            new JProperty("@sResponseCode", l_oRefundResponse.ResponseCode),
                                            new JProperty("@sResponseText", l_oRefundResponse.ResponseText)))));

                                if (l_oRefundResponse.ResponseCode.CompareTo("00") == 0)
                                {
                                    JObject l_joRefundDeposit = new JObject(new JProperty("@iPracticeId", practiceId),
                                                                            new JProperty("@iPatientId", patientId),
                                                                            new JProperty("@iDepositId", depositId),
                                                                            new JProperty("@iTransactionId", transactionId),
                                                                            new JProperty("@iTransactionAmount", Convert.ToInt32(Math.Abs(l_oRefundResponse.TransactionAmount) * 100)),
                                                                            new JProperty("@iSurchargeAmount", Convert.ToInt32(Math.Abs(l_oRefundResponse.SurchargeAmount) * 100)),
                                                                            new JProperty("@sPrimaryAccountNumber", fObfuscateCardNumber(l_oRefundResponse.PrimaryAccountNumber)),
                                                                            new JProperty("@sExpiryDate", l_oRefundResponse.ExpiryDate),
                                                                            new JProperty("@sRRN", l_oRefundResponse.RrnNumber),
                                                                            new JProperty("@sMerchantId", l_oRefundResponse.MerchantId),
                                                                            new JProperty("@sTerminalId", l_oRefundResponse.TerminalId),
                                                                            new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", l_oRefundResponse.TransactionDate)),
                                                                            new JProperty("@sApprovalCode", l_oRefundResponse.ApprovalCode),
                                                                            new JProperty("@sAuthResponseCode", l_oRefundResponse.AuthResponseCode),
                                                                            new JProperty("@dtResponseTime", l_oRefundResponse.ResponseTime.ToShortTimeString()),
                                                                            new JProperty("@sInvoiceNumber", l_oRefundResponse.InvoiceNumber)
                                                                        );

                                    jsonResponse["response"]["refund"] = l_joRefundDeposit;
                                }
                            }
                            break;
                        case "sendEFTPOSReport":
                            {
                                // Lists one merchant's terminal transactions. On "00" the four
                                // typed lists are flattened into one array in the order sales,
                                // refunds, sales with cashout, cashouts, each row marked by
                                // @sType.
                                HicapsConnectControl.HicapsConnectControl.EftposTransListingRequest eftposTransListingRequest = new HicapsConnectControl.HicapsConnectControl.EftposTransListingRequest();
                                eftposTransListingRequest.PmsKey = (string)jsonCommand.SelectToken("@sPMSKey");
                                eftposTransListingRequest.SoftwareVendorName = (string)jsonCommand.SelectToken("@sSoftwareVendorName");
                                eftposTransListingRequest.ServerUrl = (string)jsonCommand.SelectToken("@sServerURL");

                                eftposTransListingRequest.MerchantId = (string)jsonCommand.SelectToken("@sMerchantId");

                                HicapsConnectControl.HicapsConnectControl.EftposTransListingResponse eftposTransListingResponse = HicapsConnectControlStaticContext.sendEftposTransListing(eftposTransListingRequest);

                                jsonResponse = new JObject((
                                        new JProperty("response", new JObject(
                                            new JProperty("@sResponseCode", eftposTransListingResponse.ResponseCode),
                                            new JProperty("@sResponseText", eftposTransListingResponse.ResponseText),
                                            new JProperty("report", new JObject(
                                                new JProperty("@sResponseCode", eftposTransListingResponse.ResponseCode),
                                                new JProperty("@sResponseText", eftposTransListingResponse.ResponseText)))))));

                                if (eftposTransListingResponse.ResponseCode.CompareTo("00") == 0)
                                {
                                    JArray l_joTransactionList = new JArray();
                                    foreach (HicapsConnectControl.HicapsConnectControl.SaleResponse transaction in eftposTransListingResponse.SaleTransactionList)
                                    {
                                        // Sale rows keep their amounts as decimals and put the
                                        // string "0" as the cashout amount.
                                        l_joTransactionList.Add(new JObject(new JProperty("@sType", "Sale"),
                                                                        new JProperty("@dTransactionAmount", transaction.TransactionAmount),
                                                                        new JProperty("@dSurchargeAmount", transaction.SurchargeAmount),
                                                                        new JProperty("@dCashoutAmount", "0"),
                                                                        new JProperty("@sPrimaryAccountNumber", fObfuscateCardNumber(transaction.PrimaryAccountNumber)),
                                                                        new JProperty("@sExpiryDate", transaction.ExpiryDate),
                                                                        new JProperty("@sRRN", transaction.RrnNumber),
                                                                        new JProperty("@sApprovalCode", transaction.ApprovalCode),
                                                                        new JProperty("@sAuthResponseCode", transaction.AuthResponseCode),
                                                                        new JProperty("@dtResponseTime", transaction.ResponseTime.ToShortTimeString()),
                                                                        new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", transaction.TransactionDate)),
                                                                        new JProperty("@sMerchantId", transaction.MerchantId),
                                                                        new JProperty("@sTerminalId", transaction.TerminalId),
                                                                        new JProperty("@sInvoiceNumber", transaction.InvoiceNumber)
                                                                        )
                                                            );
                                    }

                                    foreach (HicapsConnectControl.HicapsConnectControl.RefundResponse transaction in eftposTransListingResponse.RefundTransactionList)
                                    {
                                        // Refund amounts are negated by string concatenation, so
                                        // they appear as strings such as "-45.5" rather than as
                                        // numbers like the sale rows.
                                        l_joTransactionList.Add(new JObject(new JProperty("@sType", "Refund"),
                                                                        new JProperty("@dTransactionAmount", "-" + transaction.TransactionAmount),
                                                                        new JProperty("@dSurchargeAmount", "-" + transaction.SurchargeAmount),
                                                                        new JProperty("@dCashoutAmount", "0"),
                                                                        new JProperty("@sPrimaryAccountNumber", fObfuscateCardNumber(transaction.PrimaryAccountNumber)),
                                                                        new JProperty("@sExpiryDate", transaction.ExpiryDate),
                                                                        new JProperty("@sRRN", transaction.RrnNumber),
                                                                        new JProperty("@sApprovalCode", transaction.ApprovalCode),
                                                                        new JProperty("@sAuthResponseCode", transaction.AuthResponseCode),
                                                                        new JProperty("@dtResponseTime", transaction.ResponseTime.ToShortTimeString()),
                                                                        new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", transaction.TransactionDate)),
                                                                        new JProperty("@sMerchantId", transaction.MerchantId),
                                                                        new JProperty("@sTerminalId", transaction.TerminalId),
                                                                        new JProperty("@sInvoiceNumber", transaction.InvoiceNumber)
                                                                        )
                                                            );
                                    }

                                    foreach (HicapsConnectControl.HicapsConnectControl.SaleCashoutResponse transaction in eftposTransListingResponse.SaleCashoutTransactionList)
                                    {
                                        l_joTransactionList.Add(new JObject(new JProperty("@sType", "Sale+Cashout"),
                                                                        new JProperty("@dTransactionAmount", transaction.TransactionAmount),
                                                                        new JProperty("@dSurchargeAmount", transaction.SurchargeAmount),
                                                                        new JProperty("@dCashoutAmount", transaction.CashoutAmount),
                                                                        new JProperty("@sPrimaryAccountNumber", fObfuscateCardNumber(transaction.PrimaryAccountNumber)),
                                                                        new JProperty("@sExpiryDate", transaction.ExpiryDate),
                                                                        new JProperty("@sRRN", transaction.RrnNumber),
                                                                        new JProperty("@sApprovalCode", transaction.ApprovalCode),
                                                                        new JProperty("@sAuthResponseCode", transaction.AuthResponseCode),
                                                                        new JProperty("@dtResponseTime", transaction.ResponseTime.ToShortTimeString()),
                                                                        new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", transaction.TransactionDate)),
                                                                        new JProperty("@sMerchantId", transaction.MerchantId),
                                                                        new JProperty("@sTerminalId", transaction.TerminalId),
                                                                        new JProperty("@sInvoiceNumber", transaction.InvoiceNumber)
                                                                        )
                                                            );
                                    }

                                    // Cashout rows report the cashout amount, negated as text, as
                                    // their transaction amount and negate the surcharge the same
                                    // way; @dCashoutAmount keeps the positive value.
                                    foreach (HicapsConnectControl.HicapsConnectControl.CashoutResponse transaction in eftposTransListingResponse.CashoutTransactionList)
                                    {
                                        l_joTransactionList.Add(new JObject(new JProperty("@sType", "Cashout"),
                                                                        new JProperty("@dTransactionAmount", "-" + transaction.CashoutAmount),
                                                                        new JProperty("@dSurchargeAmount", "-" + transaction.SurchargeAmount),
                                                                        new JProperty("@dCashoutAmount", transaction.CashoutAmount),
                                                                        new JProperty("@sPrimaryAccountNumber", fObfuscateCardNumber(transaction.PrimaryAccountNumber)),
                                                                        new JProperty("@sExpiryDate", transaction.ExpiryDate),
                                                                        new JProperty("@sRRN", transaction.RrnNumber),
                                                                        new JProperty("@sApprovalCode", transaction.ApprovalCode),
                                                                        new JProperty("@sAuthResponseCode", transaction.AuthResponseCode),
                                                                        new JProperty("@dtResponseTime", transaction.ResponseTime.ToShortTimeString()),
                                                                        new JProperty("@dtTransactionDate", String.Format("{0:yyyy-MM-dd HH:mm:ss}", transaction.TransactionDate)),
                                                                        new JProperty("@sMerchantId", transaction.MerchantId),
                                                                        new JProperty("@sTerminalId", transaction.TerminalId),
                                                                        new JProperty("@sInvoiceNumber", transaction.InvoiceNumber)
                                                                        )
                                                            );
                                    }

                                    // The array becomes report.transaction; with all four lists
                                    // empty it is an empty array, since no placeholder is added
                                    // here.
                                    jsonResponse["response"]["report"]["transaction"] = l_joTransactionList;
                                }
                            }
                            break;
                        case "sendHICAPSTotalsReport":
                            {
                                // Requests totals for the provider given in
                                // report.@sProviderNumber. On "00" each fixed-width line yields
                                // two shapes: a nested provider list whose entries carry fund
                                // arrays, and a flat list where each provider row is followed by
                                // one row per fund.
                                HicapsConnectControl.HicapsConnectControl.HicapsTotalsRequest hicapsTotalsRequest = new HicapsConnectControl.HicapsConnectControl.HicapsTotalsRequest();
                                hicapsTotalsRequest.PmsKey = (string)jsonCommand.SelectToken("@sPMSKey");
                                hicapsTotalsRequest.SoftwareVendorName = (string)jsonCommand.SelectToken("@sSoftwareVendorName");
                                hicapsTotalsRequest.ServerUrl = (string)jsonCommand.SelectToken("@sServerURL");

                                hicapsTotalsRequest.ProviderNumberId = (string)jsonCommand.SelectToken("report.@sProviderNumber");

                                HicapsConnectControl.HicapsConnectControl.HicapsTotalsResponse hicapsTotalsResponse = HicapsConnectControlStaticContext.sendHicapsTotals(hicapsTotalsRequest);

                                jsonResponse = new JObject((
                                        new JProperty("response", new JObject(
                                            new JProperty("@sResponseCode", hicapsTotalsResponse.ResponseCode),
                                            new JProperty("@sResponseText", hicapsTotalsResponse.ResponseText),
                                            new JProperty("report", new JObject(
                                                new JProperty("@sResponseCode", hicapsTotalsResponse.ResponseCode),
                                                new JProperty("@sResponseText", hicapsTotalsResponse.ResponseText)))))));

                                if (hicapsTotalsResponse.ResponseCode.CompareTo("00") == 0)
                                {
                                    JArray l_joReports = new JArray();
                                    JArray l_joFullReports = new JArray();
                                    String[] l_saHicapsTotalsListDetails = hicapsTotalsResponse.HicapsTotalsListDetailsStr;
                                    for (int i = 0; i < l_saHicapsTotalsListDetails.Length; i++)
                                    {
                                        String l_sTransaction = l_saHicapsTotalsListDetails[i];
                                        // Null lines are skipped. Lines under 124 characters are
                                        // skipped as well, without any error, because the fund
                                        // blocks start at 124; characters 111-124 are never read.
                                        if (l_sTransaction == null) { continue; }

                                        if (l_sTransaction.Length >= 124)
                                        {
                                            // Header layout: 0-40 merchant name, 40-46 report
                                            // date, 46-50 report time, 50-58 merchant id, 58-66
                                            // terminal id, 66-74 provider number, 74-89 provider
                                            // name, 89-95 date, 95-107 amount, 107-111 count.
                                            // Dates and amount stay strings, and
                                            // @sProviderNameNumber joins name and number, e.g.
                                            // "NAME (12345)".
                                            String providerNumber = l_sTransaction.Substring(66, 8).TrimEnd();
                                            String providerName = l_sTransaction.Substring(74, 15).TrimEnd();
                                            l_joReports.Add(new JObject(
                                                new JProperty("@sMerchantName", l_sTransaction.Substring(0, 40).TrimEnd()),
                                                new JProperty("@sReportDate", l_sTransaction.Substring(40, 6)),
                                                new JProperty("@sReportTime", l_sTransaction.Substring(46, 4)),
                                                new JProperty("@sMerchantId", l_sTransaction.Substring(50, 8).TrimEnd()),
                                                new JProperty("@sTerminalId", l_sTransaction.Substring(58, 8).TrimEnd()),
                                                new JProperty("@sProviderNumber", providerNumber),
                                                new JProperty("@sProviderName", providerName),
                                                new JProperty("@sProviderNameNumber", providerName + " (" + providerNumber + ")"),
                                                new JProperty("@sDate", l_sTransaction.Substring(89, 6)),
                                                new JProperty("@dAmount", l_sTransaction.Substring(95, 12).TrimEnd()),
                                                new JProperty("@iTransactionsCount", l_sTransaction.Substring(107, 4).TrimEnd())
                                            ));
                                            // The flat provider row has empty fund fields so every
                                            // flat row carries the same keys.
                                            l_joFullReports.Add(new JObject(
                                                new JProperty("@sProviderNumber", providerNumber),
                                                new JProperty("@sProviderName", providerName),
                                                new JProperty("@sProviderNameNumber", providerName + " (" + providerNumber + ")"),
                                                new JProperty("@sDate", l_sTransaction.Substring(89, 6)),
                                                new JProperty("@dAmount", l_sTransaction.Substring(95, 12).TrimEnd()),
                                                new JProperty("@iTransactionsCount", l_sTransaction.Substring(107, 4).TrimEnd()),
                                                new JProperty("@sFundName", ""),
                                                new JProperty("@dFundAmount", ""),
                                                new JProperty("@iFundTransactionsCount", "")
                                            ));
                                            // Funds follow in 32-character blocks: 12 for the
                                            // name, 12 for the amount, 4 for the count, then 4
                                            // skipped. A block is read only while 31 characters
                                            // remain from its start, so a 188-character line
                                            // yields blocks at 124 and 156, while a 186-character
                                            // line yields only the one at 124. A blank or
                                            // non-numeric amount or count throws and fails the
                                            // whole report.
                                            int fund_idx = 124;
                                            while (!(fund_idx + 31 > l_sTransaction.Length))
                                            {
                                                string fundName = l_sTransaction.Substring(fund_idx, 12).TrimEnd();
                                                fund_idx += 12;
                                                decimal fundAmount = Convert.ToDecimal(l_sTransaction.Substring(fund_idx, 12).TrimEnd());
                                                fund_idx += 12;
                                                int fundTransactionsCount = Convert.ToInt32(l_sTransaction.Substring(fund_idx, 4).TrimEnd());
                                                fund_idx += 4;
                                                fund_idx += 4;
                                                // Last is the provider row just added for this line,
                                                // so funds attach to their own provider. The fund
                                                // array is created on the first fund only, so
                                                // providers without funds have no fund key.
                                                if (l_joReports.Last["fund"] == null) l_joReports.Last["fund"] = new JArray();
                                                ((JArray)l_joReports.Last["fund"]).Add(new JObject(
                                                    new JProperty("@sFundName", fundName),
                                                    new JProperty("@dFundAmount", fundAmount),
                                                    new JProperty("@iFundTransactionsCount", fundTransactionsCount)
                                                ));
                                                // The flat fund row has blank provider fields and
                                                // zero amount and count, and sits right after its
                                                // provider row, so the order alone carries the
                                                // grouping.
                                                l_joFullReports.Add(new JObject(
                                                    new JProperty("@sProviderNumber", ""),
                                                    new JProperty("@sProviderName", ""),
                                                    new JProperty("@sProviderNameNumber", ""),
                                                    new JProperty("@sDate", ""),
                                                    new JProperty("@dAmount", 0),
                                                    new JProperty("@iTransactionsCount", 0),
                                                    new JProperty("@sFundName", fundName),
                                                    new JProperty("@dFundAmount", fundAmount),
                                                    new JProperty("@iFundTransactionsCount", fundTransactionsCount)
                                                ));
                                            }
                                        }

                                    }

                                    ((JObject)jsonResponse["response"]["report"]).Add("provider", l_joReports);
                                    ((JObject)jsonResponse["response"]).Add("flatReport", new JObject(new JProperty("fullProvider", l_joFullReports)));
                                }
                            }
                            break;
                        default:
                            {
                                // Unknown names throw inside the locked delegate and come back as
                                // a "-1" reply naming the command.
                                throw new Exception("Unknown command (" + l_sCommand + ") received!");
                            }
                    }
                });

            }
            catch (TimeoutException e) // Transaction timed out where we are unable to obtain a transaction lock i.e. the machine is busy.
            {
                // Logs the timeout and replies with a fixed retry message rather than the
                // exception text.
                CTorvovelLogger.WriteLog(e);
                jsonResponse = new JObject(new JProperty("response", new JObject(new JProperty("@sResponseCode", "-1"), new JProperty("@sResponseText", "Unable to connect to terminal, will retry again."))));
            }
            catch (Exception e)
            {
                // Any other failure, such as a parse error, a failed cast, a Substring past a
                // line's end or one of the explicit checks, is logged and its message sent as
                // @sResponseText with code "-1".
                CTorvovelLogger.WriteLog(e);
                jsonResponse = new JObject(new JProperty("response", new JObject(new JProperty("@sResponseCode", "-1"), new JProperty("@sResponseText", e.Message))));
            }

            // Only the monitorping path reaches here with jsonResponse still null; its version
            // text is sent as plain text rather than JSON, and only a fixed note is logged in
            // place of the reply.
            if (jsonResponse == null && simpleString.Contains("SeldevoWS v. "))
            {
                CTorvovelLogger.WriteLog("Seldevo monitor ping!");
                m_socket.Send(simpleString);
                return;
            }

            // Every other reply is serialised as compact single-line JSON, written to the log in
            // full and then sent on the connection.
            string Response = jsonResponse.ToString(Formatting.None);
            CTorvovelLogger.WriteLog(Response);
            m_socket.Send(Response);
        }
    }
}
