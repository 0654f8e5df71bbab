/*
 * Binds one named action to any number of MenuItem and ToolBarButton controls and keeps them in
 * step with its state. Add registers each control with the CommandManager found up the Parent
 * chain, wires its click to the inherited OnExecute, and copies the current visible, enabled,
 * radio and checked flags onto it. Setting any of those properties copies the new state onto every
 * bound control. The command must already sit under a CommandManager before any control is added,
 * because Assign calls that manager without a null check.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Solveto.Windows.Forms
{
	public class Command : CommandGroup
	{
		public const string FileNew = "FileNew";
		public const string FileOpen = "FileOpen";
		public const string FileClose = "FileClose";
		public const string FileExit = "FileExit";
		public const string EditUndo = "EditUndo";
		public const string EditCut = "EditCut";
		public const string EditCopy = "EditCopy";
		public const string EditPaste = "EditPaste";
		public const string EditDelete = "EditDelete";
		public const string EditSelectAll = "EditSelectAll";

		/// <summary>
		/// Set only by the Enum constructor and null otherwise; the manager stores the command
		/// under this key as well as under Name.
		/// </summary>
		public readonly Enum CommandEnum;

		public readonly string Name;
		public readonly string Text;
		public readonly Shortcut Shortcut;
		public int ImageIndex;
		public object Tag;

		private ArrayList Controls = new ArrayList();
		private bool fEnabled = true;
		private bool fChecked = false;
		private bool fRadio = false;
		private bool fVisible = true;

		public Command(string name, string text, int imageIndex, EventHandler onExecute, EventHandler onUpdate, Shortcut shortcut)
			: base(onExecute, onUpdate)
		{
			Name = name;
			Text = text;
			ImageIndex = imageIndex;
			Shortcut = shortcut;
		}

		/// <summary>
		/// Name becomes the enum member's name, so an enum value FileOpen gives the string key
		/// "FileOpen".
		/// </summary>
		public Command(Enum name, string text, int imageIndex, EventHandler onExecute, EventHandler onUpdate, Shortcut shortcut)
			: this(name.ToString(), text, imageIndex, onExecute, onUpdate, shortcut)
		{
			CommandEnum = name;
		}

		/// <summary>
		/// Each control is wired and synced before the whole batch is appended. An unsupported
		/// control throws from Assign, so none of the batch reaches Controls, although earlier
		/// controls in the batch are already wired.
		/// </summary>
		public void Add(params object[] controls)
		{
			foreach (object control in controls)
			{
				Assign(control);
				UpdateState(control);
			}
			Controls.AddRange(controls);
		}

		public void AddTo(Menu menu)
		{
			menu.MenuItems.Add(CreateMenuItem());
		}

		public MenuItem CreateMenuItem()
		{
			MenuItem mi = new MenuItem(Text);
			mi.Shortcut = Shortcut;
			Add(mi);
			return mi;
		}

		/// <summary>
		/// An ImageIndex of 0 or more gives an image button with the text as tooltip. The Add
		/// overloads without an image pass -1, which gives a text caption.
		/// </summary>
		public ToolBarButton CreateToolBarButton(ToolBar tb)
		{
			ToolBarButton tbb = new ToolBarButton();
			if (ImageIndex >= 0)
			{
				tbb.ImageIndex = ImageIndex;
				tbb.ToolTipText = Text;
			}
			else
				tbb.Text = Text;
			tb.Buttons.Add(tbb);
			// The button must already be in tb.Buttons here, because Assign subscribes to
			// tbb.Parent.
			Add(tbb);
			return tbb;
		}

		public bool RadioCheck
		{
			get { return fRadio; }
			set
			{
				fRadio = value;
				UpdateState();
			}
		}

		/// <summary>
		/// Write-only. It sets the radio style without pushing state, then relies on the Checked
		/// setter to push both changes to the controls.
		/// </summary>
		public bool RadioChecked
		{
			set
			{
				fRadio = true;
				Checked = value;
			}
		}

		public bool Checked
		{
			get { return fChecked; }
			set
			{
				fChecked = value;
				UpdateState();
			}
		}

		public bool Enabled
		{
			get { return fEnabled; }
			set
			{
				fEnabled = value;
				UpdateState();
			}
		}

		public bool Visible
		{
			get { return fVisible; }
			set
			{
				fVisible = value;
				UpdateState();
			}
		}

		protected void UpdateState()
		{
			foreach (object o in Controls)
				UpdateState(o);
		}

		protected void Assign(object control)
		{
			this.CommandManager.AddControl(this, control);
			MenuItem mi = control as MenuItem;
			if (mi != null)
			{
				mi.Click += new EventHandler(OnExecute);
				return;
			}
			ToolBarButton tbb = control as ToolBarButton;
			if (tbb != null)
			{
				// ButtonClick fires for every button on the toolbar, so OnToolbarButtonClick keeps
				// only this command's own buttons, and one handler serves them all.
				tbb.Parent.ButtonClick -= new ToolBarButtonClickEventHandler(OnToolbarButtonClick);
				tbb.Parent.ButtonClick += new ToolBarButtonClickEventHandler(OnToolbarButtonClick);
				return;
			}
			string msg = String.Format("Control {0} is not supported control for {1}", control.GetType().ToString(), Name);
			throw new NotSupportedException(msg);
		}

		/// <summary>
		/// The handler passes the toolbar, not the button, as sender to OnExecute.
		/// </summary>
		private void OnToolbarButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			if (Controls.IndexOf(e.Button) < 0)
				return;
			OnExecute(sender, e);
		}

		/// <summary>
		/// Toolbar buttons have no radio look, so Checked is shown as Pushed and RadioCheck is
		/// ignored.
		/// </summary>
		protected void UpdateState(object control)
		{
			MenuItem mi = control as MenuItem;
			if (mi != null)
			{
				mi.Visible = Visible;
				mi.Enabled = Enabled;
				mi.RadioCheck = RadioCheck;
				mi.Checked = Checked;
				return;
			}
			ToolBarButton tbb = control as ToolBarButton;
			if (tbb != null)
			{
				tbb.Visible = Visible;
				tbb.Enabled = Enabled;
				tbb.Pushed = Checked;
				return;
			}
			string msg = String.Format("Control {0} is not supported control for {1}", control.GetType().ToString(), Name);
			throw new NotSupportedException(msg);
		}
	}
}
