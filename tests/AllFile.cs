using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Module1 keeps the byte order of the datagram being read in a static field.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Writes Kongsberg .all datagrams, in either byte order, for the tests.
internal class AllFile
{
	private readonly List<byte> file = new List<byte>();
	private readonly bool bigEndian;
	private List<byte> body;

	public AllFile(bool bigEndian = false) { this.bigEndian = bigEndian; }

	// Starts a datagram: STX, type, model, date (yyyymmdd), time (ms since midnight), counter, serial.
	public AllFile Start(char type, int date, int ms)
	{
		body = new List<byte> { 2, (byte)type };
		return Put(300, 2).Put(date, 4).Put(ms, 4).Put(1, 2).Put(100, 2);
	}

	public AllFile Put(long value, int size)
	{
		byte[] bytes = new byte[size];
		Array.Copy(BitConverter.GetBytes(value), bytes, size);
		if (bigEndian)
			Array.Reverse(bytes);
		body.AddRange(bytes);
		return this;
	}

	public AllFile Put(float value) { return Put(BitConverter.ToInt32(BitConverter.GetBytes(value), 0), 4); }

	public AllFile Text(string text) { body.AddRange(Encoding.ASCII.GetBytes(text)); return this; }

	// Ends the datagram with ETX and a checksum, behind its length.
	public AllFile End()
	{
		body.Add(3);
		Put(0, 2);
		List<byte> datagram = body;
		body = new List<byte>();
		Put(datagram.Count, 4);
		file.AddRange(body);
		file.AddRange(datagram);
		return this;
	}

	public string Save(string name)
	{
		string path = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N") + ".all");
		File.WriteAllBytes(path, file.ToArray());
		return path;
	}

	// A depth datagram: heading 0.01 deg, z and x/y resolution cm, sampling rate Hz, and per beam
	// depth, across, along, depression angle 0.01 deg, azimuth 0.01 deg, range, quality, reflectivity 0.5 dB.
	public AllFile Depth(int date, int ms, int heading, int[][] beams)
	{
		Start('D', date, ms).Put(heading, 2).Put(15000, 2).Put(500, 2).Put(beams.Length, 1).Put(beams.Length, 1)
			.Put(1, 1).Put(1, 1).Put(10000, 2);
		foreach (int[] b in beams)
			Put(b[0], 2).Put(b[1], 2).Put(b[2], 2).Put(b[3], 2).Put(b[4], 2).Put(b[5], 2).Put(b[6], 1).Put(0, 1).Put(b[7], 1).Put(0, 1);
		return End();
	}
}

// Reads the program's reader by its byte offsets, pointers kept in 4-byte fields.
internal static unsafe class Raw
{
	public static int Int(void* owner, int offset) { return *(int*)((byte*)owner + offset); }
	public static double Double(void* owner, int offset) { return *(double*)((byte*)owner + offset); }
	public static double Beam(void* owner, int offset, int beam) { return ((double*)Int(owner, offset))[beam]; }
	public static short Beams(void* owner) { return *(short*)((byte*)owner + 136); }
}
