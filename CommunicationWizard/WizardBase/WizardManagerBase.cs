using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Ralnevan.Wizard.Base
{
	/// <summary>
	/// Shows its Pages in a modal dialog with Back, Next, Finish and Cancel buttons, starting at
	/// the first page.
	/// </summary>
	public class WizardManagerBase
	{
		private Form _form;
		private Button _back, _next, _finish, _cancel;
		private WizardPage _current;

		public string Title { get; set; }

		public List<WizardPage> Pages { get; } = new List<WizardPage>();

		/// <summary>
		/// Shows the wizard modally over parent; OK when it ended with Finish, Cancel otherwise.
		/// </summary>
		public DialogResult Show(Form parent)
		{
			using (_form = new Form())
			{
				_form.Text = Title;
				_form.FormBorderStyle = FormBorderStyle.FixedDialog;
				_form.MaximizeBox = _form.MinimizeBox = false;
				_form.StartPosition = FormStartPosition.CenterScreen;
				Size area = new Size(0, 0);
				foreach (WizardPage page in Pages)
				{
					page.WizardManager = this;
					page.Visible = false;
					page.Location = Point.Empty;
					area = new Size(Math.Max(area.Width, page.Width), Math.Max(area.Height, page.Height));
					_form.Controls.Add(page);
				}
				_form.ClientSize = new Size(area.Width, area.Height + 48);
				int x = area.Width;
				_cancel = AddButton("btnCancel", "Cancel", x -= 87, area.Height);
				_finish = AddButton("btnFinish", "&Finish", x -= 87, area.Height);
				_next = AddButton("btnNext", "&Next >", x -= 87, area.Height);
				_back = AddButton("btnBack", "< &Back", x -= 75, area.Height);
				_back.Click += (s, e) => Move(false);
				_next.Click += (s, e) => Move(true);
				_finish.Click += (s, e) => Finish();
				_cancel.DialogResult = DialogResult.Cancel;
				_form.CancelButton = _cancel;
				_form.Load += (s, e) => { if (Pages.Count > 0) Activate(Pages[0]); };
				return _form.ShowDialog(parent);
			}
		}

		private Button AddButton(string name, string text, int x, int top)
		{
			Button button = new Button();
			button.Name = name;
			button.Text = text;
			button.SetBounds(x, top + 12, 75, 23);
			_form.Controls.Add(button);
			return button;
		}

		internal void SetButtons(WizardButtons buttons)
		{
			if (_form == null || _back == null)
				return;
			_back.Enabled = (buttons & WizardButtons.Back) != 0;
			_next.Enabled = (buttons & WizardButtons.Next) != 0;
			_finish.Enabled = (buttons & WizardButtons.Finish) != 0;
		}

		private void Activate(WizardPage page)
		{
			if (_current != null)
				_current.Visible = false;
			_current = page;
			page.Visible = true;
			page.OnSetActive(new CancelEventArgs());
		}

		private void Move(bool forward)
		{
			WizardPageEventArgs e = new WizardPageEventArgs();
			if (forward)
				_current.OnWizardNext(e);
			else
				_current.OnWizardBack(e);
			if (e.Cancel)
				return;
			int index = string.IsNullOrEmpty(e.NewPage)
				? Pages.IndexOf(_current) + (forward ? 1 : -1)
				: Pages.FindIndex(p => p.GetType().Name == e.NewPage);
			if (index >= 0 && index < Pages.Count)
				Activate(Pages[index]);
		}

		private void Finish()
		{
			CancelEventArgs e = new CancelEventArgs();
			_current.OnWizardFinish(e);
			if (!e.Cancel)
				_form.DialogResult = DialogResult.OK;
		}
	}
}
