/*
 * Holds beam-by-ping grids of depth, position and backscatter, and derives seabed slopes,
 * median-filtered grids and beam geometry angles from them. allocate_arrays must run first;
 * calculate_xtrack_and_along_track_slopes then visits each cell, has find_mean_normal_to_grid
 * leave the local depth gradient in the shared unmanaged TANGENT point (built with P1, P2 and P3
 * as scratch), and projects it onto the horizontal direction from that ping's transducer. Angles
 * are stored in radians, but the public accessors take and return degrees.
 */
using System;
using System.Runtime.InteropServices;

partial class Grid
{
	private const double M_DEG2RAD = Math.PI / 180.0;
	private const double M_RAD2DEG = 180.0 / Math.PI;
	/// <summary>
	/// Sizes the four angular statistics arrays, giving 90 entries each.
	/// </summary>
	private const int M_MAXIMUM_ANGLE = 90;

	public double[,] beam_angle;
	public double[,] beam_backscatter;
	public double[,] corrected_backscatter;
	public double[,] xtslope;
	public double[,] ltslope;
	public double[,] bs_xtslope;
	public double[,] bs_ltslope;
	public double[,] depth;
	public double[,] easting;
	public double[,] northing;
	public byte[,] beam_flag;
	public double[] txdcr_easting;
	public double[] txdcr_northing;
	public double[] backscatter_correction_angle;
	public int[] rt_mode;
	public int[] rt_beamspacing;
	public int[] rt_rxgain;
	public double[] rt_pulse_length;
	public int[] rt_coverage_sector;
	public double[] rt_mean_bs;
	public double[] rt_cross_over_angle;
	public double[] mean_angle;
	public double[] mean_backscatter;
	public double[] std_deviation;
	public int[] mean_count;
	private bool memory_allocated = false;
	private double rx_beam_width;
	private double tx_beam_width;
	private double range;
	private double angle_off_nadir_at_tranducer;
	private double angle_off_nadir_at_seabed;
	private double grazing_angle_on_seabed;
	private double water_depth;
	private double sound_speed_at_transducer;
	private double sound_speed_at_seabed;
	private double cross_over_angle;
	private double pulse_length;
	private double along_track_slope;
	private double cross_track_slope;
	private double ar_nadir;
	private double ar_offnadir;
	/// <summary>
	/// Scratch points allocated once in the constructor and overwritten by every slope calculation,
	/// so two slope calculations on one instance must not run at the same time.
	/// </summary>
	private unsafe C3Point* P1;
	private unsafe C3Point* P2;
	private unsafe C3Point* P3;
	private unsafe C3Point* TANGENT;

	/// <summary>
	/// Other settings, such as seabed sound speed and pulse length, start at zero until set.
	/// </summary>
	public unsafe Grid()
	{
		range = 50;
		water_depth = 40;
		angle_off_nadir_at_tranducer = 45 * M_DEG2RAD;
		sound_speed_at_transducer = 1500.0;
		rx_beam_width = 1 * M_DEG2RAD;
		tx_beam_width = 1 * M_DEG2RAD;

		// Allocate all memory used in finding grid slopes
		P1 = (C3Point*)Marshal.AllocHGlobal(sizeof(C3Point));
		P2 = (C3Point*)Marshal.AllocHGlobal(sizeof(C3Point));
		P3 = (C3Point*)Marshal.AllocHGlobal(sizeof(C3Point));
		TANGENT = (C3Point*)Marshal.AllocHGlobal(sizeof(C3Point));
	}

	// Function to allocate all arrays
	public void allocate_arrays(int pings, int beams)
	{
		// Transmit transducer positions
		txdcr_easting = new double[pings];
		txdcr_northing = new double[pings];

		// Runtime parameters
		rt_coverage_sector = new int[pings];
		rt_beamspacing = new int[pings];
		rt_mode = new int[pings];
		rt_pulse_length = new double[pings];
		rt_rxgain = new int[pings];
		rt_mean_bs = new double[pings];

		// Grid data
		beam_angle = new double[beams, pings];
		beam_backscatter = new double[beams, pings];
		corrected_backscatter = new double[beams, pings];
		depth = new double[beams, pings];
		xtslope = new double[beams, pings];
		ltslope = new double[beams, pings];
		easting = new double[beams, pings];
		northing = new double[beams, pings];
		beam_flag = new byte[beams, pings];

		// Angular response statistics
		mean_angle = new double[M_MAXIMUM_ANGLE];
		mean_backscatter = new double[M_MAXIMUM_ANGLE];
		std_deviation = new double[M_MAXIMUM_ANGLE];
		mean_count = new int[M_MAXIMUM_ANGLE];

		// Signal that memory has been allocated for arrays
		memory_allocated = true;
	}

