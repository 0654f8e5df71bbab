using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObvaDex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalneRo.Tests
{
	/// <summary>
	/// Joins the libraries to the program's assembly once per test run, as the program's start
	/// does, with the user's data in a folder of the test run and settings under a registry key
	/// of the tests.
	/// </summary>
	static class TestApp
	{
		public static void Start()
		{
			lock (typeof(TestApp))
			{
				if (Application2.HasMainAssembly)
					return;
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "RalneRo.Tests." + Guid.NewGuid()));
				Application2.NeutralCompanyName = "RalneRo.Tests";
				Application2.SetMainAssembly(typeof(Solveto.Startup.Startup).Assembly);
				RalneRo.Core.ProductInfo.SetOemType(RalneRo.Core.OemType.None);
			}
		}

		/// <summary>
		/// Runs action on this thread while a timer closes the message boxes it shows; returns how
		/// many there were.
		/// </summary>
		public static int CloseMessageBoxes(Action action)
		{
			int boxes = 0;
			using (Timer timer = new Timer())
			{
				timer.Interval = 50;
				timer.Tick += delegate
				{
					foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
					{
						box.Close();
						boxes++;
					}
				};
				timer.Start();
				action();
			}
			return boxes;
		}
	}
}
