using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solveto.Windows.Forms
{
	/// <summary>
	/// A borderless form with one line of text in the middle of the screen, such as a splash
	/// shown while the program starts; ThreadedApplication creates it on its own thread.
	/// </summary>
	public class SimpleMessageForm : Form
	{
		private Label label;

		public SimpleMessageForm()
		{
			label = new Label();
			label.Dock = DockStyle.Fill;
			label.TextAlign = ContentAlignment.MiddleCenter;
			Controls.Add(label);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			ControlBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(300, 80);
		}

		public string LabelText
		{
			get { return label.Text; }
			set { label.Text = value; }
		}
	}
}
