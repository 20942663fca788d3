/*
 * Converts sonar datagram files to GSF through the GSF library, and loads GSF pings into a grid in
 * UTM coordinates; polygon geometry, small vector maths and C runtime bindings sit alongside.
 * Native blocks are reached as raw bytes, with At, IntAt, DoubleAt and the pointer helpers reading
 * and writing fields at fixed offsets, so every handler depends on the offset constants and tables
 * at the top. ConvertToGsf reads each length-prefixed datagram into one reusable buffer, sets the
 * shared byte-order flag and dispatches by type. The depth, XYZ and range handlers build one ping
 * in the reader's beam arrays until a datagram of another time, or the end of the file, flushes it
 * through WritePendingPing. LoadGsf reads the ping records twice: once to size the grid, then to
 * place each beam by heading and UTM position.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

internal unsafe partial class Module1
{
/// <summary>
/// Fixed byte offsets into the unmanaged layouts. Changing one changes which field every helper
/// below touches, because nothing checks these values against the struct definitions.
/// </summary>
private const int DatagramBufferOffset = 24;
private const int DatagramBufferSizeOffset = 28;
private const int DatagramStreamOffset = 69284;
private const int PolygonCountOffset = 4;
private const int PolygonPointsOffset = 8;
/// <summary>
/// Each polygon point is three 4-byte floats, which matches the float* access in the point helpers.
/// </summary>
private const int PointSize = 12;
private const int GsfStatusOffset = 0;
private const int GsfRecordsOffset = 8;
private const int GsfDataIdOffset = 3240;
private const int GsfHandleOffset = 3824;
private const int GsfBufferOffset = 3828;
/// <summary>
/// 3828 + 64000 ends exactly at BeamCapacityOffset (67828), so a larger buffer would overlap the
/// beam capacity field.
/// </summary>
private const int GsfBufferSize = 64000;
private const int BeamCapacityOffset = 67828;
private const int BeamFlagsOffset = 756;
private const int BeamCountOffset = 136;
private const int ScaleFlagsOffset = 208;

// Degrees to radians and radians to degrees.
internal const double M_DEG2RAD = Math.PI / 180.0;
internal const double M_RAD2DEG = 180.0 / Math.PI;

/// <summary>
/// Pointer fields of the datagram that FreeDatagram releases, skipping any that are null. The last
/// entry, 24, is the read buffer that ReadBytes grows.
/// </summary>
private static readonly int[] DatagramBufferOffsets = { 68528, 68560, 68556, 68552, 68544, 68, 124, 176, 180, 69276, 69272, 232, 68448, 68488, 68376, 68408, 24 };
/// <summary>
/// The nine per-beam arrays of a ping, which EnsureBeamBuffers allocates and frees as a group. It
/// tests only 704 to see whether they exist. The array at 756 holds one byte per beam; the others
/// hold one double per beam.
/// </summary>
private static readonly int[] BeamBufferOffsets = { 704, 708, 716, 764, 696, 720, 756, 732, 712 };
/// <summary>
/// Int-sized fields that ClearReader sets to zero, among them the beam array pointers and the
/// capacity at 67828. They are overwritten, not freed.
/// </summary>
private static readonly int[] ClearedReaderFields = { 3240, 3252, 3248, 3220, 3236, 3232, 3224, 3228, 696, 704, 744, 708, 748, 716, 764, 756, 1160, 700, 712, 720, 724, 728, 732, 760, 752, 768, 772, 736, 740, 1348, 1352, 67836, 67828, 67832, 67840 };

/// <summary>
/// NativeDelete and NativeNew bind the same runtime entry points as free and malloc below, so a
/// block from either pair can be released by either free.
/// </summary>
[DllImport("msvcrt20.dll",CallingConvention=CallingConvention.Cdecl,SetLastError=true,EntryPoint="free")]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void NativeDelete(void* block);
[DllImport("msvcrt20.dll",CallingConvention=CallingConvention.Cdecl,SetLastError=true,EntryPoint="malloc")]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void* NativeNew(uint size);
/// <summary>
/// StreamRead uses the thiscall convention, so its first argument, the stream, is passed as the
/// instance.
/// </summary>
[DllImport("msvcrt20.dll",CallingConvention=CallingConvention.ThisCall,SetLastError=true,EntryPoint="StreamRead")]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe NativeInterop.istream* StreamRead(NativeInterop.istream* stream,sbyte* buffer,int count);
[DllImport("msvcrt20.dll",CallingConvention=CallingConvention.ThisCall,SetLastError=true,EntryPoint="StreamClose")]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void StreamClose(NativeInterop.ifstream* stream);
[DllImport("msvcrt20.dll",CallingConvention=CallingConvention.Cdecl,SetLastError=true,EntryPoint="StreamOpen")]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe NativeInterop.istream* StreamOpen(string path);
[DllImport("msvcrt20.dll",CallingConvention=CallingConvention.Cdecl,SetLastError=true,EntryPoint="malloc")]
public static extern unsafe void* malloc(uint Size);
[DllImport("msvcrt20.dll",CallingConvention=CallingConvention.Cdecl,SetLastError=true,EntryPoint="free")]
public static extern unsafe void free(void* block);
[DllImport("msvcrt20.dll",CallingConvention=CallingConvention.Cdecl,SetLastError=true,EntryPoint="realloc")]
public static extern unsafe void* realloc(void* block,uint size);
/// <summary>
/// The 64-bit time variants. The gmtime and mktime wrappers below pass straight through to them.
/// </summary>
[DllImport("msvcrt20.dll",CallingConvention=CallingConvention.Cdecl,SetLastError=true,EntryPoint="_gmtime64")]
public static extern unsafe TimeStruct* _gmtime64(long* time);
[DllImport("msvcrt20.dll",CallingConvention=CallingConvention.Cdecl,SetLastError=true,EntryPoint="_mktime64")]
public static extern unsafe long _mktime64(TimeStruct* time);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="abs")]
public static extern int abs(int a);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="fabs")]
public static extern double fabs(double a);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="strncpy")]
public static extern unsafe sbyte* strncpy(sbyte* destination,sbyte* source,uint count);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="acos")]
public static extern double acos(double x);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="asin")]
public static extern double asin(double x);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="atan")]
public static extern double atan(double x);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="atan2")]
public static extern double atan2(double y,double x);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="cos")]
public static extern double cos(double x);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="sin")]
public static extern double sin(double x);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="tan")]
public static extern double tan(double x);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="log10")]
public static extern double log10(double x);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="pow")]
public static extern double pow(double x,double y);
[DllImport("msvcrt20.dll",SetLastError=true,CallingConvention=CallingConvention.Cdecl,EntryPoint="sqrt")]
public static extern double sqrt(double x);
/// <summary>
/// Each GSF call returns a status, which the reader helpers store at GsfStatusOffset. Every call
/// after gsfOpen takes the handle kept at GsfHandleOffset.
/// </summary>
[DllImport("libgsf.dll",CallingConvention=CallingConvention.Cdecl,EntryPoint="gsfWrite")]
public static extern unsafe int gsfWrite(int handle,t_gsfDataID* dataId,t_gsfRecords* records);
[DllImport("libgsf.dll",CallingConvention=CallingConvention.Cdecl,EntryPoint="gsfSeek")]
public static extern int gsfSeek(int handle,int option);
[DllImport("libgsf.dll",CallingConvention=CallingConvention.Cdecl,EntryPoint="gsfRead")]
public static extern unsafe int gsfRead(int handle,int recordId,t_gsfDataID* dataId,t_gsfRecords* records,byte* stream,int maxSize);
[DllImport("libgsf.dll",CallingConvention=CallingConvention.Cdecl,EntryPoint="gsfClose")]
public static extern int gsfClose(int handle);
[DllImport("libgsf.dll",CallingConvention=CallingConvention.Cdecl,EntryPoint="gsfGetNumberRecords")]
public static extern int gsfGetNumberRecords(int handle,int recordId);
[DllImport("libgsf.dll",CallingConvention=CallingConvention.Cdecl,EntryPoint="gsfOpen")]
public static extern unsafe int gsfOpen(sbyte* filename,int mode,int* handle);

/// <summary>
/// Addresses a field by byte offset from an unmanaged block. No bounds are checked, so the offset
/// tables alone decide which memory is touched.
/// </summary>
private static byte* At(void* owner, int offset)
{
return (byte*)owner + offset;
}
private static int* IntAt(void* owner, int offset)
{
return (int*)At(owner, offset);
}
private static double* DoubleAt(void* owner, int offset)
{
return (double*)At(owner, offset);
}
/// <summary>
/// Pointer fields are stored as 4-byte ints, so these layouts assume pointers of that width.
/// </summary>
private static void* GetPointer(void* owner, int offset)
{
return (void*)*IntAt(owner, offset);
}
private static void SetPointer(void* owner, int offset, void* value)
{
*IntAt(owner, offset) = (int)value;
}
/// <summary>
/// Returns the byte size of count doubles, saturating instead of wrapping. 536870911 is the largest
/// count whose ×8 fits in a uint; a count of 536870912 yields uint.MaxValue rather than wrapping to
/// 0.
/// </summary>
private static uint DoubleArrayBytes(uint count)
{
return count <= 536870911u ? count << 3 : uint.MaxValue;
}

/// <summary>
/// A double argument resolves to this managed overload rather than to the native int abs.
/// </summary>
internal static double abs(double value)
{
return Math.Abs(value);
}
internal static TimeStruct* gmtime(long* time)
{
return _gmtime64(time);
}
internal static long mktime(TimeStruct* value)
{
return _mktime64(value);
}
/// <summary>
/// Fills an ellipsoid block with the id at 0, the name pointer at 4, the radius at 8 and, at 16,
/// the value that LatLonToUtm uses as eccentricity squared.
/// </summary>
internal static Ellipsoid* InitEllipsoid(Ellipsoid* ellipsoid, int Id, sbyte* name, double radius, double ecc)
{
*IntAt(ellipsoid, 0) = Id;
SetPointer(ellipsoid, 4, name);
*DoubleAt(ellipsoid, 8) = radius;
*DoubleAt(ellipsoid, 16) = ecc;
return ellipsoid;
}
// Sets a converter's radius and eccentricity squared from an ellipsoid, with no zone set.
internal static utmconverter* InitUtmConverter(utmconverter* converter, Ellipsoid* ellipsoid)
{
*DoubleAt(converter, 48) = *DoubleAt(ellipsoid, 8);
*DoubleAt(converter, 56) = *DoubleAt(ellipsoid, 16);
*IntAt(converter, 32) = -1;
return converter;
}
/// <summary>
/// Runs the main form on a single-threaded apartment thread, as Windows Forms needs.
/// Application.Run returns only when the form closes.
/// </summary>
[STAThread]
internal static int Main(string[] args)
{
Application.EnableVisualStyles();
Application.SetCompatibleTextRenderingDefault(false);
Application.Run(new BackTool.Form1());
return 0;
}

/// <summary>
/// Closes the input stream kept at DatagramStreamOffset. FreeDatagram releases the buffers but
/// leaves the stream open, so both calls are needed.
/// </summary>
internal static void CloseDatagramStream(datagram* dg)
{
StreamClose((NativeInterop.ifstream*)GetPointer(dg, DatagramStreamOffset));
}
/// <summary>
/// Frees every non-null buffer listed in DatagramBufferOffsets. The fields keep the freed
/// addresses, so the datagram must not be read again afterwards.
/// </summary>
internal static void FreeDatagram(datagram* dg)
{
foreach (int offset in DatagramBufferOffsets)
{
void* buffer = GetPointer(dg, offset);
if (buffer != null)
{
NativeDelete(buffer);
}
}
}
internal static void FinishDatagram(datagram* dg)
{
}
internal static sbyte* ReadChars(datagram* dg, int length)
{
return (sbyte*)ReadBytes(dg, length);
}
/// <summary>
/// Reads length bytes into the datagram's single buffer, growing it only when length exceeds the
/// recorded size. When it grows, the old contents are discarded, not copied. Each call writes from
/// the start of the buffer, so any pointer returned earlier now sees the new bytes: in ConvertToGsf
/// the 4-byte length field is overwritten by the body read that follows it.
/// </summary>
internal static byte* ReadBytes(datagram* dg, int length)
{
if (length > *IntAt(dg, DatagramBufferSizeOffset))
{
NativeDelete(GetPointer(dg, DatagramBufferOffset));
SetPointer(dg, DatagramBufferOffset, NativeNew((uint)length));
*IntAt(dg, DatagramBufferSizeOffset) = length;
}
byte* buffer = (byte*)GetPointer(dg, DatagramBufferOffset);
StreamRead((NativeInterop.istream*)GetPointer(dg, DatagramStreamOffset), (sbyte*)buffer, length);
return buffer;
}
internal static bool DatagramHasError(datagram* dg)
{
return false;
}
/// <summary>
/// Reverses length bytes in place, converting a value from the other byte order into this
/// machine's. A length of 1 or less leaves the data unchanged.
/// </summary>
internal static void ReverseBytes(datagram* dg, byte* data, int length)
{
for (int front = 0, back = length - 1; front < back; front++, back--)
{
byte value = data[front];
data[front] = data[back];
data[back] = value;
}
}

/// <summary>
/// Interpolation search over an ascending x of nx entries for the index low with x[low] &lt;= xi
/// &lt;= x[low+1]. Each step guesses mid by interpolating linearly between x[low] and x[high].
/// After six steps the guess is averaged with the midpoint, so a skewed array still converges.
/// Example: x = {0,10,20,30}, xi = 15: the estimate is 15*3/30 = 1.5, so mid is 1; since xi &gt;
/// 10, low becomes 1, and x[2] = 20 &gt;= 15 ends the search at 1.
/// </summary>
internal static int bisection(int* x, int nx, int xi)
{
int low = 0;
int high = nx - 1;
int iteration = 0;
while (high - low > 1)
{
iteration++;
double estimate = (double)(xi - x[low]) * (double)(high - low) / (x[high] - x[low]) + low;
int mid;
if (iteration > 6)
{
mid = (int)((estimate + (high + low) * 0.5) * 0.5);
}
else
{
mid = (int)estimate;
}
if (xi > x[mid])
{
low = mid;
if (x[mid + 1] >= xi)
{
break;
}
}
else
{
high = mid;
if (x[mid - 1] <= xi)
{
low = mid - 1;
break;
}
}
}
return low;
}
/// <summary>
/// Integer linear interpolation of y at ri between entries i and i+1, the kind of index that
/// bisection returns; the division truncates. With x from 10 to 20, y from 100 to 200 and ri = 15:
/// 100*5/10 + 100 = 150. Equal x values return y[i] instead of dividing by zero.
/// </summary>
internal static int linear_interpolate(int* x, int* y, int i, int ri)
{
if (x[i + 1] == x[i])
{
return y[i];
}
return (y[i + 1] - y[i]) * (ri - x[i]) / (x[i + 1] - x[i]) + y[i];
}

internal static void SwapBytes(byte* left, byte* right)
{
byte value = *left;
*left = *right;
*right = value;
}
/// <summary>
/// A float argument selects these managed overloads over the double natives of the same names, and
/// the result is rounded back to float.
/// </summary>
internal static float acosf(float value)
{
return (float)Math.Acos(value);
}
internal static float atan2f(float y, float x)
{
return (float)Math.Atan2(y, x);
}
internal static float sqrtf(float value)
{
return (float)Math.Sqrt(value);
}
internal static float acos(float value)
{
return (float)Math.Acos(value);
}
internal static float atan2(float y, float x)
{
return (float)Math.Atan2(y, x);
}
internal static float sqrt(float value)
{
return (float)Math.Sqrt(value);
}

internal static C3Point* InitPoint(C3Point* point)
{
return point;
}
internal static C3Point* InitPoint(C3Point* point, double x, double y, double z)
{
float* v = (float*)point;
v[0] = (float)x;
v[1] = (float)y;
v[2] = (float)z;
return point;
}
internal static float LengthSquared(C3Point* point)
{
float* v = (float*)point;
double x = v[0];
double y = v[1];
double z = v[2];
return (float)(x * x + y * y + z * z);
}
/// <summary>
/// The squares are summed in double, and the sum is rounded to float before the square root;
/// Normalize takes the same steps.
/// </summary>
internal static float Length(C3Point* point)
{
float* v = (float*)point;
double x = v[0];
double y = v[1];
double z = v[2];
return (float)Math.Sqrt((float)(x * x + y * y + z * z));
}
internal static void Scale(C3Point* point, float factor)
{
float* v = (float*)point;
v[0] = v[0] * factor;
v[1] = v[1] * factor;
v[2] = v[2] * factor;
}
internal static void AssignPoint(C3Point* point, C3Point* P)
{
float* v = (float*)point;
float* source = (float*)P;
v[0] = source[0];
v[1] = source[1];
v[2] = source[2];
}
internal static C3Point* MultiplyPoint(C3Point* point, C3Point* result, float f)
{
float* v = (float*)point;
float* r = (float*)result;
r[0] = v[0] * f;
r[1] = v[1] * f;
r[2] = v[2] * f;
return result;
}
internal static C3Point* DividePoint(C3Point* point, C3Point* result, float f)
{
float* v = (float*)point;
float* r = (float*)result;
r[0] = v[0] / f;
r[1] = v[1] / f;
r[2] = v[2] / f;
return result;
}
/// <summary>
/// Two points match when every axis differs by at most 0.001. IsClosed and ClosePolygon rely on
/// this tolerance.
/// </summary>
internal static bool PointsEqual(C3Point* point, C3Point* P)
{
float* v = (float*)point;
float* other = (float*)P;
for (int axis = 0; axis < 3; axis++)
{
float difference = Math.Abs(v[axis] - other[axis]);
if (difference > 0.001f)
{
return false;
}
}
return true;
}
/// <summary>
/// A zero-length vector is left unchanged rather than divided by zero; otherwise each axis is
/// scaled by the same reciprocal.
/// </summary>
internal static void Normalize(C3Point* point)
{
float* v = (float*)point;
double x = v[0];
double y = v[1];
double z = v[2];
float length = (float)Math.Sqrt((float)(x * x + y * y + z * z));
if (length != 0f)
{
float inverse = (float)(1.0 / length);
v[0] = v[0] * inverse;
v[1] = v[1] * inverse;
v[2] = v[2] * inverse;
}
}
internal static void SetPoint(C3Point* point, double x, double y, double z)
{
float* v = (float*)point;
v[0] = (float)x;
v[1] = (float)y;
v[2] = (float)z;
}

/// <summary>
/// A polygon block holds its point count at offset 4 and a pointer to packed 12-byte points at
/// offset 8. Point i lies 12*i bytes into that array, with no bounds check.
/// </summary>
internal static int PointCount(CPolygon* polygon)
{
return *IntAt(polygon, PolygonCountOffset);
}
internal static C3Point* PointAt(CPolygon* polygon, int index)
{
return (C3Point*)((byte*)GetPointer(polygon, PolygonPointsOffset) + index * PointSize);
}
internal static C3Point* PointAtReadOnly(CPolygon* polygon, int index)
{
return (C3Point*)((byte*)GetPointer(polygon, PolygonPointsOffset) + index * PointSize);
}
/// <summary>
/// Returns the foot of the perpendicular from P to the infinite line through start and end, in x
/// and y, with z taken from start; the result is not clamped to the segment. If the x values differ
/// by less than 0.001 (a near-vertical line), the result is (start.x, P.y). If the y values do (a
/// near-horizontal line), it is (P.x, start.y).
/// </summary>
internal static C3Point* GetClosestPoint2D(C3Point* result, C3Point* start, C3Point* end, C3Point* P)
{
float* r = (float*)result;
float* s = (float*)start;
float* e = (float*)end;
float* p = (float*)P;
if (Math.Abs(s[0] - e[0]) < 0.001f)
{
r[0] = s[0];
r[1] = p[1];
r[2] = s[2];
return result;
}
if (Math.Abs(e[1] - s[1]) < 0.001f)
{
r[0] = p[0];
r[1] = s[1];
r[2] = s[2];
return result;
}
// For y = slope*x + intercept the foot is at x = (slope*(P.y − intercept) + P.x) / (slope² + 1),
// written here in rearranged form. With start (0,0), end (1,1) and P (0,2): slope is 1 and
// intercept 0, so x = 2*0.5 = 1 and y = 1.
float slope = (float)(((double)e[1] - s[1]) / ((double)e[0] - s[0]));
float intercept = (float)(s[1] - (double)s[0] * slope);
double slopeValue = slope;
float x = (float)(((double)p[1] - intercept + (double)p[0] / slope) * (slopeValue / (slopeValue * slopeValue + 1.0)));
r[0] = x;
r[1] = (float)((double)x * slope + intercept);
r[2] = s[2];
return result;
}
internal static bool Xor(bool x, bool y)
{
return x ^ y;
}
/// <summary>
/// A proper crossing of a-b and c-d: each segment's ends must lie on opposite sides of the other
/// segment's line. Any collinear triple returns false here and is left for Intersect to handle.
/// </summary>
internal static bool IntersectProp(C3Point a, C3Point b, C3Point c, C3Point d)
{
if (Colinear(a, b, c) || Colinear(a, b, d) || Colinear(c, d, a) || Colinear(c, d, b))
{
return false;
}
return Xor(Left(a, b, c), Left(a, b, d)) && Xor(Left(c, d, a), Left(c, d, b));
}
/// <summary>
/// Adds the improper cases to IntersectProp: an end of one segment lying on the other, which also
/// covers touching and overlapping collinear segments.
/// </summary>
internal static bool Intersect(C3Point a, C3Point b, C3Point c, C3Point d)
{
if (IntersectProp(a, b, c, d))
{
return true;
}
return Between(a, b, c) || Between(a, b, d) || Between(c, d, a) || Between(c, d, b);
}
/// <summary>
/// Copies P's points after resizing the target; assigning a polygon to itself does nothing. If the
/// resize fails, the count left on the polygon limits how many points are copied.
/// </summary>
internal static void AssignPolygon(CPolygon* polygon, CPolygon* P)
{
if (polygon != P)
{
ResizePolygon(polygon, *IntAt(P, PolygonCountOffset));
for (int i = 0; i < *IntAt(polygon, PolygonCountOffset); i++)
{
AssignPoint(PointAt(polygon, i), PointAt(P, i));
}
}
}
/// <summary>
/// Sets the point count and reallocates the array. Zero frees the array and sets its pointer to
/// null. A first allocation that fails leaves the count at 0. A failed realloc returns false and
/// keeps the old array and count, since realloc leaves the block valid. Points past the old count
/// are not initialised.
/// </summary>
internal static bool ResizePolygon(CPolygon* polygon, int count)
{
void* points = GetPointer(polygon, PolygonPointsOffset);
if (count == 0)
{
if (points != null)
{
free(points);
}
SetPointer(polygon, PolygonPointsOffset, null);
*IntAt(polygon, PolygonCountOffset) = 0;
return true;
}
if (points == null)
{
void* block = malloc((uint)(count * PointSize));
SetPointer(polygon, PolygonPointsOffset, block);
if (block == null)
{
*IntAt(polygon, PolygonCountOffset) = 0;
return false;
}
*IntAt(polygon, PolygonCountOffset) = count;
return true;
}
void* resized = realloc(points, (uint)(count * PointSize));
if (resized == null)
{
return false;
}
SetPointer(polygon, PolygonPointsOffset, resized);
*IntAt(polygon, PolygonCountOffset) = count;
return true;
}
/// <summary>
/// Keeps the index range first..last, which wraps past the end when first &gt; last. Example: with
/// 10 points, first 7 and last 2, indices 3..6 are removed one at a time at index 3, leaving
/// 0,1,2,7,8,9 in stored order. RemovePoint only lowers the count, so the final resize returns the
/// spare memory.
/// </summary>
internal static bool TrimPolygon(CPolygon* polygon, int first, int last)
{
if (first == 0)
{
return ResizePolygon(polygon, last + 1);
}
// When first <= last the range is kept by resizing to last+1 and removing the points before first;
// otherwise the points between last and first are removed.
if (first <= last)
{
ResizePolygon(polygon, last + 1);
for (int i = 0; i < first; i++)
{
RemovePoint(polygon, 0);
}
return ResizePolygon(polygon, *IntAt(polygon, PolygonCountOffset));
}
for (int i = last + 1; i < first; i++)
{
RemovePoint(polygon, last + 1);
}
return ResizePolygon(polygon, *IntAt(polygon, PolygonCountOffset));
}
/// <summary>
/// Appends a copy of point 0 when the first and last points differ, so a closed polygon stores its
/// start point twice. A failed resize returns false and leaves the polygon unchanged.
/// </summary>
internal static bool ClosePolygon(CPolygon* polygon)
{
if (!IsClosed(polygon))
{
if (!ResizePolygon(polygon, *IntAt(polygon, PolygonCountOffset) + 1))
{
return false;
}
AssignPoint(PointAt(polygon, *IntAt(polygon, PolygonCountOffset) - 1), PointAt(polygon, 0));
}
return true;
}
/// <summary>
/// Counts index steps between two vertices. An open polygon gives the signed difference. A closed
/// one, whose count includes the repeated start, gives the shorter way round: with 6 stored points
/// (5 vertices), indices 0 and 4 give direct 4 and around |6−4−1| = 1, so the result is 1.
/// </summary>
internal static int IndexDistance(CPolygon* polygon, int Point1, int Point2)
{
if (!IsClosed(polygon))
{
return Point2 - Point1;
}
int direct = Math.Abs(Point2 - Point1);
int around = Math.Abs(*IntAt(polygon, PolygonCountOffset) - direct - 1);
return direct < around ? direct : around;
}
internal static bool IsDiagonal(CPolygon* polygon, int first, int second)
{
return InCones(polygon, first, second) && CrossesNoEdge(polygon, first, second);
}
/// <summary>
/// Whether index lies in first..last inclusive, where first &gt; last means the range wraps past
/// the end. With 10 points, first 8 and last 2, indices 8, 9, 0, 1 and 2 are in range.
/// </summary>
internal static bool IsIndexInRange(CPolygon* polygon, int first, int last, int index)
{
if (index < 0 || index >= *IntAt(polygon, PolygonCountOffset))
{
return false;
}
if (first <= last)
{
return index >= first && index <= last;
}
return !(index > last && index < first);
}
/// <summary>
/// Like IsIndexInRange but with both ends excluded. With 10 points, first 8 and last 2 give 9, 0
/// and 1; first 2 and last 8 give 3 to 7.
/// </summary>
internal static bool IsIndexInsideRange(CPolygon* polygon, int first, int last, int index)
{
if (index < 0 || index >= *IntAt(polygon, PolygonCountOffset))
{
return false;
}
if (first <= last)
{
return index > first && index < last;
}
return !(index >= last && index <= first);
}

// Twice the signed area of the triangle (a, b, c) on e and n: positive when c lies left of a->b.
private static double Area2(C3Point a, C3Point b, C3Point c)
{
return ((double)b.e - a.e) * ((double)c.n - a.n) - ((double)c.e - a.e) * ((double)b.n - a.n);
}
/// <summary>
/// Left and Colinear test Area2 exactly, with no tolerance, unlike the 0.001 that PointsEqual uses.
/// </summary>
internal static bool Left(C3Point a, C3Point b, C3Point c)
{
return Area2(a, b, c) > 0.0;
}
internal static bool Colinear(C3Point a, C3Point b, C3Point c)
{
return Area2(a, b, c) == 0.0;
}
internal static bool Between(C3Point a, C3Point b, C3Point c)
{
if (!Colinear(a, b, c))
{
return false;
}
// c lies on the segment a-b, compared by e unless a and b share it.
if (a.e != b.e)
{
return (a.e <= c.e && c.e <= b.e) || (a.e >= c.e && c.e >= b.e);
}
return (a.n <= c.n && c.n <= b.n) || (a.n >= c.n && c.n >= b.n);
}
/// <summary>
/// A polygon counts as closed when it has more than one point and its last point equals the first
/// within 0.001; a single point never counts as closed.
/// </summary>
internal static bool IsClosed(CPolygon* polygon)
{
int count = *IntAt(polygon, PolygonCountOffset);
return count > 1 && PointsEqual(PointAt(polygon, 0), PointAt(polygon, count - 1));
}
/// <summary>
/// Shifts the points after index down by one and lowers the count. The array keeps its size, so
/// callers resize afterwards to release the memory.
/// </summary>
internal static void RemovePoint(CPolygon* polygon, int index)
{
int count = *IntAt(polygon, PolygonCountOffset);
for (int i = index; i < count - 1; i++)
{
AssignPoint(PointAt(polygon, i), PointAt(polygon, i + 1));
}
*IntAt(polygon, PolygonCountOffset) = count - 1;
}
/// <summary>
/// Tests the two ends in turn, each against the other. Neighbours wrap modulo count, so the
/// previous vertex of vertex 0 is count−1.
/// </summary>
internal static bool InCones(CPolygon* polygon, int first, int second)
{
// A closed polygon's repeated last point is not a vertex of its own.
int count = *IntAt(polygon, PolygonCountOffset) - (IsClosed(polygon) ? 1 : 0);
int[] ends = { first, second };
for (int k = 0; k < 2; k++)
{
C3Point a = *PointAt(polygon, ends[k]);
C3Point b = *PointAt(polygon, ends[1 - k]);
C3Point previous = *PointAt(polygon, (ends[k] + count - 1) % count);
C3Point next = *PointAt(polygon, (ends[k] + 1) % count);
// At a convex vertex b must lie strictly inside the cone; at a reflex one, outside the
// complementary cone.
bool inside = Left(a, next, previous) || Colinear(a, next, previous)
? Left(a, b, previous) && Left(b, a, next)
: !((Left(a, b, next) || Colinear(a, b, next)) && (Left(b, a, previous) || Colinear(b, a, previous)));
if (!inside)
{
return false;
}
}
return true;
}
/// <summary>
/// Checks the segment first-second against every edge from i to i+1, including the wrapping edge
/// from the last vertex back to 0.
/// </summary>
internal static bool CrossesNoEdge(CPolygon* polygon, int first, int second)
{
int count = *IntAt(polygon, PolygonCountOffset) - (IsClosed(polygon) ? 1 : 0);
for (int i = 0; i < count; i++)
{
int j = (i + 1) % count;
// Edges that touch either end of the segment are passed over.
if (i != first && i != second && j != first && j != second &&
Intersect(*PointAt(polygon, first), *PointAt(polygon, second), *PointAt(polygon, i), *PointAt(polygon, j)))
{
return false;
}
}
return true;
}

/// <summary>
/// An int exponent selects this managed overload over the native double pow, so pow(2.0, 3) is
/// computed by IntegerPower.
/// </summary>
internal static double pow(double value, int exponent)
{
return IntegerPower(value, exponent);
}
/// <summary>
/// Square-and-multiply: each set bit of |exponent| multiplies the result by the current power of
/// value. For 2^5 (binary 101): result 2 and value 4, then value 16 and result 32. A negative
/// exponent returns the reciprocal, and exponent 0 returns 1.
/// </summary>
internal static double IntegerPower(double value, int exponent)
{
uint remaining = exponent >= 0 ? (uint)exponent : (uint)(-exponent);
double result = 1.0;
while (true)
{
if ((remaining & 1u) != 0u)
{
result = result * value;
}
remaining = remaining >> 1;
if (remaining == 0u)
{
break;
}
value = value * value;
}
return exponent < 0 ? 1.0 / result : result;
}

internal static GsfReader* InitGsfReader(GsfReader* reader)
{
return reader;
}
internal static void ReleaseGsfReader(GsfReader* reader)
{
}
/// <summary>
/// Closes the handle and keeps gsfClose's status. An ArgumentException from the call is swallowed;
/// other exceptions pass through.
/// </summary>
internal static void CloseGsf(GsfReader* reader)
{
try
{
*IntAt(reader, GsfStatusOffset) = gsfClose(*IntAt(reader, GsfHandleOffset));
}
catch (ArgumentException)
{
}
}
/// <summary>
/// Grows the nine beam arrays to hold count beams. If the capacity is too small and the arrays
/// exist, all of them are freed, set to null and created again. Arrays that are large enough are
/// kept, so the capacity never shrinks. New arrays are not zeroed here; BeginPing clears the part
/// that a new ping uses.
/// </summary>
internal static void EnsureBeamBuffers(GsfReader* reader, uint count)
{
if ((uint)*IntAt(reader, BeamCapacityOffset) < count && GetPointer(reader, 704) != null)
{
foreach (int offset in BeamBufferOffsets)
{
NativeDelete(GetPointer(reader, offset));
SetPointer(reader, offset, null);
}
}
if (GetPointer(reader, 704) == null)
{
foreach (int offset in BeamBufferOffsets)
{
uint size = offset == BeamFlagsOffset ? count : DoubleArrayBytes(count);
SetPointer(reader, offset, NativeNew(size));
}
*IntAt(reader, BeamCapacityOffset) = (int)count;
}
}
/// <summary>
/// Routes a datagram by the type byte stored at byte 8 of the datagram block. Types not listed here
/// are read and skipped.
/// </summary>
internal static void DispatchDatagram(GsfReader* reader, datagram* dg)
{
switch ((char)*At(dg, 8))
{
case 'D':
ConvertDepth(reader, dg);
break;
case 'I':
ConvertInstallationParameters(reader, dg);
break;
case 'N':
case 'X':
ConvertXyzOrRawRange(reader, dg);
break;
case 'S':
ConvertSeabedImage(reader, dg);
break;
case 'U':
ConvertSoundVelocityProfile(reader, dg);
break;
}
}
/// <summary>
/// All three overloads read into the data id at 3240, the records block at 8 and the 64000-byte
/// stream buffer, and store gsfRead's status at offset 0.
/// </summary>
internal static void ReadRecord(GsfReader* reader)
{
*IntAt(reader, GsfStatusOffset) = gsfRead(*IntAt(reader, GsfHandleOffset), 0, (t_gsfDataID*)At(reader, GsfDataIdOffset), (t_gsfRecords*)At(reader, GsfRecordsOffset), At(reader, GsfBufferOffset), GsfBufferSize);
}
internal static void ReadRecord(GsfReader* reader, int recordId)
{
*IntAt(reader, GsfStatusOffset) = gsfRead(*IntAt(reader, GsfHandleOffset), recordId, (t_gsfDataID*)At(reader, GsfDataIdOffset), (t_gsfRecords*)At(reader, GsfRecordsOffset), At(reader, GsfBufferOffset), GsfBufferSize);
}
/// <summary>
/// Stores the requested id and number at 3248 and 3252, which are 8 and 12 bytes into the data id
/// block, before reading.
/// </summary>
internal static void ReadRecord(GsfReader* reader, int recordId, int recordNumber)
{
*IntAt(reader, 3248) = recordId;
*IntAt(reader, 3252) = recordNumber;
*IntAt(reader, GsfStatusOffset) = gsfRead(*IntAt(reader, GsfHandleOffset), recordId, (t_gsfDataID*)At(reader, GsfDataIdOffset), (t_gsfRecords*)At(reader, GsfRecordsOffset), At(reader, GsfBufferOffset), GsfBufferSize);
}
internal static void Seek(GsfReader* reader)
{
*IntAt(reader, GsfStatusOffset) = gsfSeek(*IntAt(reader, GsfHandleOffset), 1);
}
/// <summary>
/// Calls gsfSeek with option 3 count times, keeping only the last status.
/// </summary>
internal static void SeekRepeatedly(GsfReader* reader, int count)
{
for (int i = 0; i < count; i++)
{
*IntAt(reader, GsfStatusOffset) = gsfSeek(*IntAt(reader, GsfHandleOffset), 3);
}
}
/// <summary>
/// Writes the record that the data id and records blocks currently describe. Callers set the id at
/// 3248 first: the handlers here use 2 for a ping, 3 for a sound velocity profile and 6 for a
/// comment.
/// </summary>
internal static void WriteRecord(GsfReader* reader)
{
*IntAt(reader, GsfStatusOffset) = gsfWrite(*IntAt(reader, GsfHandleOffset), (t_gsfDataID*)At(reader, GsfDataIdOffset), (t_gsfRecords*)At(reader, GsfRecordsOffset));
}
/// <summary>
/// Zeroes the listed int fields and 20 scale entries of 24 bytes starting at 224. Each entry has a
/// scale at +0 and an offset at +8; these are the slots ComputeScaleFactors fills. Pointers are
/// zeroed, not freed, so the arrays they held must be released first.
/// </summary>
internal static void ClearReader(GsfReader* reader)
{
foreach (int offset in ClearedReaderFields)
{
*IntAt(reader, offset) = 0;
}
for (int i = 0; i < 20; i++)
{
*DoubleAt(reader, 224 + i * 24) = 0.0;
*DoubleAt(reader, 232 + i * 24) = 0.0;
}
}
internal static void FinishReader(GsfReader* reader)
{
}
/// <summary>
/// Fits the values whose flag is 0 into integers of the given bit width. Leading flagged entries
/// are skipped, and if that scan reaches index count−1, scale and offset stay 0. Otherwise scale =
/// 2^bits / ((max−min)*1.05). Example: 16 bits, min −10, max 10: scale = 65536/21 ≈ 3120.8. The
/// offset is 0 when centered (minus the midpoint) or 10 when not (minus min). If min equals max, or
/// the scale falls below 1e-6, the scale becomes 1 and the offset −min.
/// </summary>
internal static void ComputeScale(GsfReader* reader, double* values, byte* flags, int count, int bits, int centered, double* scale, double* offset)
{
int first = 0;
*scale = 0.0;
*offset = 0.0;
if (flags[0] == 1)
{
do
{
first++;
if (first == count - 1)
{
return;
}
}
while (flags[first] == 1);
}
double max = values[first];
double min = max;
for (int i = first; i < count; i++)
{
if (flags[i] == 0)
{
if (values[i] > max)
{
max = values[i];
}
if (values[i] < min)
{
min = values[i];
}
}
}
if (min != max)
{
*scale = (int)IntegerPower(2.0, bits) / ((max - min) * 1.05);
if (centered != 0)
{
*offset = (max + min) * -0.5;
}
else
{
*offset = -min;
}
}
if (*scale < 1e-06)
{
*offset = -min;
*scale = 1.0;
}
}
/// <summary>
/// Fills the scale table for a ping before it is written: computed pairs for the arrays at 696,
/// 704, 712 and 720, and fixed pairs for the rest. Every computation uses the same flags, so beams
/// flagged 1 are left out of each range. The int at 208 is increased after each group.
/// </summary>
internal static void ComputeScaleFactors(GsfReader* reader)
{
byte* flags = (byte*)GetPointer(reader, BeamFlagsOffset);
int beams = *(short*)At(reader, BeamCountOffset);
*IntAt(reader, ScaleFlagsOffset) = 0;
ComputeScale(reader, (double*)GetPointer(reader, 696), flags, beams, 16, 0, DoubleAt(reader, 224), DoubleAt(reader, 232));
*IntAt(reader, ScaleFlagsOffset) += 1;
ComputeScale(reader, (double*)GetPointer(reader, 704), flags, beams, 16, 1, DoubleAt(reader, 248), DoubleAt(reader, 256));
*DoubleAt(reader, 272) = 100.0;
*DoubleAt(reader, 280) = 0.0;
*IntAt(reader, ScaleFlagsOffset) += 2;
ComputeScale(reader, (double*)GetPointer(reader, 712), flags, beams, 16, 0, DoubleAt(reader, 296), DoubleAt(reader, 304));
*DoubleAt(reader, 416) = 1.0;
*DoubleAt(reader, 424) = 0.0;
*DoubleAt(reader, 320) = 100.0;
*DoubleAt(reader, 328) = 0.0;
*DoubleAt(reader, 632) = 50.0;
*DoubleAt(reader, 640) = 0.0;
*IntAt(reader, ScaleFlagsOffset) += 4;
ComputeScale(reader, (double*)GetPointer(reader, 720), flags, beams, 8, 1, DoubleAt(reader, 344), DoubleAt(reader, 352));
*IntAt(reader, ScaleFlagsOffset) += 1;
}

/// <summary>
/// Approximates meridian convergence as sin(latitude) × (longitude − central meridian) in degrees,
/// stores it at 80 and subtracts it from value. Example: latitude 30, longitude 10, meridian 9 give
/// 0.5 × 1 = 0.5, so a heading of 45 becomes 44.5. The meridian at 88 is set by ComputeZone, so a
/// zone must be chosen first.
/// </summary>
internal static double ConvergenceCorrection(utmconverter* converter, double value, double latitude, double longitude)
{
double correction = Math.Sin(M_DEG2RAD * latitude) * (longitude - *DoubleAt(converter, 88));
*DoubleAt(converter, 80) = correction;
return value - correction;
}
/// <summary>
/// Computes the standard 6-degree zone. Longitude 10 gives 190/−6 = −31.67, truncated to −31, so
/// zone 32 with central meridian 32*6−183 = 9. The checks that follow apply the irregular zones in
/// the 56–64 and 72–84 latitude bands.
/// </summary>
internal static void ComputeZone(utmconverter* converter, double latitude, double longitude)
{
double shifted = longitude + 180.0;
// Brings the longitude into the usual span: 190 becomes 370 − 360 − 180 = −170.
double lon = shifted - (int)(shifted / 360.0) * 360 - 180.0;
int zone = 1 - (int)((lon + 180.0) / -6.0);
*IntAt(converter, 32) = zone;
*DoubleAt(converter, 88) = zone * 6 - 183;
if (latitude >= 56.0 && latitude < 64.0 && lon >= 3.0 && lon < 12.0)
{
*IntAt(converter, 32) = 32;
}
if (latitude >= 72.0 && latitude < 84.0)
{
if (lon >= 0.0 && lon < 9.0)
{
*IntAt(converter, 32) = 31;
}
else if (lon >= 9.0 && lon < 21.0)
{
*IntAt(converter, 32) = 33;
}
else if (lon >= 21.0 && lon < 33.0)
{
*IntAt(converter, 32) = 35;
}
else if (lon >= 33.0 && lon < 42.0)
{
*IntAt(converter, 32) = 37;
}
}
}
/// <summary>
/// Forward transverse Mercator series. It writes the easting to 24 and the northing to 16, using
/// the UTM scale factor 0.9996 and false easting 500000; southern latitudes get 10,000,000 added to
/// the northing.
/// </summary>
internal static void LatLonToUtm(utmconverter* converter, double latitude, double longitude)
{
double radius = *DoubleAt(converter, 48);
double eccSquared = *DoubleAt(converter, 56);
double latRad = M_DEG2RAD * latitude;
double shifted = longitude + 180.0;
double lonRad = (shifted - (int)(shifted / 360.0) * 360 - 180.0) * M_DEG2RAD;
// A zone is chosen only while the stored zone is negative, as after InitUtmConverter. Once set it
// is reused, so in LoadGsf every ping uses the zone of the first ping.
if (*IntAt(converter, 32) < 0)
{
ComputeZone(converter, latitude, longitude);
}
double eccPrimeSquared = eccSquared / (1.0 - eccSquared);
double sinLat = Math.Sin(latRad);
double n = radius / Math.Sqrt(1.0 - sinLat * eccSquared * sinLat);
double tanLat = Math.Tan(latRad);
double t = tanLat * tanLat;
double cosLat = Math.Cos(latRad);
double c = cosLat * eccPrimeSquared * cosLat;
// a is the longitude offset from the zone's central meridian, in radians, scaled by cos(latitude).
double a = (lonRad - (*IntAt(converter, 32) * 6 - 183) * M_DEG2RAD) * cosLat;
double tSquared = t * t;
*DoubleAt(converter, 24) = ((5.0 - t * 18.0 + tSquared + c * 72.0 - eccPrimeSquared * 58.0) * a * a * a * a * a / 120.0 + ((1.0 - t + c) * a * a * a / 6.0 + a)) * (n * 0.9996) + 500000.0;
double ecc3 = eccSquared * 3.0;
double ecc3Squared = ecc3 * eccSquared;
double ecc45Cubed = eccSquared * 45.0 * eccSquared * eccSquared * 0.0009765625;
// Meridian arc length: radius × ((1 − e²/4 − 3e⁴/64 − 5e⁶/256)φ − (3e²/8 + 3e⁴/32 +
// 45e⁶/1024)sin2φ + (15e⁴/256 + 45e⁶/1024)sin4φ − (35e⁶/3072)sin6φ), with the fractions written as
// decimal multipliers. The terms in a are added to it.
double northing = (((1.0 - eccSquared * 0.25 - ecc3Squared * 0.015625 - eccSquared * 5.0 * eccSquared * eccSquared * 0.00390625) * latRad
- Math.Sin(latRad * 2.0) * (ecc3Squared * 0.03125 + ecc3 * 0.125 + ecc45Cubed)
+ Math.Sin(latRad * 4.0) * (ecc45Cubed + eccSquared * 15.0 * eccSquared * 0.00390625)
- Math.Sin(latRad * 6.0) * (eccSquared * 35.0 * eccSquared * eccSquared / 3072.0)) * radius
+ tanLat * n * ((61.0 - t * 58.0 + tSquared + c * 600.0 - eccPrimeSquared * 330.0) * a * a * a * a * a * a / 720.0
+ ((5.0 - t + c * 9.0 + c * 4.0 * c) * a * a * a * a / 24.0 + a * a * 0.5))) * 0.9996;
*DoubleAt(converter, 16) = northing;
if (latitude < 0.0)
{
*DoubleAt(converter, 16) = northing + 1e+07;
}
}
/// <summary>
/// Inverse series. mu is the rectangular latitude from the northing and phi the footpoint latitude;
/// latitude in degrees (stored at 0) and longitude (stored at 8) then follow from d, the easting
/// offset divided by N*0.9996. The northing must be measured from the equator, so a southern
/// point's 10,000,000 false northing must be removed before the call.
/// </summary>
internal static void UtmToLatLon(utmconverter* converter, double easting, double northing, int zone)
{
double radius = *DoubleAt(converter, 48);
double eccSquared = *DoubleAt(converter, 56);
double oneMinusEcc = 1.0 - eccSquared;
double root = Math.Sqrt(oneMinusEcc);
double e1 = (1.0 - root) / (root + 1.0);
double eccPrimeSquared = eccSquared / oneMinusEcc;
double mu = northing / 0.9996 / ((1.0 - eccSquared * 0.25 - eccSquared * 3.0 * eccSquared * 0.015625 - eccSquared * 5.0 * eccSquared * eccSquared * 0.00390625) * radius);
double phi = Math.Sin(mu * 4.0) * (e1 * 21.0 * e1 * 0.0625 - e1 * 55.0 * e1 * e1 * e1 * 0.03125)
+ (Math.Sin(mu * 2.0) * (e1 * 3.0 * 0.5 - e1 * 27.0 * e1 * e1 * 0.03125) + mu)
+ Math.Sin(mu * 6.0) * (e1 * 151.0 * e1 * e1 / 96.0);
double sinPhi = Math.Sin(phi);
double denominator = 1.0 - sinPhi * eccSquared * sinPhi;
double n = radius / Math.Sqrt(denominator);
double tanPhi = Math.Tan(phi);
double t = tanPhi * tanPhi;
double cosPhi = Math.Cos(phi);
double c = cosPhi * eccPrimeSquared * cosPhi;
double d = (easting - 500000.0) / (n * 0.9996);
double c3Squared = c * 3.0 * c;
*DoubleAt(converter, 0) = (phi - tanPhi * n / (oneMinusEcc * radius / Math.Pow(denominator, 1.5))
* (d * d * 0.5
- (t * 3.0 + 5.0 + c * 10.0 - c * 4.0 * c - eccPrimeSquared * 9.0) * d * d * d * d / 24.0
+ (t * 90.0 + 61.0 + c * 298.0 + t * 45.0 * t - eccPrimeSquared * 252.0 - c3Squared) * d * d * d * d * d * d / 720.0)) * M_RAD2DEG;
*DoubleAt(converter, 8) = ((5.0 - c * 2.0 + t * 28.0 - c3Squared + eccPrimeSquared * 8.0 + t * 24.0 * t) * d * d * d * d * d / 120.0
+ (d - (t * 2.0 + 1.0 + c) * d * d * d / 6.0)) / cosPhi * M_RAD2DEG + (zone * 6 - 183);
}

// True while the datagram being read is in the other byte order than this machine's.
private static bool reverseOrder;

// Copies a field of the datagram in the buffer, at its offset from the length field, into value in
// this machine's byte order.
private static byte* Field(datagram* dg, int offset, byte* value, int size)
{
// The buffer holds the datagram starting just after its 4-byte length field. Handler offsets count
// from the length field, so each lies 4 bytes earlier in the buffer: U1(dg, 5) reads buffer byte
// 1.
byte* field = At(GetPointer(dg, DatagramBufferOffset), offset - 4);
for (int k = 0; k < size; k++)
{
value[k] = field[k];
}
// Bytes are copied out before they are reversed, so the buffer keeps the file's byte order and a
// field can be read more than once.
if (reverseOrder)
{
ReverseBytes(dg, value, size);
}
return value;
}
/// <summary>
/// Fixed-size readers. Signed types are sign-extended to int, and because fields are copied byte by
/// byte they need not be aligned.
/// </summary>
private static int U1(datagram* dg, int offset) { byte v; return *Field(dg, offset, &v, 1); }
private static int S1(datagram* dg, int offset) { sbyte v; Field(dg, offset, (byte*)&v, 1); return v; }
private static int U2(datagram* dg, int offset) { ushort v; Field(dg, offset, (byte*)&v, 2); return v; }
private static int S2(datagram* dg, int offset) { short v; Field(dg, offset, (byte*)&v, 2); return v; }
private static uint U4(datagram* dg, int offset) { uint v; Field(dg, offset, (byte*)&v, 4); return v; }
private static float F4(datagram* dg, int offset) { float v; Field(dg, offset, (byte*)&v, 4); return v; }
/// <summary>
/// beam must be below the capacity set by EnsureBeamBuffers.
/// </summary>
private static double BeamValue(GsfReader* reader, int offset, int beam)
{
return ((double*)GetPointer(reader, offset))[beam];
}
private static void SetBeamValue(GsfReader* reader, int offset, int beam, double value)
{
((double*)GetPointer(reader, offset))[beam] = value;
}
// Sets the time at offset (seconds, and nanoseconds 8 bytes on) from a datagram's date (yyyymmdd)
// and time (ms since midnight), through mktime.
private static void SetTime(void* owner, int offset, datagram* dg, int dateOffset, int timeOffset)
{
// The date splits as year d/10000, month d/100%100 and day d%100. Hours and minutes stay 0 and all
// the seconds go into tm_sec, which mktime normalises and reads as local time. For example,
// 3723500 ms gives tm_sec 3723, which becomes 01:02:03, plus 500000000 ns.
int date = (int)U4(dg, dateOffset);
uint ms = U4(dg, timeOffset);
TimeStruct time = new TimeStruct();
time.tm_year = date / 10000 - 1900;
time.tm_mon = date / 100 % 100 - 1;
time.tm_mday = date % 100;
time.tm_sec = (int)(ms / 1000);
*(long*)At(owner, offset) = mktime(&time);
*IntAt(owner, offset + 8) = (int)(ms % 1000) * 1000000;
}
// Opens a GSF file into the reader's handle field; a failure leaves the status -1 and throws.
internal static void OpenGsf(GsfReader* reader, string path, int mode)
{
// The path is copied to an ANSI buffer for the native call and freed straight after. gsfOpen
// writes the handle directly into the reader.
IntPtr name = Marshal.StringToHGlobalAnsi(path);
*IntAt(reader, GsfStatusOffset) = gsfOpen((sbyte*)name, mode, IntAt(reader, GsfHandleOffset));
Marshal.FreeHGlobal(name);
if (*IntAt(reader, GsfStatusOffset) != 0)
{
throw new IOException("Cannot open " + path);
}
}
// Converts one Kongsberg .all file into one GSF file: datagram after datagram is read into the
// datagram's buffer and handed to its handler, and the pending ping is written at the end.
internal static void ConvertToGsf(string allPath, string gsfPath)
{
// left counts the bytes after the current length field. A 1000-byte file starts at 996, and each
// datagram of length L takes L + 4 more.
long left = new FileInfo(allPath).Length - 4;
// The reader and the datagram are locals passed by address, so every use of them must finish
// before this method returns.
GsfReader gsf = new GsfReader();
GsfReader* reader = &gsf;
datagram data = new datagram();
datagram* dg = &data;
OpenGsf(reader, gsfPath, 1);
SetPointer(dg, DatagramStreamOffset, StreamOpen(allPath));
while (left >= 0)
{
// Example: a length of 100 stored as the bytes 00 00 00 64 reads on a little-endian machine as
// 1677721600. That exceeds left for any smaller file, so the bytes are reversed to give 100.
byte* field = ReadBytes(dg, 4);
// A length beyond the bytes left means the datagram is in the other byte order.
reverseOrder = *(uint*)field > left;
if (reverseOrder)
{
ReverseBytes(dg, field, 4);
}
int length = *(int*)field;
// A length that still exceeds the remaining bytes ends the loop; the uint cast makes a negative
// length count as too large as well.
if ((uint)length > left)
{
break;
}
left -= length + 4;
ReadBytes(dg, length);
*At(dg, 8) = (byte)U1(dg, 5);
DispatchDatagram(reader, dg);
}
// The last ping stays in the reader until this point; without this call it would not be written.
WritePendingPing(reader);
FreeDatagram(dg);
CloseDatagramStream(dg);
CloseGsf(reader);
}
/// <summary>
/// Writes the ping held in the reader if it has beams: the scales are computed first, then record
/// id 2 is set in the data id. Afterwards the count is reset to 0, so the ping is not written twice
/// and BeginPing treats the next datagram as a new ping.
/// </summary>
internal static void WritePendingPing(GsfReader* reader)
{
if (*(short*)At(reader, BeamCountOffset) > 0)
{
ComputeScaleFactors(reader);
*IntAt(reader, 3248) = 2;
WriteRecord(reader);
*(short*)At(reader, BeamCountOffset) = 0;
}
}
// Starts or goes on with the swath ping of a D, N or X datagram: a pending ping of another time is
// written first, and a new ping's beam arrays are cleared.
private static void BeginPing(GsfReader* reader, datagram* dg, int beams)
{
// Two longs give 16 bytes: SetTime puts the seconds in the first and the nanoseconds in the int at
// byte 8.
long* time = stackalloc long[2];
SetTime(time, 0, dg, 8, 12);
// A datagram belongs to the pending ping only if a ping is held and both time parts match. This
// lets D or X datagrams and N datagrams of the same time fill the same arrays.
bool samePing = *(short*)At(reader, BeamCountOffset) != 0 && *(long*)At(reader, 88) == time[0] && *IntAt(reader, 96) == *IntAt(time, 8);
if (!samePing)
{
WritePendingPing(reader);
*(long*)At(reader, 88) = time[0];
*IntAt(reader, 96) = *IntAt(time, 8);
}
// The buffers must hold beams entries before they are cleared and filled.
EnsureBeamBuffers(reader, (uint)beams);
if (!samePing)
{
foreach (int offset in BeamBufferOffsets)
{
byte* buffer = (byte*)GetPointer(reader, offset);
// The flags array is cleared for beams bytes and each double array for beams*8 bytes, working from
// the end down.
for (int k = offset == BeamFlagsOffset ? beams : beams * 8; k > 0; k--)
{
buffer[k - 1] = 0;
}
}
}
*(short*)At(reader, BeamCountOffset) = (short)beams;
}
// 'D': depth datagram.
internal static void ConvertDepth(GsfReader* reader, datagram* dg)
{
// Beam entries are 16 bytes each, starting at offset 32; their count is the byte at 27.
int beams = U1(dg, 27);
BeginPing(reader, dg, beams);
*DoubleAt(reader, 160) = U2(dg, 20) * 0.01;
// Resolutions are stored in hundredths: a resolution byte of 10 gives 0.1 per count, so a depth
// field of 1234 becomes 123.4.
double zResolution = U1(dg, 28) * 0.01;
double xyResolution = U1(dg, 29) * 0.01;
double samplingRate = U2(dg, 30);
for (int i = 0; i < beams; i++)
{
int beam = 32 + 16 * i;
SetBeamValue(reader, 696, i, S2(dg, beam) * zResolution);
SetBeamValue(reader, 704, i, S2(dg, beam + 2) * xyResolution);
SetBeamValue(reader, 708, i, S2(dg, beam + 4) * xyResolution);
// The depression angle is taken from the horizontal, the beam angle from the vertical.
SetBeamValue(reader, 716, i, 90.0 - S2(dg, beam + 6) * 0.01);
SetBeamValue(reader, 764, i, U2(dg, beam + 8) * 0.01);
// The range is a sample count divided by the sampling rate: for example, 1500 samples at 15000 per
// second gives 0.1.
SetBeamValue(reader, 712, i, U2(dg, beam + 10) / samplingRate);
SetBeamValue(reader, 732, i, U1(dg, beam + 12));
// Backscatter is stored in half units, so −40 becomes −20.
SetBeamValue(reader, 720, i, S1(dg, beam + 14) * 0.5);
}
}
// 'X': XYZ 88 datagram, and 'N': raw range and angle 78 datagram; together they fill one ping.
internal static void ConvertXyzOrRawRange(GsfReader* reader, datagram* dg)
{
if ((char)*At(dg, 8) == 'X')
{
// XYZ entries are 20 bytes each, starting at offset 40, with float coordinates; their count is the
// 2-byte field at 28.
int beams = U2(dg, 28);
BeginPing(reader, dg, beams);
*DoubleAt(reader, 160) = U2(dg, 20) * 0.01;
for (int i = 0; i < beams; i++)
{
int beam = 40 + 20 * i;
SetBeamValue(reader, 696, i, F4(dg, beam));
SetBeamValue(reader, 704, i, F4(dg, beam + 4));
SetBeamValue(reader, 708, i, F4(dg, beam + 8));
SetBeamValue(reader, 732, i, U1(dg, beam + 14));
SetBeamValue(reader, 720, i, S2(dg, beam + 18) * 0.1);
// Bit 7 of the detection info marks a beam with no valid detection.
((byte*)GetPointer(reader, BeamFlagsOffset))[i] = (byte)(U1(dg, beam + 16) >> 7);
}
return;
}
// For N datagrams the transmit sector table comes first, 24 bytes per sector starting at 36, and
// the 16-byte beam entries follow it.
int sectors = U2(dg, 22);
int count = U2(dg, 24);
BeginPing(reader, dg, count);
for (int i = 0; i < count; i++)
{
int beam = 36 + 24 * sectors + 16 * i;
SetBeamValue(reader, 716, i, S2(dg, beam) * 0.01);
SetBeamValue(reader, 712, i, F4(dg, beam + 8));
// The forward angle is the tilt of the beam's transmit sector.
SetBeamValue(reader, 764, i, S2(dg, 36 + 24 * U1(dg, beam + 2)) * 0.01);
}
}
// 'S': seabed image datagram; each listed beam of the pending ping gets the mean of its samples.
internal static void ConvertSeabedImage(GsfReader* reader, datagram* dg)
{
// Each entry has a 6-byte header starting at 36, holding a beam index and, at +2, a sample count.
// All the samples follow the headers, in beam order.
int entries = U1(dg, 35);
int sample = 36 + 6 * entries;
for (int k = 0; k < entries; k++)
{
int beam = U1(dg, 36 + 6 * k);
int samples = U2(dg, 38 + 6 * k);
double sum = 0.0;
for (int s = 0; s < samples; s++)
{
sum += S1(dg, sample + s);
}
// The sample cursor advances even for beams that are skipped, so later beams still read their own
// samples.
sample += samples;
// Beams beyond the pending ping are ignored, and an empty beam is skipped instead of divided by
// zero. The mean is halved: samples 10 and 20 give 30 × 0.5 / 2 = 7.5.
if (beam < *(short*)At(reader, BeamCountOffset) && samples > 0)
{
SetBeamValue(reader, 720, beam, sum * 0.5 / samples);
}
}
}
// 'U': sound velocity profile datagram, written as a sound velocity profile record.
internal static void ConvertSoundVelocityProfile(GsfReader* reader, datagram* dg)
{
// Depth and speed pairs take 8 bytes each, starting at 32; depth is scaled by the resolution field
// at 30 and speed by 0.1.
int points = U2(dg, 28);
double resolution = U2(dg, 30) * 0.01;
SetTime(reader, 1296, dg, 20, 24);
SetTime(reader, 1312, dg, 8, 12);
*IntAt(reader, 1344) = points;
// These arrays exist only for the write. They are freed and the reader's pointers set to null
// right after it, so the reader holds no freed addresses.
double* depth = (double*)NativeNew(DoubleArrayBytes((uint)points));
double* speed = (double*)NativeNew(DoubleArrayBytes((uint)points));
for (int i = 0; i < points; i++)
{
depth[i] = U4(dg, 32 + 8 * i) * resolution;
speed[i] = U4(dg, 36 + 8 * i) * 0.1;
}
SetPointer(reader, 1348, depth);
SetPointer(reader, 1352, speed);
*IntAt(reader, 3248) = 3;
WriteRecord(reader);
NativeDelete(depth);
NativeDelete(speed);
SetPointer(reader, 1348, null);
SetPointer(reader, 1352, null);
}
// 'I': installation parameters datagram, written as a comment record of its text, which ends at
// the spare byte or the ETX.
internal static void ConvertInstallationParameters(GsfReader* reader, datagram* dg)
{
// The text starts at offset 22 from the length field, which is 18 bytes into the buffer. The scan
// relies on a 0 or 3 byte occurring before the end of the buffer.
sbyte* text = (sbyte*)At(GetPointer(dg, DatagramBufferOffset), 22 - 4);
int length = 0;
while (text[length] != 0 && text[length] != 3)
{
length++;
}
// A copy of length bytes plus a terminator goes into the comment record. It is freed after the
// write and the pointer at 2956 is set to null.
sbyte* comment = (sbyte*)NativeNew((uint)length + 1);
strncpy(comment, text, (uint)length);
comment[length] = 0;
SetTime(reader, 2936, dg, 8, 12);
*IntAt(reader, 2952) = length;
SetPointer(reader, 2956, comment);
*IntAt(reader, 3248) = 6;
WriteRecord(reader);
NativeDelete(comment);
SetPointer(reader, 2956, null);
}
// Loads the pings of a GSF file into the grid, beams by pings, with positions in UTM on WGS-84.
internal static void LoadGsf(Grid grid, string path)
{
GsfReader gsf = new GsfReader();
GsfReader* reader = &gsf;
OpenGsf(reader, path, 2);
// First pass: every ping record is read only to find the widest beam count, so the grid's beam
// dimension fits all pings.
int pings = gsfGetNumberRecords(*IntAt(reader, GsfHandleOffset), 2);
int beams = 0;
for (int j = 0; j < pings; j++)
{
ReadRecord(reader, 2);
beams = Math.Max(beams, *(short*)At(reader, BeamCountOffset));
}
// Seek with option 1 is called between the two passes, before the second one reads the pings
// again.
Seek(reader);
grid.allocate_arrays(pings, beams);
Ellipsoid ellipsoid;
utmconverter converter;
// The radius 6378137 and eccentricity squared 0.00669438 go into a converter that has no zone yet.
InitUtmConverter(&converter, InitEllipsoid(&ellipsoid, 23, null, 6378137.0, 0.00669438));
for (int j = 0; j < pings; j++)
{
ReadRecord(reader, 2);
double latitude = *DoubleAt(reader, 104);
double longitude = *DoubleAt(reader, 112);
LatLonToUtm(&converter, latitude, longitude);
grid.txdcr_easting[j] = *DoubleAt(&converter, 24);
grid.txdcr_northing[j] = *DoubleAt(&converter, 16);
// The heading used for the grid is the record's heading at 160 minus the convergence, converted to
// radians.
double heading = M_DEG2RAD * ConvergenceCorrection(&converter, *DoubleAt(reader, 160), latitude, longitude);
int count = *(short*)At(reader, BeamCountOffset);
for (int i = 0; i < beams; i++)
{
// Beams past the ping's count are flagged.
grid.beam_flag[i, j] = 1;
if (i < count)
{
// Across-track offsets rotate along (cos h, −sin h) and along-track offsets along (sin h, cos h).
// At heading 90°, easting gains along and northing loses across; at heading 0, easting gains
// across and northing gains along.
double across = BeamValue(reader, 704, i);
double along = BeamValue(reader, 708, i);
grid.easting[i, j] = grid.txdcr_easting[j] + along * Math.Sin(heading) + across * Math.Cos(heading);
grid.northing[i, j] = grid.txdcr_northing[j] + along * Math.Cos(heading) - across * Math.Sin(heading);
grid.depth[i, j] = BeamValue(reader, 696, i);
grid.beam_backscatter[i, j] = BeamValue(reader, 720, i);
grid.beam_angle[i, j] = BeamValue(reader, 716, i);
// For beams within the ping's count, the stored flag replaces the 1 set above.
grid.beam_flag[i, j] = ((byte*)GetPointer(reader, BeamFlagsOffset))[i];
}
}
}
CloseGsf(reader);
}
}
