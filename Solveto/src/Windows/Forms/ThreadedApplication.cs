/*
 * Shows a form on its own background STA thread with a separate message loop, so the calling
 * thread stays free. The constructor calls Run, which starts that thread and blocks on an
 * AutoResetEvent until RunCore has created the form and its window. RunCore then applies the
 * optional property through reflection, raises FormCreated and enters Application.Run. Dispose
 * closes the form through Invoke on its own thread, which ends that loop. DisposeOnVisible lets
 * another form's first appearance trigger that close.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;

namespace Solveto.Windows.Forms
{
	public class ThreadedApplication : IDisposable
	{
		private Type Type;
		private Form Form;
		private AutoResetEvent FormCreatedEvent;
		private string PropertyName;
		private Object PropertyValue;

		/// <summary>
		/// Shows the given text through the LabelText property of a SimpleMessageForm.
		/// </summary>
		public ThreadedApplication(string text) : this(typeof(SimpleMessageForm), "LabelText", text)
		{
		}

		public ThreadedApplication(Type type, string property, Object value)
		{
			Type = type;
			PropertyName = property;
			PropertyValue = value;
			Run();
		}

		public void Dispose()
		{
			DisposeOnVisible = null;
			if (Form == null)
				return;
			Form form = Form;
			// Form is cleared before Close so a second Dispose returns early. The form is closed on
			// its own thread.
			Form = null;
			if (form.InvokeRequired)
				form.Invoke(new MethodInvoker(form.Close));
			else
				form.Close();
		}

		private Form _disposeOnVisible;
		public Form DisposeOnVisible
		{
			get { return _disposeOnVisible; }
			set
			{
				// The handler is taken off the old form before the swap, so a replaced form can no
				// longer trigger Dispose.
				if (DisposeOnVisible != null)
					DisposeOnVisible.VisibleChanged -= new EventHandler(OnDisposeOnVisible);
				_disposeOnVisible = value;
				if (DisposeOnVisible != null)
					DisposeOnVisible.VisibleChanged += new EventHandler(OnDisposeOnVisible);
			}
		}

		void OnDisposeOnVisible(object sender, EventArgs e)
		{
			Form form = (Form)sender;
			// Only the change to visible acts; a form becoming hidden does nothing.
			if (form.Visible == true)
			{
				form.Activate();
				Dispose();
			}
		}

		public Form MainForm
		{
			get { return Form; }
		}

		public void SetProperty(string name, object value)
		{
			// A name that Type lacks gives a null PropertyInfo, so SetValue then throws.
			PropertyInfo pi = Type.GetProperty(name);
			pi.SetValue(Form, value, null);
		}

		public Form Run()
		{
			Thread t = new Thread(new ThreadStart(RunCore));
			t.IsBackground = true;
			t.ApartmentState = ApartmentState.STA;
			t.Name = "ThreadedApplication." + Type.FullName;
			FormCreatedEvent = new AutoResetEvent(false);
			t.Start();
			// Blocks until OnFormCreated signals, so the Form returned here is already assigned.
			FormCreatedEvent.WaitOne();
			FormCreatedEvent.Close();
			FormCreatedEvent = null;
			return Form;
		}


		private void RunCore()
		{
			Form form = (Form)Activator.CreateInstance(Type);
			// The window is made on this thread before the caller goes on, so Dispose always finds
			// it here and closes it on this thread.
			IntPtr handle = form.Handle;
			Form = form;
			OnFormCreated();
			Application.Run(form);
		}

		private EventHandler FormCreatedEventHandler;
		public event EventHandler FormCreated
		{
			// Synchronized locks on this instance, so adds and removes from different threads do
			// not lose handlers.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { FormCreatedEventHandler += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { FormCreatedEventHandler -= value; }

		}
		private void OnFormCreated()
		{
			FormCreatedEvent.Set();
			if (PropertyName != null)
				SetProperty(PropertyName, PropertyValue);
			if (FormCreatedEventHandler != null)
				FormCreatedEventHandler(Form, EventArgs.Empty);
		}


	}
}
