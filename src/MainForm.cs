using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace iContactCfg
{
	/// <summary>
	/// The settings form; its fields are built by FieldsFactory.
	/// </summary>
	internal class MainForm : Form
	{
		/// <summary>
		/// Builds the fields and keeps the settings.
		/// </summary>
		internal FieldsFactory factory;

		/// <summary>
		/// Lays out the menu and the fields.
		/// </summary>
		public MainForm()
		{
			MainMenu menu = new MainMenu();
			MenuItem ok = new MenuItem("OK");
			ok.Click += new EventHandler(this.OkMenuItem_Click);
			menu.MenuItems.Add(ok);
			MenuItem cancel = new MenuItem("Cancel");
			cancel.Click += new EventHandler(this.CancelMenuItem_Click);
			menu.MenuItems.Add(cancel);
			this.Menu = menu;
			// The factory lays out its controls by the form's width: a handheld's screen.
			this.Size = new Size(240, 320);
			this.Closing += new CancelEventHandler(this.MainForm_Closing);
			this.factory = new FieldsFactory(this);
		}

		/// <summary>
		/// OK menu item click event handler.
		/// </summary>
		private void OkMenuItem_Click(object sender, EventArgs e)
		{
			this.factory.SaveSettings();
			this.Close();
		}

		/// <summary>
		/// Cancel menu item click event handler.
		/// </summary>
		private void CancelMenuItem_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Asks to save a changed configuration before the form closes.
		/// </summary>
		private void MainForm_Closing(object sender, CancelEventArgs e)
		{
			if (this.factory.HasConfigChanged())
			{
				this.factory.OnClosing();
			}
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			MainForm form = null;
			try
			{
				form = new MainForm();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message);
				return;
			}
			Application.Run(form);
		}
	}
}
