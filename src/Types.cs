using System.Runtime.InteropServices;

// The structs that Module1 and Grid reach by byte offsets; their sizes are those of the 32-bit
// program, whose pointers are kept in 4-byte fields.
internal struct C3Point
{
public float e;
public float n;
public float z;
}
internal unsafe struct CPolygon
{
private fixed byte data[12];
}
internal unsafe struct Ellipsoid
{
private fixed byte data[24];
}
internal unsafe struct utmconverter
{
private fixed byte data[96];
}
[StructLayout(LayoutKind.Sequential)]
internal struct TimeStruct
{
public int tm_sec;
public int tm_min;
public int tm_hour;
public int tm_mday;
public int tm_mon;
public int tm_year;
public int tm_wday;
public int tm_yday;
public int tm_isdst;
}
internal unsafe struct t_gsfRecords
{
private fixed byte data[3232];
}
internal unsafe struct t_gsfDataID
{
private fixed byte data[16];
}
internal unsafe struct GsfReader
{
private fixed byte data[67844];
}
internal unsafe struct datagram
{
private fixed byte data[69288];
}
internal static class NativeInterop
{
// The runtime's C++ file stream, seen as an istream to read and as an ifstream to close.
internal struct istream
{
}
internal struct ifstream
{
}
}
