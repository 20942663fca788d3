/*
 * Checks Grid's slopes, its plain and conditional median filters and its Snell's-law angles on
 * grids small enough to work out by hand.
 */
using System;
using Xunit;

public class GridTests
{
	[Fact]
	public void SlopesAreThePlaneGradientAcrossAndAlongTrack()
	{
		// 5 beams by 3 pings on the plane depth = 30 + 0.2 e - 0.1 n, transducer off to the west.
		Grid grid = new Grid();
		// The arrays come out indexed [beam, ping], five beams by three pings, as the loops below
		// use them.
		grid.allocate_arrays(3, 5);
		for (int j = 0; j < 3; j++)
		{
			grid.txdcr_easting[j] = -25;
			grid.txdcr_northing[j] = 7 * j + 3;
			for (int i = 0; i < 5; i++)
			{
				grid.easting[i, j] = 10 * i;
				grid.northing[i, j] = 7 * j;
				grid.depth[i, j] = 30 + (0.2 * grid.easting[i, j]) - (0.1 * grid.northing[i, j]);
			}
		}
		grid.calculate_xtrack_and_along_track_slopes();
		for (int j = 0; j < 3; j++)
			for (int i = 0; i < 5; i++)
			{
				double de = grid.easting[i, j] - grid.txdcr_easting[j];
				double dn = grid.northing[i, j] - grid.txdcr_northing[j];
				double n = Math.Sqrt((de * de) + (dn * dn));
				// Across-track slope is the gradient (0.2, -0.1) dotted with the unit vector from
				// transducer to beam, along-track the gradient dotted with that vector turned to
				// (dn, -de); at beam 0, ping 0, de = 25 and dn = -3 give 5.3 / 25.18 ≈ 0.2105.
				Assert.Equal(((0.2 * de) - (0.1 * dn)) / n, grid.xtslope[i, j], 5);
				Assert.Equal(((0.2 * dn) + (0.1 * de)) / n, grid.ltslope[i, j], 5);
			}
	}

	[Fact]
	public void MedianFilterLeavesMaskedCellsOutAndClipsAtEdges()
	{
		Grid grid = new Grid();
		double[,] spike = { { 2, 2, 2 }, { 2, 50, 2 }, { 2, 2, 2 } };
		grid.Median_Filter_2D(spike, new double[3, 3], 1);
		Assert.Equal(new double[,] { { 2, 2, 2 }, { 2, 2, 2 }, { 2, 2, 2 } }, spike);

		double[,] row = { { 5, 1, 9 } };
		// The masked 9 is left out of every window, its own included; the clipped window {5, 1}
		// yields 1.
		grid.Median_Filter_2D(row, new double[,] { { 0, 0, 1 } }, 1);
		Assert.Equal(new double[,] { { 1, 1, 1 } }, row);
	}

	[Fact]
	public void ConditionalMedianFilterReplacesOnlyOutliersInAnyColumn()
	{
		double[,] x = { { 1, 1, 1, 1.5 }, { 1, 1, 20, 1 }, { 1, 1, 1, 1 } };
		double[,] filtered = new Grid().Conditional_Median_Filter(x, new double[3, 4], 1, 1.0);
		// The 20 lies more than 1.0 from its window median of 1 and is replaced; the 1.5 is only
		// 0.5 off and is kept.
		Assert.Equal(new double[,] { { 1, 1, 1, 1.5 }, { 1, 1, 1, 1 }, { 1, 1, 1, 1 } }, filtered);
		Assert.Equal(20, x[1, 2]);
	}

	[Fact]
	public void SeabedAnglesFollowSnellsLawInDegrees()
	{
		Grid grid = new Grid();
		grid.Angle_off_nadir_at_tranducer(30);
		grid.Sound_speed_at_transducer(1500);
		grid.Sound_speed_at_seabed(1530);
		// sin 30° × 1530 / 1500 = 0.51, about 30.66 degrees at the seabed.
		double seabed = Math.Asin(0.5 * 1530 / 1500) * 180 / Math.PI;
		Assert.Equal(seabed, grid.Angle_off_nadir_at_seabed(), 9);
		Assert.Equal(90 - seabed, grid.Grazing_angle_on_seabed(), 9);
	}
}
