/*
 * Tests Module1's pointer-based helpers on stack structs: C time conversion, polygon editing and
 * geometry predicates, point and numeric helpers, and UTM conversion. Small helpers build polygons
 * from easting and northing pairs and read their eastings back.
 */
using System;
using Xunit;

public unsafe class ModuleTests
{
	private static CPolygon* Polygon(CPolygon* polygon, params double[] en)
	{
		Module1.ResizePolygon(polygon, en.Length / 2);
		for (int i = 0; i < en.Length / 2; i++)
			Module1.SetPoint(Module1.PointAt(polygon, i), en[2 * i], en[2 * i + 1], 0);
		return polygon;
	}

	private static double[] Eastings(CPolygon* polygon)
	{
		double[] e = new double[Module1.PointCount(polygon)];
		for (int i = 0; i < e.Length; i++)
			e[i] = Module1.PointAt(polygon, i)->e;
		return e;
	}

	private static C3Point P(double e, double n)
	{
		C3Point point;
		Module1.SetPoint(&point, e, n, 0);
		return point;
	}

	[Fact]
	public void MktimeAndGmtimeTurnADateIntoSecondsAndBack()
	{
		// Fields follow C's struct tm, with years since 1900 and a zero-based month; tm_isdst -1
		// lets mktime choose daylight saving for the local zone, while gmtime's result is checked
		// against UTC.
		TimeStruct time = new TimeStruct { tm_year = 126, tm_mon = 11, tm_mday = 13, tm_hour = 18, tm_min = 30, tm_sec = 15, tm_isdst = -1 };
		long seconds = Module1.mktime(&time);
		Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 13, 18, 30, 15, DateTimeKind.Local)).ToUnixTimeSeconds(), seconds);
		TimeStruct* back = Module1.gmtime(&seconds);
		DateTime utc = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
		Assert.Equal(new[] { utc.Year - 1900, utc.Month - 1, utc.Day, utc.Hour, utc.Minute, utc.Second, (int)utc.DayOfWeek, utc.DayOfYear - 1 },
			new[] { back->tm_year, back->tm_mon, back->tm_mday, back->tm_hour, back->tm_min, back->tm_sec, back->tm_wday, back->tm_yday });
	}

	[Fact]
	public void PolygonsAreClosedTrimmedAndIndexed()
	{
		CPolygon square = new CPolygon();
		Polygon(&square, 0, 0, 1, 0, 1, 1, 0, 1);
		// Closing appends the first point and returns true; a second close adds nothing, leaving
		// five points.
		Assert.True(Module1.ClosePolygon(&square));
		Assert.Equal(new double[] { 0, 1, 1, 0, 0 }, Eastings(&square));
		Module1.ClosePolygon(&square);
		Assert.Equal(5, Module1.PointCount(&square));
		Assert.Equal(1, Module1.IndexDistance(&square, 0, 3));

		CPolygon line = new CPolygon();
		Module1.TrimPolygon(Polygon(&line, 0, 0, 1, 1, 2, 4, 3, 9, 4, 16, 5, 25), 2, 4);
		Assert.Equal(new double[] { 2, 3, 4 }, Eastings(&line));
		// With the start after the end the range wraps, keeping indices 0, 1, 4 and 5.
		Module1.TrimPolygon(Polygon(&line, 0, 0, 1, 1, 2, 4, 3, 9, 4, 16, 5, 25), 4, 1);
		Assert.Equal(new double[] { 0, 1, 4, 5 }, Eastings(&line));

		Polygon(&line, 0, 0, 1, 1, 2, 4, 3, 9, 4, 16, 5, 25);
		// The wrapped range from 4 to 1 includes its ends; the inside test below excludes them, so
		// 5 and 0 pass but 1 and 4 do not.
		Assert.True(Module1.IsIndexInRange(&line, 4, 1, 0) && Module1.IsIndexInRange(&line, 4, 1, 1) && Module1.IsIndexInRange(&line, 4, 1, 4));
		Assert.False(Module1.IsIndexInRange(&line, 4, 1, 2) || Module1.IsIndexInRange(&line, 4, 1, 6));
		Assert.True(Module1.IsIndexInsideRange(&line, 4, 1, 5) && Module1.IsIndexInsideRange(&line, 4, 1, 0));
		Assert.False(Module1.IsIndexInsideRange(&line, 4, 1, 1) || Module1.IsIndexInsideRange(&line, 4, 1, 4) || Module1.IsIndexInsideRange(&line, 4, 1, 2));

		CPolygon copy = new CPolygon();
		Module1.AssignPolygon(&copy, &square);
		Module1.SetPoint(Module1.PointAt(&square, 1), 7, 7, 0);
		// AssignPolygon copies the points, so editing square leaves copy unchanged.
		Assert.Equal(new double[] { 0, 1, 1, 0, 0 }, Eastings(&copy));
	}

	[Fact]
	public void DiagonalsLieInsideAndCrossNoEdge()
	{
		CPolygon polygon = new CPolygon();
		Assert.True(Module1.IsDiagonal(Polygon(&polygon, 0, 0, 1, 0, 1, 1, 0, 1), 0, 2));
		Module1.ClosePolygon(&polygon);
		Assert.True(Module1.IsDiagonal(&polygon, 1, 3));
		// An L: the chord from (2,1) to (1,2) passes outside.
		Assert.False(Module1.IsDiagonal(Polygon(&polygon, 0, 0, 2, 0, 2, 1, 1, 1, 1, 2, 0, 2), 2, 4));
		// A notch from the west side: the chord from (4,0) to (0,4) crosses its edge.
		Polygon(&polygon, 0, 0, 4, 0, 4, 4, 0, 4, 0, 3, 3, 2, 0, 1);
		// InCones alone accepts this chord, so the rejection must come from the edge-crossing
		// check.
		Assert.True(Module1.InCones(&polygon, 1, 3));
		Assert.False(Module1.IsDiagonal(&polygon, 1, 3));
	}

	[Fact]
	public void SegmentsIntersectProperlyAtEndsAndWhenOverlapping()
	{
		Assert.True(Module1.Intersect(P(0, 0), P(2, 2), P(0, 2), P(2, 0)));
		// A segment ending on another counts for Intersect but not for IntersectProp; the
		// collinear overlaps below also count.
		Assert.True(Module1.Intersect(P(0, 0), P(2, 0), P(1, 0), P(1, 1)));
		Assert.False(Module1.IntersectProp(P(0, 0), P(2, 0), P(1, 0), P(1, 1)));
		Assert.False(Module1.Intersect(P(0, 0), P(1, 0), P(0, 1), P(1, 2)));
		Assert.True(Module1.Intersect(P(0, 0), P(2, 0), P(1, 0), P(3, 0)));
		Assert.True(Module1.Intersect(P(0, 0), P(0, 2), P(0, 1), P(0, 3)));
	}

	[Fact]
	public void PointRules()
	{
		C3Point zero = P(0, 0);
		Module1.Normalize(&zero);
		Assert.Equal(0, zero.e);
		C3Point a = P(0, 0), b = P(0.0009, 0), c = P(0.0011, 0);
		// The equality tolerance lies between 0.0009 and 0.0011.
		Assert.True(Module1.PointsEqual(&a, &b));
		Assert.False(Module1.PointsEqual(&a, &c));

		C3Point r, s = P(1, 0), t = P(1, 5), p = P(3, 2);
		// Projecting p onto segment s–t: (3,2) onto the vertical x = 1 gives (1,2); (2,0) onto y =
		// x gives (1,1), which is compared with a tolerance because the fields are float.
		Module1.GetClosestPoint2D(&r, &s, &t, &p);
		Assert.Equal((1f, 2f), (r.e, r.n));
		s = P(0, 1); t = P(5, 1); p = P(2, 4);
		Module1.GetClosestPoint2D(&r, &s, &t, &p);
		Assert.Equal((2f, 1f), (r.e, r.n));
		s = P(0, 0); t = P(2, 2); p = P(2, 0);
		Module1.GetClosestPoint2D(&r, &s, &t, &p);
		Assert.Equal(1, r.e, 5);
		Assert.Equal(1, r.n, 5);
	}

	[Fact]
	public void NumericHelpers()
	{
		int* x = stackalloc int[5];
		int* y = stackalloc int[5];
		for (int i = 0; i < 5; i++)
		{
			x[i] = 10 * i;
			y[i] = i;
		}
		// 25 lies between x[2] = 20 and x[3] = 30, so bisection returns 2.
		Assert.Equal(2, Module1.bisection(x, 5, 25));
		x[3] = 20;
		// With x[2] and x[3] both 20, interpolating at 20 gives y[2].
		Assert.Equal(2, Module1.linear_interpolate(x, y, 2, 20));
		// A negative exponent gives the reciprocal: 2^-3 = 0.125.
		Assert.Equal(0.125, Module1.IntegerPower(2, -3));
	}

	private static utmconverter Utm(double latitude, double longitude)
	{
		Ellipsoid ellipsoid;
		utmconverter converter;
		// The two doubles are the WGS 84 equatorial radius in metres and its eccentricity squared.
		Module1.InitUtmConverter(&converter, Module1.InitEllipsoid(&ellipsoid, 23, null, 6378137.0, 0.00669438));
		Module1.LatLonToUtm(&converter, latitude, longitude);
		return converter;
	}

	[Fact]
	public void UtmZonesFalseOriginsAndTheWayBack()
	{
		utmconverter u = Utm(0, 3);
		// Longitude 3 is zone 31's central meridian, so a point on the equator maps to the 500000
		// m false easting and 0 northing.
		Assert.Equal(500000, Raw.Double(&u, 24), 3);
		Assert.Equal(0, Raw.Double(&u, 16), 3);
		Assert.Equal(31, Raw.Int(&u, 32));
		u = Utm(60, 5);
		// Both zones differ from the plain six-degree rule, which would give 31 at 5°E and 32 at
		// 10°E: these are the Norway and Svalbard exceptions.
		Assert.Equal(32, Raw.Int(&u, 32));
		u = Utm(78, 10);
		Assert.Equal(33, Raw.Int(&u, 32));

		u = Utm(-33.9, 18.4);
		double northing = Raw.Double(&u, 16);
		Assert.InRange(northing, 6e6, 1e7);
		// Southern points carry a 10000000 m false northing, which is removed here before
		// converting back.
		Module1.UtmToLatLon(&u, Raw.Double(&u, 24), northing - 1e7, Raw.Int(&u, 32));
		Assert.Equal(-33.9, Raw.Double(&u, 0), 6);
		Assert.Equal(18.4, Raw.Double(&u, 8), 6);

		u = Utm(45, 3);
		// Convergence is 0 on the central meridian and grows with distance from it.
		Assert.Equal(0, Module1.ConvergenceCorrection(&u, 0, 45, 3));
		double near = Math.Abs(Module1.ConvergenceCorrection(&u, 0, 45, 4));
		Assert.InRange(near, 1e-3, Math.Abs(Module1.ConvergenceCorrection(&u, 0, 45, 5)) - 1e-3);
	}
}
