/*
 * Saves and restores a form's placement as a string in the registry. Attaching to a form hooks
 * Load to restore, Closed to save, moves and resizes to record the current state, and
 * display-setting changes to pull the window back on screen. The stored text is
 * "left,top,width,height,state", for example "100,50,800,600,Maximized". The key is
 * Application.UserAppDataRegistry under KeyName unless a subclass overrides RegistryKey, LoadValue
 * or SaveValue. Dispose detaches every handler, including the one on the static SystemEvents,
 * which would otherwise keep this object and its form reachable.
 */
using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Solveto.Windows.Forms
{
	public partial class FormState: IDisposable
	{
		private const string DefaultKeyName = "Position";
		private string KeyName;
		private Form _form;
		private Rectangle LastNormalClientRectangle;
		private FormWindowState LastWindowState = FormWindowState.Normal;
		private FormWindowState LastWindowStateBeforeMinimize = FormWindowState.Normal;

		public FormState(Form form, string keyName)
		{
			// A null key name falls back to "Position".
			KeyName = keyName != null ? keyName : DefaultKeyName;
			Form = form;
		}

		public FormState(Form form): this(form, null)
		{
		}

		public void Dispose()
		{
			Form = null;
		}

		private Form Form
		{
			get
			{
				return _form;
			}
			set
			{
				// The old form is unhooked before the field changes, so assigning the same form
				// again still leaves one set of handlers.
				if (Form != null)
				{
					Form.Load -= new EventHandler(OnFormLoad);
					Form.Closed -= new EventHandler(OnFormClosed);
					Form.LocationChanged -= new EventHandler(OnClientRectangleChanged);
					Form.SizeChanged -= new EventHandler(OnClientRectangleChanged);
					Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= new EventHandler(OnDisplaySettingsChanged);
				}
				_form = value;
				if (value != null)
				{
					Form.Load += new EventHandler(OnFormLoad);
					Form.Closed += new EventHandler(OnFormClosed);
					Form.LocationChanged += new EventHandler(OnClientRectangleChanged);
					Form.SizeChanged += new EventHandler(OnClientRectangleChanged);
					Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(OnDisplaySettingsChanged);
				}
			}
		}

		private void OnFormLoad(object sender, EventArgs e)
		{
			Load();
		}

		private void OnFormClosed(object sender, EventArgs e)
		{
			Save();
		}

		private void OnClientRectangleChanged(object sender, EventArgs e)
		{
			SaveStates();
		}

		public bool HideWhenMinimized = false;

		private void OnDisplaySettingsChanged(object sender, EventArgs e)
		{
			if (Form == null)
				return;
			this.EnsureInScreen();
		}

		/// <summary>
		/// Acts only when the form is minimized: it hides the form if HideWhenMinimized is set and
		/// then raises Minimized.
		/// </summary>
		private void OnFormStateChanged()
		{
			Form form = Form;
			FormWindowState fws = form.WindowState;
			if (fws != FormWindowState.Minimized)
				return;
			if (HideWhenMinimized)
				Form.Visible = false;
			if (Minimized != null)
				Minimized(this, EventArgs.Empty);
		}

		public event EventHandler Minimized;

		/// <summary>
		/// Makes the form visible first, since HideWhenMinimized may have hidden it, then restores
		/// its earlier state, for example Maximized.
		/// </summary>
		public void RestoreFromMinimized()
		{
			if (Form.WindowState == FormWindowState.Minimized)
			{
				Form.Visible = true;
				Form.WindowState = LastWindowStateBeforeMinimize;
				this.EnsureInScreen();
			}
		}

		public void Activate()
		{
			RestoreFromMinimized();
			if (Form.Visible)
				Form.Activate();
			else
				Form.Show();
		}

		/// <summary>
		/// Any exception from reading or applying the stored value is turned into a false result.
		/// </summary>
		public bool Load()
		{
			try
			{
				Value = LoadValue();
			}
			catch
			{
				return false;
			}
			return true;
		}

		public void Save()
		{
			// SaveStates runs first so Value reflects the latest bounds.
			SaveStates();
			SaveValue(Value);
		}

		protected virtual string LoadValue()
		{
			// A missing value reads as null. A value of another registry type fails the cast, and
			// Load catches that.
			return (string)RegistryKey.GetValue(KeyName);
		}

		protected virtual void SaveValue(string value)
		{
			RegistryKey.SetValue(KeyName, value);
		}

		protected virtual RegistryKey RegistryKey
		{
			get
			{
				return Application.UserAppDataRegistry;
			}
		}

		public string Value
		{
			get
			{
				Form form = Form;
				StringBuilder sb = new StringBuilder();
				// The recorded normal rectangle is saved instead of the current bounds, so a
				// maximized form keeps its restore size alongside the state name.
				sb.Append(LastNormalClientRectangle.Left);
				sb.Append(",");
				sb.Append(LastNormalClientRectangle.Top);
				sb.Append(",");
				sb.Append(LastNormalClientRectangle.Width);
				sb.Append(",");
				sb.Append(LastNormalClientRectangle.Height);
				sb.Append(",");
				sb.Append(form.WindowState.ToString());
				return sb.ToString();
			}
			set
			{
				SetValue(value);
			}
		}

		public void EnsureInScreen()
		{
			EnsureInScreen(Form);
		}

		[Obsolete("Use EnsureInScreen")]
		public static void EnsureInMonitor(Form form)
		{
			EnsureInScreen(form);
		}

		/// <summary>
		/// Only Normal windows are moved. The bounds are first shrunk to the working area, then
		/// shifted back inside it. With a working area 0..1920 wide and a form at x=1800, width
		/// 400, the right edge is 2200, so o=-280 moves it to x=1520.
		/// </summary>
		public static void EnsureInScreen(Form form)
		{
			if (form == null)
				throw new System.NullReferenceException("Form");
			if (form.WindowState != FormWindowState.Normal)
				return;
			Rectangle rect = form.Bounds;
			Screen screen = Screen.FromRectangle(rect);
			if (screen == null)
				return;
			Rectangle mr = screen.WorkingArea;
			if (mr.Contains(rect))
				return;
			int w = mr.Width;
			if (rect.Width > w)
				rect.Width = w;
			int h = mr.Height;
			if (rect.Height > h)
				rect.Height = h;
			int o = mr.Right - rect.Right;
			if (o < 0)
				rect.Offset(o, 0);
			o = mr.Left - rect.Left;
			if (o > 0)
				rect.Offset(o, 0);
			o = mr.Bottom - rect.Bottom;
			if (o < 0)
				rect.Offset(0, o);
			o =	mr.Top - rect.Top;
			if (o > 0)
				rect.Offset(0, o);
			form.Bounds = rect;
			// Manual start position stops a form that has not been shown yet from replacing these
			// bounds.
			form.StartPosition = FormStartPosition.Manual;
		}
	}
}
