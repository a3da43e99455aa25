// Stand-in for the DirectShow interop library (DirectShowLib): the GUIDs, enums, structures,
// helpers and interfaces that DSCapture uses, written from DSCapture's calls. Every interface
// method returns an HRESULT: 0 for success, a negative error code for failure.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    public static class PinCategory
    {
        public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
    }

    [Flags]
    public enum WindowStyle
    {
        ClipChildren = 0x02000000,
        ClipSiblings = 0x04000000,
        Child = 0x40000000
    }

    public enum OABool
    {
        False = 0,
        True = -1
    }

    /// <summary>
    /// A media type. formatPtr points to a VideoInfoHeader in CoTaskMem memory, freed by
    /// DsUtils.FreeAMMediaType.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Width;
        public int Height;
        public short BitCount;
        /// <summary> 0 (BI_RGB) for uncompressed RGB, as every format of the stand-in camera. </summary>
        public int Compression;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DsCAUUID
    {
        public int cElems;
        public IntPtr pElems;
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatPtr = IntPtr.Zero;
            }
        }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }
    }

    /// <summary> HRESULTs returned by the stand-in. </summary>
    internal static class HResult
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_POINTER = unchecked((int)0x80004003);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        public const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int VFW_E_INVALIDMEDIATYPE = unchecked((int)0x80040200);
        public const int VFW_E_WRONG_STATE = unchecked((int)0x80040227);
    }

    public interface IPin
    {
    }

    public interface IEnumPins
    {
        int Next(int cPins, IPin[] ppPins, out int pcFetched);
    }

    public interface IBaseFilter
    {
        int EnumPins(out IEnumPins ppEnum);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType pmt);
        int GetNumberOfCapabilities(out int piCount, out int piSize);
        int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC);
    }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter pFilter, string pName);
    }

    public interface IFilterGraph2 : IGraphBuilder
    {
        int AddSourceFilterForMoniker(object pMoniker, object pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int RenderStream(Guid pCategory, Guid pType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    }

    public interface IMediaControl
    {
        int Run();
        int StopWhenReady();
    }

    public interface IVideoWindow
    {
        int put_Owner(IntPtr owner);
        int put_WindowStyle(WindowStyle windowStyle);
        int put_Visible(OABool visible);
        int SetWindowPosition(int left, int top, int width, int height);
    }

    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType pmt);
        int SetBufferSamples(bool bufferThem);
        int GetCurrentBuffer(ref int pBufferSize, IntPtr pBuffer);
    }

    public interface IMediaSample
    {
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double sampleTime, IMediaSample pSample);
        int BufferCB(double sampleTime, IntPtr pBuffer, int bufferLen);
    }

    public interface IAMVideoControl
    {
    }

    public interface ISpecifyPropertyPages
    {
        int GetPages(out DsCAUUID pPages);
    }

    /// <summary> Lets the filter graph tell its filters that it runs or stops. </summary>
    internal interface IStandInFilter
    {
        void SetRunning(bool running);
    }

    /// <summary>
    /// Base of the stand-in's COM objects. DSCapture hands them to Marshal.ReleaseComObject, which
    /// under Mono takes only COM objects; deriving from this ComImport class makes them so.
    /// </summary>
    [ComImport, Guid("3c0f7a52-9d4e-4b61-8a57-2f4c3e0d9b18")]
    public class StandInComObject
    {
    }

    internal static class StandInCom
    {
        /// <summary> The creation callback each stand-in COM class registers. </summary>
        public static IntPtr CreateUnknown(IntPtr outer)
        {
            return Marshal.GetIUnknownForObject(new object());
        }
    }
}