	/// <summary>
	/// Needs depth, easting, northing and the transducer positions filled first. xtslope is the
	/// gradient along the horizontal unit vector from the transducer to the cell, and ltslope is
	/// the gradient along its perpendicular (dn, -de).
	/// </summary>
	public unsafe void calculate_xtrack_and_along_track_slopes()
	{
		int i;
		int j;
		double de;
		double dn;
		double n;
		int np;
		int nb;

		// The grids are [beam, ping], as allocate_arrays sizes them, so the transducer position
		// is taken by the ping index j.
		nb = depth.GetLength(0);
		np = depth.GetLength(1);

		for (i = 0; (i < nb); i++)
			for (j = 0; (j < np); j++)
			{
				find_mean_normal_to_grid(i, j);
				de = easting[i, j] - txdcr_easting[j];
				dn = northing[i, j] - txdcr_northing[j];
				n = Math.Sqrt((dn * dn) + (de * de));
				// A cell due east of its transducer gives de = 1 and dn = 0, so xtslope =
				// TANGENT.e and ltslope = -TANGENT.n. A cell exactly at the transducer gives n =
				// 0, and the slopes become NaN.
				de = de / n;
				dn = dn / n;

				xtslope[i, j] = ((TANGENT->e) * de) + ((TANGENT->n) * dn);
				ltslope[i, j] = ((TANGENT->e) * dn) - ((TANGENT->n) * de);
			}
	}

	/// <summary>
	/// Leaves in TANGENT the depth gradient at cell [i, j] (e: change of depth per metre east, n:
	/// per metre north), from the mean normal of the triangles that the cell forms with its
	/// neighbours [i+1, j], [i, j+1], [i-1, j] and [i, j-1], taken two by two, that lie inside the
	/// grid. The edges are taken from the cell, so the float points keep their precision.
	/// </summary>
	private unsafe void find_mean_normal_to_grid(int i, int j)
	{
		// Offsets +i, +j, -i, -j; consecutive entries, wrapping from k = 3 to k = 0, pick two
		// neighbours at right angles, giving up to four triangles around the cell.
		int[] di = { 1, 0, -1, 0 };
		int[] dj = { 0, 1, 0, -1 };
		double ne = 0, nn = 0, nz = 0;

		for (int k = 0; (k < 4); k++)
		{
			// Triangles with a neighbour off the grid are skipped, so the corner cell [0, 0] uses
			// only the k = 0 triangle, and an edge cell uses two.
			if (!edge_to_neighbour(i, j, i + di[k], j + dj[k], P1) ||
				!edge_to_neighbour(i, j, i + di[(k + 1) % 4], j + dj[(k + 1) % 4], P2))
				continue;
			// Normal of the triangle, turned to a positive depth component
			Module1.SetPoint(P3, ((double)P1->n * P2->z) - ((double)P1->z * P2->n),
				((double)P1->z * P2->e) - ((double)P1->e * P2->z),
				((double)P1->e * P2->n) - ((double)P1->n * P2->e));
			Module1.Normalize(P3);
			// Flipping keeps every normal pointing the same way, so normals from triangles of
			// opposite winding add up instead of cancelling.
			if (P3->z < 0)
				Module1.Scale(P3, -1);
			ne = ne + P3->e;
			nn = nn + P3->n;
			nz = nz + P3->z;
		}
		// For a plane with normal (a, b, c), depth changes by -a/c per metre east and -b/c per
		// metre north; summed normals give the same ratio as their mean. A one-cell grid has no
		// triangles and divides zero by zero.
		Module1.SetPoint(TANGENT, -ne / nz, -nn / nz, 0);
	}

