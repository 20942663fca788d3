/*
 * Runs Form1.OpenFile on a generated .all file and then on the GSF it wrote, expecting the same
 * summary apart from the path.
 */
using System.IO;
using Xunit;

public class FormTests
{
	[Fact]
	public void OpensAnAllFileAndTheGsfBesideItToTheSameSummary()
	{
		// Three pings of three beams, heading north, the depth rising to the east.
		AllFile all = new AllFile();
		for (int p = 0; p < 3; p++)
			all.Depth(20261213, 1000 * p, 0, new[]
			{
				new[] { 1900, -1000, 500 * p, 8000, 0, 260, 50, -40 },
				new[] { 2050, 500, 500 * p, 8500, 0, 250, 60, -30 },
				new[] { 2100, 1000, 500 * p, 8000, 0, 260, 50, -20 },
			});
		string path = all.Save("form");
		using (BackTool.Form1 form = new BackTool.Form1())
		{
			form.OpenFile(path);
			string summary = form.textBox1.Text;
			Assert.Contains("Pings: 3", summary);
			Assert.Contains("Beams: 3", summary);
			// Depths 19, 20.5 and 21 m average 20.17 m; reflectivities -40, -30 and -20 at 0.5 dB
			// average -15 dB.
			Assert.Contains("Mean depth: 20.17 m", summary);
			Assert.Contains("Mean backscatter: -15.00 dB", summary);
			Assert.Contains("Mean across-track slope: ", summary);
			// Mean divides by the count of unmasked cells, so a fully masked grid would print NaN.
			Assert.DoesNotContain("NaN", summary);

			string gsf = Path.ChangeExtension(path, ".gsf");
			Assert.True(File.Exists(gsf));
			form.OpenFile(gsf);
			Assert.Equal(summary.Replace(path, gsf), form.textBox1.Text);
		}
	}
}
