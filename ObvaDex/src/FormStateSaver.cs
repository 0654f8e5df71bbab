using System.Windows.Forms;
using Microsoft.Win32;

namespace ObvaDex
{
	/// <summary>
	/// Saves a form's position and state under the product's own registry key
	/// (Application2.UserAppDataRegistry).
	/// </summary>
	public class FormStateSaver : Solveto.Windows.Forms.FormState
	{
		public FormStateSaver(Form form) : base(form)
		{
		}

		protected override RegistryKey RegistryKey
		{
			get
			{
				return Application2.UserAppDataRegistry;
			}
		}
	}
}
