/*
 * Program entry point: clears the OEM type, then runs CommandContext.
 */
using System;

using RalneRo.Windows;
using RalneRo.Core;

namespace Solveto.Startup {
public class Startup {
	[STAThread]
	static void Main () {
		ProductInfo.SetOemType(OemType.None);
		CommandContext.Run();
	}
}

}
