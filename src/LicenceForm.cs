/*
 * Shows a fixed-size dialog, built in code, that asks for a product's registration key. OK writes
 * the typed text as the value "RegKey" under a LocalMachine subkey named after the product, then
 * closes with DialogResult.OK. Cancel closes through its own DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyveDex
{
	/// <summary>
	/// Design-time dialog asking for a product's registration key; OK stores it where the product's licence check reads it.
	/// </summary>
	public class LicenceForm : Form
	{
		private string	productName;
		private TextBox	keyBox;

		public LicenceForm ( string productName )
		{
			this.productName = productName;

			Label label = new Label ();
			label.Text = "Enter the registration key for " + productName + ":";
			label.SetBounds (8, 8, 376, 32);
			keyBox = new TextBox ();
			keyBox.SetBounds (8, 44, 376, 20);
			Button ok = new Button ();
			ok.Text = "OK";
			ok.SetBounds (228, 76, 75, 23);
			ok.Click += new EventHandler (OnOk);
			Button cancel = new Button ();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.SetBounds (309, 76, 75, 23);

			Text = "Licence";
			ClientSize = new Size (392, 108);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			// With these two settings, Enter runs OnOk and Escape cancels.
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.AddRange (new System.Windows.Forms.Control[] { label, keyBox, ok, cancel });
		}

		private void OnOk ( object sender, EventArgs e )
		{
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey ( @"SOFTWARE\RHS Dordano\" + productName );
			key.SetValue ("RegKey", keyBox.Text);
			key.Close ();
			// The dialog closes only after the write succeeds; if the registry call throws, it
			// stays open.
			DialogResult = DialogResult.OK;
		}
	}
}
