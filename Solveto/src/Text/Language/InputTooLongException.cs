/*
 * Raised by ImeService when the IME answers E_INVALIDARG to an analysis request.
 */
using System;

namespace Solveto.Text.Language {
	
	public class InputTooLongException: ApplicationException {
		public InputTooLongException() {}
	}
}