	// Sets P to the edge from cell [i, j] to cell [p, q]; false when [p, q] lies outside the grid.
	private unsafe bool edge_to_neighbour(int i, int j, int p, int q, C3Point* P)
	{
		if ((p < 0) || (p >= depth.GetLength(0)) || (q < 0) || (q >= depth.GetLength(1)))
			return false;
		Module1.SetPoint(P, easting[p, q] - easting[i, j], northing[p, q] - northing[i, j],
			depth[p, q] - depth[i, j]);
		return true;
	}

	/// <summary>
	/// Replaces each cell of x by the median of the cells within n rows and columns whose f value
	/// is 0. Values go to Y first so filtered cells do not feed later windows; Y is then copied
	/// over x.
	/// </summary>
	public void Median_Filter_2D(double[,] x, double[,] f, int n)
	{
		int size = ((2 * n) + 1);
		int j, k, m;
		double[,] Y;
		double[] l = new double[size * size];
		Y = new double[x.GetLength(0), x.GetLength(1)];

		for (m = 0; (m < x.GetLength(0)); m++)
			for (j = 0; (j < x.GetLength(1)); j++)
			{
				k = 0;
				for (int p = (m - n); (p <= (m + n)); p++)
					for (int q = (j - n); (q <= (j + n)); q++)
						if ((p >= 0) && (p < x.GetLength(0)) && (q >= 0) && (q < x.GetLength(1)) &&
							(f[p, q] == 0))
						{
							l[k] = x[p, q];
							k = k + 1;
						}
				Array.Sort(l, 0, k);
				// An even count takes the lower middle value: the sorted values [1, 2, 5, 9] give
				// 2. A window with no unmasked cells gives 0.
				if (k > 0)
				{
					if ((k % 2) != 0)
						Y[m, j] = l[k / 2];
					else
						Y[m, j] = l[(k / 2) - 1];
				}
				else
					Y[m, j] = 0;
			}
		Array.Copy(Y, x, Y.Length);
	}

	/// <summary>
	/// Returns a median-filtered copy in which unmasked cells keep their original value unless they
	/// differ from the median by at least factor times the RMS difference. Masked cells keep the
	/// median of their unmasked neighbours.
	/// </summary>
	public double[,] Conditional_Median_Filter(double[,] x, double[,] x_mask, int neighbors, double factor)
	{
		int i, j;
		double[,] x_filt;
		double std = 0, delta;
		int k = 0;

		x_filt = new double[x.GetLength(0), x.GetLength(1)];
		Array.Copy(x, x_filt, x.Length);

		Median_Filter_2D(x_filt, x_mask, neighbors);

		for (i = 0; (i < x.GetLength(0)); i++)
			for (j = 0; (j < x.GetLength(1)); j++)
				if (x_mask[i, j] == 0.0)
				{
					delta = x_filt[i, j] - x[i, j];
					std = std + (delta * delta);
					k = k + 1;
				}

		// With an RMS of 0.5 and factor 2, the threshold is 1: a cell that moves 0.3 reverts, and
		// one that moves 1.4 keeps the median.
		std = Math.Sqrt(std / (k - 1)) * factor;
		for (i = 0; (i < x.GetLength(0)); i++)
			for (j = 0; (j < x.GetLength(1)); j++)
				if (x_mask[i, j] == 0.0)
				{
					delta = x_filt[i, j] - x[i, j];
					if (Math.Abs(delta) < std)
						x_filt[i, j] = x[i, j];
				}

		return x_filt;
	}

