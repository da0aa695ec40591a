/*
 * Entry point: runs MainForm's message loop on a single-threaded apartment thread until that form
 * closes.
 */
using System;
using System.Windows.Forms;

namespace AutoOptimizer
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
