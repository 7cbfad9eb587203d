/*
 * A modal dialog that takes a licence key, checks it, and closes with DialogResult.OK only when
 * the check succeeds. The constructor builds the controls and wires the Activate button to one of
 * two checks: a callback the caller supplies, or the shared validator followed by a finalization
 * step. While a check is running the button is disabled and relabelled. Every path that does not
 * succeed restores the button so the user can try again.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Text;
using CaldaRel;

namespace ZalreLor
{
    /// <summary>
    /// Activation modal: asks for a licence key and verifies it.
    /// </summary>
    public class ActivationForm : Form
    {
        private TextBox keyTextBox;
        private Button activateButton;
        private Button cancelButton;
        private Label titleLabel;
        private Label infoLabel;
        /// <summary>
        /// Optional verifier supplied by the caller. It is set only in the constructor, and when it
        /// is null the built-in validator and finalization path is used instead.
        /// </summary>
        private readonly Func<string, Task<bool>> verifyCallback;

        /// <summary>
        /// Passes a null callback, so activation goes through the shared validator and the
        /// finalization step.
        /// </summary>
        public ActivationForm(LicenseDecision decision) : this(decision, null) { }

        /// <summary>
        /// When verifyOnForm is given, it alone decides the outcome: true closes the form with OK,
        /// and false leaves it open without showing any message from this form.
        /// </summary>
        public ActivationForm(LicenseDecision decision, Func<string, Task<bool>> verifyOnForm)
        {
            verifyCallback = verifyOnForm;
            Text = StringTable.StringAt68();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(480, 220);
            BackColor = Color.FromArgb(10, 14, 22);
            ForeColor = Color.Gold;
            Font = new Font(StringTable.StringAt69(), 9F, FontStyle.Regular);

            titleLabel = new Label
            {
                Text = StringTable.StringAt70(),
                Location = new Point(20, 16),
                AutoSize = true,
                Font = new Font(StringTable.StringAt69(), 11F, FontStyle.Bold),
                ForeColor = Color.Cyan,
            };

            infoLabel = new Label
            {
                Text = StringTable.StringAt71(),
                Location = new Point(20, 44),
                Size = new Size(440, 42),
                ForeColor = Color.FromArgb(220, 230, 240)
            };

            keyTextBox = new TextBox
            {
                Location = new Point(20, 96),
                Width = 440,
                Font = new Font(StringTable.StringAt72(), 11F, FontStyle.Bold),
                BackColor = Color.Black,
                ForeColor = Color.Gold,
                CharacterCasing = CharacterCasing.Normal
            };

            activateButton = new Button
            {
                Text = StringTable.StringAt73(),
                Location = new Point(20, 150),
                Size = new Size(160, 34),
                BackColor = Color.FromArgb(16, 185, 129), // emerald
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(StringTable.StringAt69(), 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // Disabling the button before the first await stops a second click or Enter press from
            // starting another check while one is still pending.
            activateButton.Click += async (sender, args) =>
            {
                activateButton.Enabled = false;
                activateButton.Text = StringTable.VerifyingText();
                if (verifyCallback != null)
                {
                    // This path shows no message box, so any feedback to the user has to come from
                    // the callback itself.
                    bool verified = await verifyCallback.Invoke(keyTextBox.Text);
                    if (verified)
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    }
                }
                else
                {
                    LicenseValidationResult result = await LicenseValidator.Shared.ValidateKeyAsync(keyTextBox.Text);
                    if (result.IsValid)
                    {
                        // A key the validator accepts must also pass this step. If it returns
                        // false, the form stays open and the button is restored, with no error box
                        // shown.
                        bool verified = await LicenseGate.FinalizeActivationAsync(keyTextBox.Text, result.Tier, this);
                        if (verified)
                        {
                            MessageBox.Show(result.Message, StringTable.ActivatedCaption(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                            DialogResult = DialogResult.OK;
                            Close();
                            return;
                        }
                    }
                    else
                    {
                        // Only the invalid-key case shows an error here. A valid key that fails
                        // finalization falls through without one.
                        MessageBox.Show(result.Message, StringTable.InvalidKeyCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                // Reached when the callback returns false, finalization returns false, or the key
                // is invalid. The original Activate label is put back.
                activateButton.Enabled = true;
                activateButton.Text = StringTable.StringAt73();
            };

            cancelButton = new Button
            {
                Text = StringTable.StringAt74(),
                Location = new Point(340, 150),
                Size = new Size(120, 34),
                BackColor = Color.FromArgb(75, 85, 99),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            cancelButton.Click += ((object sender, EventArgs args) =>
            {
                // Closes without setting DialogResult to OK, so a caller checking for OK treats
                // this as no activation.
                Close();
            });

            Controls.AddRange(new Control[] { titleLabel, infoLabel, keyTextBox, activateButton, cancelButton });
            // Enter triggers the Activate handler and Escape triggers Cancel.
            AcceptButton = activateButton;
            CancelButton = cancelButton;
        }
    }
}
