using System;
using System.IO;
using System.Windows.Forms;

namespace BackTool
{
	/// <summary>
	/// The main window: Open converts a Kongsberg .all file to a GSF file beside it, or takes a GSF
	/// file as it is, loads its pings into a Grid and shows the means of depth, backscatter and the
	/// filtered slopes.
	/// </summary>
	public class Form1 : Form
	{
		internal TextBox textBox1;

		public Form1()
		{
			Text = "BackTool";
			ClientSize = new System.Drawing.Size(560, 320);
			Button open = new Button { Text = "Open", Dock = DockStyle.Top };
			textBox1 = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
			open.Click += (sender, e) =>
			{
				using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Kongsberg .all or GSF files (*.all;*.gsf)|*.all;*.gsf|All files (*.*)|*.*" })
					if (dialog.ShowDialog(this) == DialogResult.OK)
						OpenFile(dialog.FileName);
			};
			Controls.Add(textBox1);
			Controls.Add(open);
		}

		public void OpenFile(string path)
		{
			string gsf = path;
			if (string.Equals(Path.GetExtension(path), ".all", StringComparison.OrdinalIgnoreCase))
			{
				gsf = Path.ChangeExtension(path, ".gsf");
				Module1.ConvertToGsf(path, gsf);
			}
			Grid grid = new Grid();
			Module1.LoadGsf(grid, gsf);
			grid.calculate_xtrack_and_along_track_slopes();
			double[,] mask = new double[grid.beam_flag.GetLength(0), grid.beam_flag.GetLength(1)];
			Array.Copy(grid.beam_flag, mask, mask.Length);
			double[,] xtslope = grid.Conditional_Median_Filter(grid.xtslope, mask, 1, 2.0);
			double[,] ltslope = grid.Conditional_Median_Filter(grid.ltslope, mask, 1, 2.0);
			textBox1.Text = string.Join(Environment.NewLine,
				"File: " + path,
				"Pings: " + grid.depth.GetLength(1),
				"Beams: " + grid.depth.GetLength(0),
				"Mean depth: " + Mean(grid.depth, mask).ToString("F2") + " m",
				"Mean backscatter: " + Mean(grid.beam_backscatter, mask).ToString("F2") + " dB",
				"Mean across-track slope: " + Mean(xtslope, mask).ToString("F4"),
				"Mean along-track slope: " + Mean(ltslope, mask).ToString("F4"));
		}

		// The mean over the cells whose mask is 0.
		private static double Mean(double[,] x, double[,] mask)
		{
			double sum = 0;
			int count = 0;
			for (int i = 0; (i < x.GetLength(0)); i++)
				for (int j = 0; (j < x.GetLength(1)); j++)
					if (mask[i, j] == 0)
					{
						sum = sum + x[i, j];
						count = count + 1;
					}
			return sum / count;
		}
	}
}
