/*
 * Builds small .all files with AllFile, converts each to a GSF beside it through
 * Module1.ConvertToGsf, and walks the result with OpenGsf and ReadRecord, checking values at fixed
 * offsets of the GsfReader through Raw. Each read continues from where the previous call left the
 * reader, so the order of reads in a test matters.
 */
using System;
using System.IO;
using Xunit;

public unsafe class ConvertTests
{
	private const int Date = 20261213;
	/// <summary>
	/// Each row follows AllFile.Depth: depth, across and along in cm, depression and azimuth in
	/// 0.01 deg, range, quality and reflectivity in 0.5 dB; Ping2's beam 1 reflectivity of -20
	/// gives the -10 dB that the S datagram leaves in place.
	/// </summary>
	private static readonly int[][] Ping1 = { new[] { 2000, -500, 10, 8000, 9000, 267, 50, -40 }, new[] { 2100, 0, 10, 9000, 9000, 250, 60, -38 }, new[] { 2200, 500, 10, 8000, 9000, 270, 55, -36 } };
	private static readonly int[][] Ping2 = { new[] { 2050, -510, 20, 8000, 9000, 268, 50, -40 }, new[] { 2150, 0, 20, 9000, 9000, 251, 60, -20 }, new[] { 2250, 510, 20, 8000, 9000, 271, 55, -36 } };

	// I, U, two D pings with an S for the second, and one ping as an N plus an X.
	private static string Survey()
	{
		AllFile all = new AllFile();
		all.Start('I', Date, 1000).Put(101, 2).Text("WLZ=0.1,SMH=12,").Put(0, 1).End();
		// Two entries: depths 500 and 10000 read back as 5 and 100, speeds 14800 and 14900 as 1480
		// and 1490.
		all.Start('U', Date, 2000).Put(Date, 4).Put(1500, 4).Put(2, 2).Put(1, 2).Put(500, 4).Put(14800, 4).Put(10000, 4).Put(14900, 4).End();
		all.Depth(Date, 3000, 9000, Ping1).Depth(Date, 4000, 9000, Ping2);
		// Samples -40 and -42 go to beam 0 and -30 to beam 2, so at 0.5 dB their means give -20.5
		// and -15 dB; beam 2's own -36 would have given -18.
		all.Start('S', Date, 4000).Put(0, 2).Put(0, 2).Put(0, 2).Put(0, 2).Put(0, 2).Put(0, 1).Put(0, 1).Put(0, 2).Put(0, 1).Put(2, 1)
			.Put(0, 1).Put(0, 1).Put(2, 2).Put(0, 2).Put(2, 1).Put(0, 1).Put(1, 2).Put(0, 2).Put(-40, 1).Put(-42, 1).Put(-30, 1).End();
		all.Start('N', Date, 5000).Put(15000, 2).Put(1, 2).Put(2, 2).Put(2, 2).Put(10000f).Put(0, 4)
			.Put(150, 2).Put(0, 2).Put(0f).Put(0f).Put(0f).Put(0, 2).Put(0, 1).Put(0, 1).Put(0f);
		// Angles of -4500 and 4500 hundredths come back as -45 and 45 degrees.
		foreach (int angle in new[] { -4500, 4500 })
			all.Put(angle, 2).Put(0, 1).Put(0, 1).Put(0, 2).Put(0, 1).Put(0, 1).Put(angle < 0 ? 0.030f : 0.031f).Put(0, 2).Put(0, 1).Put(0, 1);
		all.End();
		all.Start('X', Date, 5000).Put(18000, 2).Put(15000, 2).Put(5f).Put(2, 2).Put(1, 2).Put(10000f).Put(0, 1).Put(0, 3);
		// Reflectivity -250 reads back as -25 dB; the second beam's 0x80 byte reappears as 1 in
		// the per-beam bytes checked below.
		all.Put(30.5f).Put(-30f).Put(0.5f).Put(0, 2).Put(70, 1).Put(0, 1).Put(0, 1).Put(0, 1).Put(-250, 2);
		all.Put(31.5f).Put(30f).Put(0.5f).Put(0, 2).Put(70, 1).Put(0, 1).Put(0x80, 1).Put(0, 1).Put(-260, 2);
		return all.End().Save("survey");
	}

	private static string Converted(string all)
	{
		string gsf = Path.ChangeExtension(all, ".gsf");
		Module1.ConvertToGsf(all, gsf);
		return gsf;
	}

