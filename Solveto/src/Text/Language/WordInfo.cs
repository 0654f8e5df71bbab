/*
 * Describes one analyzed word by cutting its input, result and reading text out of the strings of
 * the parent MorphInfo. The input position is mapped from reading positions through the shared
 * index array. ToString prints the three texts, nPos and Flags, with the flags also shown in hex.
 */
using System;

using Solveto.Win32;

namespace Solveto.Text.Language {
	
	public class WordInfo {
		
		public readonly MorphInfo MorphInfo;
		
		private readonly MsIme.WDD WDD;
		
		public readonly string InputText;
		public readonly string ResultText;
		public readonly string ReadingText;
		public readonly int InputIndex;
		
		internal WordInfo(MorphInfo morph, MsIme.WDD wdd, int[] readingToInput) {
			MorphInfo = morph;
			WDD = wdd;
			// InputIndex is set first because GetInputText takes it as an argument.
			InputIndex = WDD.GetInputIndex(readingToInput);
			InputText = WDD.GetInputText(MorphInfo.InputText, InputIndex, readingToInput);
			ResultText = WDD.GetResultText(MorphInfo.ResultText);
			ReadingText = WDD.GetReadingText(MorphInfo.ReadingText);
		}
		
		public override string ToString() {
			return InputText
				 + " -> "
				 + ResultText
				 + " ["
				 + ReadingText
				 + "] "
				 + WDD.nPos
				 + " / "
				 + WDD.Flags
				 + " (0x"
				 + ((ushort)WDD.Flags).ToString("X")
				 + ")"
				 ;
		}
		
	}
	
}
