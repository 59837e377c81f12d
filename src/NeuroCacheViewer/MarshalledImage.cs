/*
 * The image record shared with the native decoder: the encoded buffer and its length going in,
 * the decoded planes and their size coming out.
 */
using System.Runtime.InteropServices;

namespace NeuroCacheViewer;

[StructLayout(LayoutKind.Sequential)]
internal struct MarshalledImage
{
    public IntPtr EncodedData;
    public int EncodedLength;
    public IntPtr DecodedData;
    public int Width;
    public int Height;
    public int Components;
}
