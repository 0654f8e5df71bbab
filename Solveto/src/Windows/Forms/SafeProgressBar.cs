using System;
using System.Windows.Forms;

namespace Solveto.Windows.Forms
{
	/// <summary>
	/// A progress bar that worker threads may drive: calls from another thread are passed to the
	/// UI thread. It shows while work runs and hides when it is done.
	/// </summary>
	public class SafeProgressBar : ProgressBar
	{
		public SafeProgressBar()
		{
			Step = 1;
			Visible = false;
		}

		private bool IsOtherThread
		{
			get { return IsHandleCreated && InvokeRequired; }
		}

		public void SetProgress(int value, int max)
		{
			if (IsOtherThread)
			{
				BeginInvoke(new Action<int, int>(SetProgress), value, max);
				return;
			}
			Maximum = Math.Max(max, 0);
			Value = Math.Min(Math.Max(value, 0), Maximum);
			Visible = Value < Maximum;
		}

		public new void PerformStep()
		{
			if (IsOtherThread)
			{
				BeginInvoke(new MethodInvoker(PerformStep));
				return;
			}
			base.PerformStep();
			Visible = Value < Maximum;
		}
	}
}