	[Fact]
	public void ConvertsEveryDatagramKindToItsRecords()
	{
		GsfReader gsf = new GsfReader();
		GsfReader* reader = &gsf;
		Module1.OpenGsf(reader, Converted(Survey()), 2);

		Module1.ReadRecord(reader);
		Assert.Equal(6, Raw.Int(reader, 3248));
		Assert.Equal("WLZ=0.1,SMH=12,", new string((sbyte*)Raw.Int(reader, 2956)));
		Module1.ReadRecord(reader);
		Assert.Equal(3, Raw.Int(reader, 3248));
		Assert.Equal(2, Raw.Int(reader, 1344));
		Assert.Equal(new[] { 5.0, 100.0, 1480.0, 1490.0 }, new[] { Raw.Beam(reader, 1348, 0), Raw.Beam(reader, 1348, 1), Raw.Beam(reader, 1352, 0), Raw.Beam(reader, 1352, 1) });

		int[][][] pings = { Ping1, Ping2 };
		for (int p = 0; p < 2; p++)
		{
			Module1.ReadRecord(reader);
			Assert.Equal(2, Raw.Int(reader, 3248));
			Assert.Equal(3, Raw.Beams(reader));
			// Heading 9000 hundredths becomes 90 degrees; depth 2000 cm becomes 20 m, range 267
			// over the 10000 Hz sampling rate 0.0267, and depression 80 degrees becomes 90 - 80 =
			// 10.
			Assert.Equal(90.0, Raw.Double(reader, 160), 6);
			for (int i = 0; i < 3; i++)
			{
				int[] b = pings[p][i];
				Assert.Equal(b[0] * 0.01, Raw.Beam(reader, 696, i), 3);
				Assert.Equal(b[1] * 0.01, Raw.Beam(reader, 704, i), 3);
				Assert.Equal(b[2] * 0.01, Raw.Beam(reader, 708, i), 3);
				Assert.Equal(b[5] / 10000.0, Raw.Beam(reader, 712, i), 5);
				Assert.Equal(90.0 - b[3] * 0.01, Raw.Beam(reader, 716, i), 6);
			}
		}
		// The S datagram's sample means replace the second ping's backscatter of beams 0 and 2.
		Assert.Equal(new[] { -20.5, -10.0, -15.0 }, new[] { Raw.Beam(reader, 720, 0), Raw.Beam(reader, 720, 1), Raw.Beam(reader, 720, 2) }, new Near(0.05));

		Module1.ReadRecord(reader);
		Assert.Equal(2, Raw.Beams(reader));
		Assert.Equal(new[] { -45.0, 45.0 }, new[] { Raw.Beam(reader, 716, 0), Raw.Beam(reader, 716, 1) });
		Assert.Equal(0.030, Raw.Beam(reader, 712, 0), 5);
		Assert.Equal(1.5, Raw.Beam(reader, 764, 1), 6);
		Assert.Equal(new[] { 30.5, -30.0, -25.0 }, new[] { Raw.Beam(reader, 696, 0), Raw.Beam(reader, 704, 0), Raw.Beam(reader, 720, 0) }, new Near(0.01));
		Assert.Equal(new byte[] { 0, 1 }, new[] { ((byte*)Raw.Int(reader, 756))[0], ((byte*)Raw.Int(reader, 756))[1] });

		Module1.ReadRecord(reader);
		// A read past the fourth record, the N/X ping, leaves -1 in the reader's first field.
		Assert.Equal(-1, Raw.Int(reader, 0));
		Module1.CloseGsf(reader);
	}

	[Fact]
	public void ConvertsEitherByteOrderToTheSameValues()
	{
		double[][] depths = new double[2][];
		for (int order = 0; order < 2; order++)
		{
			GsfReader gsf = new GsfReader();
			GsfReader* reader = &gsf;
			Module1.OpenGsf(reader, Converted(new AllFile(order == 1).Depth(Date, 3000, 9000, Ping1).Save("order")), 2);
			Module1.ReadRecord(reader, 2);
			depths[order] = new[] { Raw.Beam(reader, 696, 0), Raw.Beam(reader, 704, 2), Raw.Beam(reader, 712, 1), Raw.Double(reader, 160) };
			Module1.CloseGsf(reader);
		}
		Assert.Equal(20.0, depths[1][0], 3);
		// Big-endian input must yield the same depth, across distance, range and heading as
		// little-endian.
		Assert.Equal(depths[0], depths[1]);
	}

	[Fact]
	public void GsfRecordsAreCountedSoughtAndReadByNumber()
	{
		string path = Converted(Survey());
		GsfReader gsf = new GsfReader();
		GsfReader* reader = &gsf;
		Module1.OpenGsf(reader, path, 4);
		Assert.Equal(3, Module1.gsfGetNumberRecords(Raw.Int(reader, 3824), 2));

		// Reading ping 2 by number gives Ping2's first depth, 2050 cm = 20.5 m.
		Module1.ReadRecord(reader, 2, 2);
		Assert.Equal(20.5, Raw.Beam(reader, 696, 0), 3);
		Assert.Equal(2, Raw.Int(reader, 3252));

		Module1.CloseGsf(reader);
		Module1.OpenGsf(reader, path, 2);
		Module1.ReadRecord(reader, 2);
		Module1.ReadRecord(reader, 2);
		// After two pings read in turn, seeking back and reading again lands on ping 1.
		Module1.SeekRepeatedly(reader, 2);
		Module1.ReadRecord(reader, 2);
		Assert.Equal(1, Raw.Int(reader, 3252));
		Module1.ReadRecord(reader);
		Module1.ReadRecord(reader);
		// Seek without a record kind returns to the start, so the next read is again the kind-6
		// record that opens the file.
		Module1.Seek(reader);
		Module1.ReadRecord(reader);
		Assert.Equal(6, Raw.Int(reader, 3248));
		Module1.CloseGsf(reader);
	}
}

internal class Near : System.Collections.Generic.IEqualityComparer<double>
{
	private readonly double tolerance;
	public Near(double tolerance) { this.tolerance = tolerance; }
	public bool Equals(double x, double y) { return Math.Abs(x - y) <= tolerance; }
	/// <summary>
	/// A constant hash puts every value in one bucket, since equality within a tolerance is not
	/// transitive and no hash could agree with it.
	/// </summary>
	public int GetHashCode(double value) { return 0; }
}
