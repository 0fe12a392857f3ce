namespace WelvoTra
{
    partial class TerminalInteractionForm
    {
       
        private System.Windows.Forms.TextBox TerminalDialogWindow;
        private System.Windows.Forms.Label TerminalsDialogLabel;
        private System.Windows.Forms.ListBox ListOfAllTerminals;
        private System.Windows.Forms.Label AvailableTerminalsLabel;
        private System.Windows.Forms.Button RefreshButton;
        private System.Windows.Forms.Button TerminalTestButton;
        private System.Windows.Forms.Button ListOfAllProvidersGetterButton;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.TerminalDialogWindow = new System.Windows.Forms.TextBox();
            this.TerminalsDialogLabel = new System.Windows.Forms.Label();
            this.ListOfAllTerminals = new System.Windows.Forms.ListBox();
            this.AvailableTerminalsLabel = new System.Windows.Forms.Label();
            this.RefreshButton = new System.Windows.Forms.Button();
            this.TerminalTestButton = new System.Windows.Forms.Button();
            this.ListOfAllProvidersGetterButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // TerminalDialogWindow
            // 
            this.TerminalDialogWindow.BackColor = System.Drawing.SystemColors.Window;
            this.TerminalDialogWindow.Location = new System.Drawing.Point(363, 52);
            this.TerminalDialogWindow.Multiline = true;
            this.TerminalDialogWindow.Name = "TerminalDialogWindow";
            this.TerminalDialogWindow.ReadOnly = true;
            this.TerminalDialogWindow.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.TerminalDialogWindow.Size = new System.Drawing.Size(258, 186);
            this.TerminalDialogWindow.TabIndex = 6;
            this.TerminalDialogWindow.TextChanged += new System.EventHandler(this.TerminalDialogWindow_TextChanged);
            // 
            // TerminalsDialogLabel
            // 
            this.TerminalsDialogLabel.AutoSize = true;
            this.TerminalsDialogLabel.Location = new System.Drawing.Point(412, 36);
            this.TerminalsDialogLabel.Name = "TerminalsDialogLabel";
            this.TerminalsDialogLabel.Size = new System.Drawing.Size(157, 13);
            this.TerminalsDialogLabel.TabIndex = 7;
            this.TerminalsDialogLabel.Text = "TERMINAL DIALOG WINDOW";
            this.TerminalsDialogLabel.UseMnemonic = false;
            // 
            // ListOfAllTerminals
            // 
            this.ListOfAllTerminals.FormattingEnabled = true;
            this.ListOfAllTerminals.Location = new System.Drawing.Point(12, 52);
            this.ListOfAllTerminals.Name = "ListOfAllTerminals";
            this.ListOfAllTerminals.Size = new System.Drawing.Size(258, 186);
            this.ListOfAllTerminals.TabIndex = 8;
            this.ListOfAllTerminals.SelectedIndexChanged += new System.EventHandler(this.ListOfAllTerminals_SelectedIndexChanged);
            // 
            // AvailableTerminalsLabel
            // 
            this.AvailableTerminalsLabel.AutoSize = true;
            this.AvailableTerminalsLabel.Location = new System.Drawing.Point(42, 36);
            this.AvailableTerminalsLabel.Name = "AvailableTerminalsLabel";
            this.AvailableTerminalsLabel.Size = new System.Drawing.Size(194, 13);
            this.AvailableTerminalsLabel.TabIndex = 9;
            this.AvailableTerminalsLabel.Text = "LIST OF ALL AVAILABLE TERMINALS";
            this.AvailableTerminalsLabel.Click += new System.EventHandler(this.AvailableTerminalsLabel_Click);
            // 
            // RefreshButton
            // 
            this.RefreshButton.Location = new System.Drawing.Point(276, 52);
            this.RefreshButton.Name = "RefreshButton";
            this.RefreshButton.Size = new System.Drawing.Size(81, 23);
            this.RefreshButton.TabIndex = 10;
            this.RefreshButton.Text = "Refresh";
            this.RefreshButton.UseVisualStyleBackColor = true;
            this.RefreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // TerminalTestButton
            // 
            this.TerminalTestButton.Location = new System.Drawing.Point(276, 97);
            this.TerminalTestButton.Name = "TerminalTestButton";
            this.TerminalTestButton.Size = new System.Drawing.Size(81, 23);
            this.TerminalTestButton.TabIndex = 11;
            this.TerminalTestButton.Text = "Terminal Test";
            this.TerminalTestButton.UseVisualStyleBackColor = true;
            this.TerminalTestButton.Click += new System.EventHandler(this.TerminalTestButton_Click);
            // 
            // ListOfAllProvidersGetterButton
            // 
            this.ListOfAllProvidersGetterButton.Location = new System.Drawing.Point(276, 142);
            this.ListOfAllProvidersGetterButton.Name = "ListOfAllProvidersGetterButton";
            this.ListOfAllProvidersGetterButton.Size = new System.Drawing.Size(81, 23);
            this.ListOfAllProvidersGetterButton.TabIndex = 12;
            this.ListOfAllProvidersGetterButton.Text = "Provider List";
            this.ListOfAllProvidersGetterButton.UseVisualStyleBackColor = true;
            this.ListOfAllProvidersGetterButton.Click += new System.EventHandler(this.ListOfAllProvidersGetterButton_Click);
            // 
            // TerminalInteractionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(633, 247);
            this.Controls.Add(this.ListOfAllProvidersGetterButton);
            this.Controls.Add(this.TerminalTestButton);
            this.Controls.Add(this.RefreshButton);
            this.Controls.Add(this.AvailableTerminalsLabel);
            this.Controls.Add(this.ListOfAllTerminals);
            this.Controls.Add(this.TerminalsDialogLabel);
            this.Controls.Add(this.TerminalDialogWindow);
            this.Name = "TerminalInteractionForm";
            this.Text = "Terminal interaction";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
