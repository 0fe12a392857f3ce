/*
 * Wraps one shared HicapsConnectControl instance in static calls that list terminals, send a
 * terminal test, request the provider list and turn both responses into display text. Both parse
 * methods write a ResponseCode/ResponseText header and add details only when the trimmed text is
 * not "Transaction Timed Out". NumberOfAvailableTerminals reuses TerminalTest to count terminals
 * that answer with code 00.
 */
using HicapsConnectControl;
using System;
using System.Linq;
using System.Text;

namespace WelvoTra.Utils
{
    internal class HicapsInteractionHandler
    {

        /// <summary>
        /// Created once, when the class is first used, and shared by every method, so all requests
        /// go through the same control.
        /// </summary>
        private static HicapsConnectControl.HicapsConnectControl _hc = new HicapsConnectControl.HicapsConnectControl();
        private const string PmsKey = "YOUR_PMS_KEY";

        public static string[] GetTerminalsList()
        {
            return _hc.getTerminalList();
        }

        public static HicapsConnectControl.HicapsConnectControl.TerminalTestResponse TerminalTest(string terminal)
        {
            // Turns the control's status window off before every test request.
            _hc.DisplayStatusWindow(false);
            return _hc.sendTerminalTest(terminal);
        }

        public static string GetAllProvidersList(string terminal)
        {
            // The terminal name is passed as ServerUrl, together with the fixed PmsKey.
            HicapsConnectControl.HicapsConnectControl.AllProviderListRequest allProviderListRequest = new HicapsConnectControl.HicapsConnectControl.AllProviderListRequest
            { ServerUrl = terminal, PmsKey = PmsKey };
            HicapsConnectControl.HicapsConnectControl.AllProviderListResponse response = _hc.sendAllProviderList(allProviderListRequest);
            return parse(response);
        }

        public static string parseTerminalTest(HicapsConnectControl.HicapsConnectControl.TerminalTestResponse response)
        {
            // Null fields become empty strings and all text fields are trimmed, so a code of " 00
            // " prints as "ResponseCode = 00".
            StringBuilder testResponseAggregator = new StringBuilder() 
                .AppendFormat("ResponseCode = {0}\r\n", 
                (response.ResponseCode ?? String.Empty).Trim())
                .AppendFormat("ResponseText = {0}\r\n\r\n", 
                (response.ResponseText ?? String.Empty).Trim());

             // For a timed-out reply only the header is returned. The comparison trims the text
             // and ignores case.
             if (!(response.ResponseText ?? String.Empty).Trim().Equals("Transaction Timed Out", StringComparison.InvariantCultureIgnoreCase)) {
                   testResponseAggregator
                    .AppendFormat("Merchant Id = {0}\r\n", 
                    (response.MerchantId ?? String.Empty).Trim())
                    .AppendFormat("Terminal Id = {0}\r\n", 
                    (response.TerminalId ?? String.Empty).Trim())
                    .AppendFormat("Transaction Date = {0}\r\n", response.TransactionDate)
                    .AppendFormat("Response Time = {0}\r\n", response.ResponseTime);
               }
           

            return testResponseAggregator.ToString();
        }

        public static string parse(HicapsConnectControl.HicapsConnectControl.AllProviderListResponse response)
        {
            StringBuilder allProvideListResponseAggregator = new StringBuilder()
                .AppendFormat("ResponseCode = {0}\r\n",
                (response.ResponseCode ?? String.Empty).Trim())
                .AppendFormat("ResponseText = {0}\r\n\r\n",
                (response.ResponseText ?? String.Empty).Trim());

            if (!(response.ResponseText ?? String.Empty).Trim().Equals("Transaction Timed Out", StringComparison.InvariantCultureIgnoreCase))
            {
                // Each entry is read at fixed positions: the last two characters give the entry
                // number, characters 22 to 30 the provider number and 31 to 45 the name. An entry
                // shorter than 46 characters makes Substring throw.
                foreach (var details in response.ProviderListDetailsStr)
                {
                    allProvideListResponseAggregator.
                   AppendFormat("No {0} = ", details.Substring(details.Length-2, 2).Trim()).
                   AppendFormat("Provider Number = {0} ", details.Substring(22, 9).Trim()).
                   AppendFormat("Provider Name = {0}", details.Substring(31, 15).Trim()).
                   Append(Environment.NewLine);
                }
            }

            return allProvideListResponseAggregator.ToString();
        }


        /// <summary>
        /// Tests every listed terminal in turn and counts those whose trimmed ResponseCode is "00".
        /// A null code counts as a failure, and an empty array returns 0 without contacting any
        /// terminal. For two terminals answering "00" and "05", the result is 1.
        /// </summary>
        public static int NumberOfAvailableTerminals(string[] listOfAvailableTerminals) {
            int successfullyResponsedTerminals = 0;
            if (listOfAvailableTerminals.Length == 0)
            {
                return 0;
            }
            else {
                foreach (var terminal in listOfAvailableTerminals) {
                    if ((TerminalTest(terminal).ResponseCode ?? String.Empty).Trim() == "00")
                    {
                        successfullyResponsedTerminals += 1;
                    } else
                    {
                        continue;
                    }
                }
            }

            return successfullyResponsedTerminals;
        }

    }
}
