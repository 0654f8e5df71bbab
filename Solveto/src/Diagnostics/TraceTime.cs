/*
 * Times a block of work through System.Diagnostics.Trace. Construction writes a Begin line, and
 * Dispose or WriteEnd writes an End line with the time elapsed since construction. Value counts
 * processed items; with more than one item the status also shows seconds per item. Every line is
 * written under the given category.
 */
using System;
using System.Diagnostics;

namespace	Solveto.Diagnostics
{
	public class TraceTime : IDisposable
	{
		private readonly string Category;
		private readonly string Message;
		private readonly DateTime Start = DateTime.Now;
		private int Increment = 1;
		private int _Value = 0;

		public TraceTime(string message,string category)
		{
			Category = category;
			Message = message;
			WriteLine("Begin",true);
		}

		public void Dispose()
		{
			WriteEnd();
		}

		public int Value
		{
			set	{_Value = value;}
			get	{return _Value;}
		}

		/// <summary>
		/// Adds Increment, which stays 1, so each call counts one item.
		/// </summary>
		public void IncrementValue()
		{
			Value += Increment;
		}

		private bool WriteStatus(System.Text.StringBuilder text,string pre)
		{
			int value = Value;
			TimeSpan diff = TimeSinceStart;
			// No status at all is written when the clock shows no elapsed time.
			if(diff == TimeSpan.Zero)
				return false;
			if(pre != null)
				text.Append(pre);
			text.Append(diff);
			// Example: 2 seconds over a Value of 4 appends " [0.5000sec*4]".
			if(value > 1)
			{
				text.Append(" [");
				text.Append((diff.TotalSeconds/value).ToString("F4"));
				text.Append("sec*");
				text.Append(value.ToString("#,##0"));
				text.Append("]");
			}
			return true;
		}

		private TimeSpan TimeSinceStart
		{
			get	{return DateTime.Now-Start;}
		}

		public void WriteEnd()
		{
			// At least 1, so the End line shows the elapsed time even when nothing was counted.
			WriteEnd(Math.Max(Value,1));
		}

		public void WriteEnd(int value)
		{
			_Value = value;
			WriteLine("End");
		}

		public void WriteLine(string message)
		{
			WriteLine(message,false);
		}

		public void WriteLine(string message,bool suppressStatus)
		{
			System.Text.StringBuilder text = new System.Text.StringBuilder();
			if(Message != null)
				text.Append(Message);
			if(message != null)
			{
				if(text.Length > 0)
					text.Append(".");
				text.Append(message);
			}
			if(!suppressStatus)
				WriteStatus(text,": ");
			Trace.WriteLine(text.ToString(),Category);
		}
	}
}