	public void Rx_beam_width(double val) { rx_beam_width = (val * M_DEG2RAD); }
	public double Rx_beam_width() { return (rx_beam_width * M_RAD2DEG); }
	public void Tx_beam_width(double val) { tx_beam_width = (val * M_DEG2RAD); }
	public double Tx_beam_width() { return (tx_beam_width * M_RAD2DEG); }
	public void Range(double val) { range = val; }
	public double Range() { return range; }
	public void Sound_speed_at_transducer(double val) { sound_speed_at_transducer = val; }
	public double Sound_speed_at_transducer() { return sound_speed_at_transducer; }
	public void Cross_over_angle(double val) { cross_over_angle = (val * M_DEG2RAD); }
	public double Cross_over_angle() { return (cross_over_angle * M_RAD2DEG); }
	public void Water_depth(double val) { water_depth = val; }
	public double Water_depth() { return water_depth; }
	public void Pulse_length(double val) { pulse_length = val; }
	public double Pulse_length() { return pulse_length; }
	public void Ar_nadir(double val) { ar_nadir = val; }
	public double Ar_nadir() { return ar_nadir; }
	public void Ar_offnadir(double val) { ar_offnadir = val; }
	public double Ar_offnadir() { return ar_offnadir; }
	public void Along_track_slope(double val) { along_track_slope = val * M_DEG2RAD; }
	public double Along_track_slope() { return (along_track_slope * M_RAD2DEG); }
	public void Cross_track_slope(double val) { cross_track_slope = val * M_DEG2RAD; }
	public double Cross_track_slope() { return (cross_track_slope * M_RAD2DEG); }
	public void Angle_off_nadir_at_tranducer(double val) { angle_off_nadir_at_tranducer = (val * M_DEG2RAD); }
	public double Angle_off_nadir_at_tranducer() { return (angle_off_nadir_at_tranducer * M_RAD2DEG); }
	public void Angle_off_nadir_at_seabed(double val) { angle_off_nadir_at_seabed = (val * M_DEG2RAD); }
	/// <summary>
	/// Recomputes and stores the seabed angle by Snell's law from the transducer angle and the two
	/// sound speeds; with the default seabed speed of 0 it returns 0.
	/// </summary>
	public double Angle_off_nadir_at_seabed() { angle_off_nadir_at_seabed = System.Math.Asin((System.Math.Sin(angle_off_nadir_at_tranducer) * sound_speed_at_seabed / sound_speed_at_transducer)); return angle_off_nadir_at_seabed * M_RAD2DEG; }
	public void Grazing_angle_on_seabed(double val) { grazing_angle_on_seabed = (val * M_DEG2RAD); }
	/// <summary>
	/// Uses the stored seabed angle, so call the Angle_off_nadir_at_seabed getter first; an
	/// along-track slope of 0 and a seabed angle of 30 degrees give 60.
	/// </summary>
	public double Grazing_angle_on_seabed() { grazing_angle_on_seabed = along_track_slope + (90.0 * M_DEG2RAD) - angle_off_nadir_at_seabed; return grazing_angle_on_seabed * M_RAD2DEG; }
	public void Sound_speed_at_seabed(double val) { sound_speed_at_seabed = val; }
	public double Sound_speed_at_seabed() { return sound_speed_at_seabed; }

	/// <summary>
	/// Takes the larger of two angles, one from the pulse length and one from the receive beam
	/// width. With a pulse of 0.001 s at 1500 m/s, a depth of 40 and a beam of 1 degree, they are
	/// about 11.0 and 39.6 degrees, so about 39.6 is kept.
	/// </summary>
	private void calculate_cross_over_angle()
	{
		double top_part, bottom_part;
		double first_term;

		first_term = pulse_length * sound_speed_at_transducer;

		top_part = System.Math.Acos(1.0 / ((first_term / (water_depth * 2)) + 1.0));

		bottom_part = rx_beam_width * water_depth / first_term;
		bottom_part = System.Math.Sqrt((bottom_part * bottom_part) + 1.0) - (bottom_part);
		bottom_part = System.Math.Asin(bottom_part);

		cross_over_angle = top_part;
		if (bottom_part > top_part)
			cross_over_angle = bottom_part;
		else
			cross_over_angle = top_part;
	}

	/// <summary>
	/// Gives the area corrections in decibels; a flat seabed gives ar_nadir = 0, and an along-track
	/// slope of 0 makes ar_offnadir take the log of zero.
	/// </summary>
	private void calculate_area_corrections()
	{
		double x;
		double y;

		x = System.Math.Cos(cross_track_slope);

		ar_nadir = System.Math.Log10(System.Math.Cos(along_track_slope) * x) * 10.0;

		y = System.Math.Asin((System.Math.Sin(angle_off_nadir_at_tranducer) *
							  sound_speed_at_seabed / sound_speed_at_transducer));
		angle_off_nadir_at_seabed = y;
		ar_offnadir = System.Math.Log10((System.Math.Sin(along_track_slope) * x) /
										System.Math.Sin(angle_off_nadir_at_seabed)) * 10.0;
	}
}
