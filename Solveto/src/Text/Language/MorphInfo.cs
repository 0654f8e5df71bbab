/*
 * Holds one analysis result together with the input it came from. It splits the result into
 * WordInfo entries, each built from one word record plus the reading-to-input index map that all
 * the entries share.
 */
using Solveto.Win32;

namespace Solveto.Text.Language
{
	public class MorphInfo {
		
		private string _input;
		private MsIme.MORRSLT _result;
		
		public readonly WordInfo[] WordInfo;
		
		internal MorphInfo(string input, MsIme.MORRSLT result) {
			_input = input;
			_result = result;
			MsIme.WDD[] wdds = result.GetWDD();
			
			WordInfo = new WordInfo[wdds.Length];
			int[] readingToInput = result.GetIndexFromReadingToInput();
			for(int i = 0; i < wdds.Length; i++) {
				WordInfo[i] = new WordInfo(this, wdds[i], readingToInput);
			}
		}
		
		public string InputText {
			get {
				return _input;
			}
		}
		
		public string ResultText {
			get {
				return _result.pwchOutput;
			}
		}
		
		public string ReadingText {
			get {
				return _result.pwchRead;
			}
		}
		
	}
	
}
