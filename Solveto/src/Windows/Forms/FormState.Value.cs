using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solveto.Windows.Forms
{
	public partial class FormState
	{
		/// <summary>
		/// Records the normal bounds while the form is Normal and follows its window state, so a
		/// change to Minimized reaches OnFormStateChanged.
		/// </summary>
		private void SaveStates()
		{
			Form form = Form;
			if (form == null)
				return;
			FormWindowState fws = form.WindowState;
			if (fws == FormWindowState.Normal)
				LastNormalClientRectangle = form.Bounds;
			if (fws == LastWindowState)
				return;
			if (fws == FormWindowState.Minimized)
				LastWindowStateBeforeMinimize = LastWindowState;
			LastWindowState = fws;
			OnFormStateChanged();
		}

		/// <summary>
		/// Parses what the getter writes and applies it to the form.
		/// </summary>
		private void SetValue(string value)
		{
			string[] parts = value.Split(',');
			Rectangle rect = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
			FormWindowState fws = (FormWindowState)Enum.Parse(typeof(FormWindowState), parts[4]);
			Form form = Form;
			form.StartPosition = FormStartPosition.Manual;
			form.WindowState = FormWindowState.Normal;
			form.Bounds = rect;
			LastNormalClientRectangle = rect;
			if (fws == FormWindowState.Minimized)
				fws = FormWindowState.Normal;
			form.WindowState = fws;
			EnsureInScreen();
		}
	}
}
