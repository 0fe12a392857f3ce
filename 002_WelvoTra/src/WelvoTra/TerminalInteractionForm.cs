using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using HicapsConnectControl;
using WelvoTra.Utils;

namespace WelvoTra
{

    /// <summary>
    /// Provides in-place interaction with the Hicaps driver: lists the available terminals, sends a terminal test
    /// to the selected terminal and requests the list of all providers available through it.
    /// </summary>
    public partial class TerminalInteractionForm : Form
    {
        public TerminalInteractionForm()
        {
            InitializeComponent();
        }

        private void ListOfAllTerminals_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds the list from scratch on every refresh, so any earlier selection is lost and
        /// the test and provider buttons need a new pick.
        /// </summary>
        private void RefreshButton_Click(object sender, EventArgs e)
        {
            ListOfAllTerminals.Items.Clear();
            string[] terminalsList = HicapsInteractionHandler.GetTerminalsList();
            foreach (var item in terminalsList)
            {
                // Entries are trimmed here, so the trimmed name is the one later passed back to
                // the terminal test and provider requests.
                ListOfAllTerminals.Items.Add(item.Trim());
            }
        }

        private void TerminalDialogWindow_TextChanged(object sender, EventArgs e)
        {

        }

        private void TerminalTestButton_Click(object sender, EventArgs e)
        {
           // Both actions need a selected terminal, and without one the user only sees a message
           // box.
           if (ListOfAllTerminals.SelectedItem == null)
            {
                MessageBox.Show("No Terminal Selected");
            } else
            {
                    try
                    {
                        // This text is replaced by the parsed response, or by the timeout's message.
                        TerminalDialogWindow.Text = "Sending TerminalTest request to " + ListOfAllTerminals.SelectedItem.ToString();
                        HicapsConnectControl.HicapsConnectControl.TerminalTestResponse testResponse = HicapsInteractionHandler.TerminalTest(ListOfAllTerminals.SelectedItem.ToString());
                        TerminalDialogWindow.Text = HicapsInteractionHandler.parseTerminalTest(testResponse);
                    }
                    catch (System.TimeoutException ex)
                    {
                        TerminalDialogWindow.Text = ex.Message;
                    }
            }
        }

        private void AvailableTerminalsLabel_Click(object sender, EventArgs e)
        {

        }

        private void ListOfAllProvidersGetterButton_Click(object sender, EventArgs e)
        {
            if (ListOfAllTerminals.SelectedItem == null)
            {
                MessageBox.Show("No Terminal Selected");
            }
            else
            {
                try
                {
                    // Clearing first means a timeout caught below shows its message rather than an
                    // earlier result.
                    TerminalDialogWindow.Clear();
                    TerminalDialogWindow.Text = HicapsInteractionHandler.GetAllProvidersList(ListOfAllTerminals.SelectedItem.ToString());
                }
                catch (TimeoutException ex)
                {
                    TerminalDialogWindow.Text = ex.Message;
                }
            }

        }
    }
}
