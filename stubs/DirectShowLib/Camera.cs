// Stand-in for a webcam's DirectShow source filter and for DirectShow's sample grabber. The
// camera stores no picture: each frame is computed when it is grabbed, a pattern that moves with
// the time the frame was taken, in the size and bit count set through IAMStreamConfig.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    /// <summary> The camera's source filter. Its one pin is the capture output. </summary>
    public class CameraSource : StandInComObject, IBaseFilter
    {
        /// <summary> The formats the camera offers: width, height and bit count. </summary>
        private static readonly int[,] Capabilities = { { 320, 240, 24 }, { 640, 480, 32 }, { 640, 480, 24 }, { 1280, 720, 24 } };
        /// <summary> The camera delivers 30 frames a second. </summary>
        private const int FRAME_INTERVAL_MS = 33;

        private CameraPin pin;
        private int width = Capabilities[0, 0];
        private int height = Capabilities[0, 1];
        private int bitCount = Capabilities[0, 2];

        static CameraSource()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(StandInCom.CreateUnknown);
        }

        public CameraSource()
        {
            this.pin = new CameraPin();
            this.pin.SetFilter(this);
        }

        public int EnumPins(out IEnumPins ppEnum)
        {
            ppEnum = new PinEnumerator(this.pin);
            return HResult.S_OK;
        }

        internal static int CapabilityCount
        {
            get { return Capabilities.GetLength(0); }
        }

        internal static VideoInfoHeader Capability(int index)
        {
            VideoInfoHeader v = new VideoInfoHeader();
            v.BmiHeader.Width = Capabilities[index, 0];
            v.BmiHeader.Height = Capabilities[index, 1];
            v.BmiHeader.BitCount = (short)Capabilities[index, 2];
            return v;
        }

        internal void SetFormat(int width, int height, int bitCount)
        {
            this.width = width;
            this.height = height;
            this.bitCount = bitCount;
        }

        /// <summary> Bytes in one DIB row: rows are padded to four bytes. </summary>
        private int Stride()
        {
            return (this.width * this.bitCount / 8 + 3) & ~3;
        }

        internal int FrameSize()
        {
            return this.Stride() * this.height;
        }

        /// <summary>
        /// Writes the frame of this moment to buffer, rows bottom-up as in a DIB: diagonal stripes
        /// that move with the frame number, and a bar that sweeps down the picture.
        /// </summary>
        internal void FillFrame(IntPtr buffer)
        {
            int stride = this.Stride();
            int bytesPerPixel = this.bitCount / 8;
            long frame = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond / FRAME_INTERVAL_MS;
            int bar = (int)(frame % this.height);
            byte[] row = new byte[stride];

            for (int y = 0; y < this.height; y++)
            {
                for (int x = 0; x < this.width; x++)
                {
                    int p = x * bytesPerPixel;
                    bool onBar = (y >= bar) && (y < bar + 8);
                    row[p] = (byte)(onBar ? 255 : (x + y + frame * 4) & 0xFF);
                    row[p + 1] = (byte)(onBar ? 255 : (y * 2 + frame) & 0xFF);
                    row[p + 2] = (byte)(onBar ? 255 : (x * 2 - frame * 3) & 0xFF);
                }
                Marshal.Copy(row, 0, new IntPtr(buffer.ToInt64() + (long)(this.height - 1 - y) * stride), stride);
            }
        }
    }

    /// <summary> The camera's capture output pin, through which its format is chosen. </summary>
    public class CameraPin : StandInComObject, IPin, IAMStreamConfig
    {
        private CameraSource filter;

        static CameraPin()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(StandInCom.CreateUnknown);
        }

        internal void SetFilter(CameraSource filter)
        {
            this.filter = filter;
        }

        /// <summary> piSize is the size of the capability block that GetStreamCaps fills. </summary>
        public int GetNumberOfCapabilities(out int piCount, out int piSize)
        {
            piCount = CameraSource.CapabilityCount;
            piSize = Marshal.SizeOf(typeof(VideoInfoHeader));
            return HResult.S_OK;
        }

        /// <summary>
        /// Gives capability iIndex as a media type whose format block is allocated with CoTaskMem,
        /// and copies the same header into pSCC.
        /// </summary>
        public int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC)
        {
            ppmt = null;
            if (iIndex < 0 || iIndex >= CameraSource.CapabilityCount) return HResult.E_INVALIDARG;
            if (pSCC == IntPtr.Zero) return HResult.E_POINTER;

            VideoInfoHeader v = CameraSource.Capability(iIndex);
            ppmt = new AMMediaType();
            ppmt.formatPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(VideoInfoHeader)));
            Marshal.StructureToPtr(v, ppmt.formatPtr, false);
            Marshal.StructureToPtr(v, pSCC, false);
            return HResult.S_OK;
        }

        /// <summary> Sets the frame size and bit count; only a listed capability is taken. </summary>
        public int SetFormat(AMMediaType pmt)
        {
            if (pmt == null || pmt.formatPtr == IntPtr.Zero) return HResult.E_POINTER;
            VideoInfoHeader v = (VideoInfoHeader)Marshal.PtrToStructure(pmt.formatPtr, typeof(VideoInfoHeader));
            for (int i = 0; i < CameraSource.CapabilityCount; i++)
            {
                VideoInfoHeader c = CameraSource.Capability(i);
                if (c.BmiHeader.Width == v.BmiHeader.Width && c.BmiHeader.Height == v.BmiHeader.Height
                    && c.BmiHeader.BitCount == v.BmiHeader.BitCount)
                {
                    this.filter.SetFormat(v.BmiHeader.Width, v.BmiHeader.Height, v.BmiHeader.BitCount);
                    return HResult.S_OK;
                }
            }
            return HResult.VFW_E_INVALIDMEDIATYPE;
        }
    }

    /// <summary> A COM object, as DSCapture releases it with Marshal.ReleaseComObject. </summary>
    internal class PinEnumerator : StandInComObject, IEnumPins
    {
        private IPin[] pins;
        private int position = 0;

        static PinEnumerator()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(StandInCom.CreateUnknown);
        }

        public PinEnumerator(params IPin[] pins)
        {
            this.pins = pins;
        }

        /// <summary> S_OK when cPins pins were fetched, S_FALSE when fewer were left. </summary>
        public int Next(int cPins, IPin[] ppPins, out int pcFetched)
        {
            pcFetched = 0;
            while (pcFetched < cPins && this.position < this.pins.Length)
            {
                ppPins[pcFetched++] = this.pins[this.position++];
            }
            return (pcFetched == cPins) ? HResult.S_OK : HResult.S_FALSE;
        }
    }

    /// <summary>
    /// The grab filter. Joined to the camera by RenderStream; while the graph runs and samples are
    /// buffered, its current buffer is the camera's newest frame.
    /// </summary>
    public class SampleGrabber : StandInComObject, ISampleGrabber, IBaseFilter, IStandInFilter
    {
        private CameraSource source = null;
        private bool mediaTypeSet = false;
        private bool bufferSamples = false;
        private bool running = false;

        static SampleGrabber()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(StandInCom.CreateUnknown);
        }

        public int SetMediaType(AMMediaType pmt)
        {
            if (pmt == null) return HResult.E_POINTER;
            this.mediaTypeSet = true;
            return HResult.S_OK;
        }

        public int SetBufferSamples(bool bufferThem)
        {
            this.bufferSamples = bufferThem;
            return HResult.S_OK;
        }

        /// <summary>
        /// With a zero pBuffer, gives the frame's size in bytes; else copies the frame into
        /// pBuffer, which must hold pBufferSize bytes. Fails while the graph is not running.
        /// </summary>
        public int GetCurrentBuffer(ref int pBufferSize, IntPtr pBuffer)
        {
            if (!this.running || !this.bufferSamples || this.source == null || !this.mediaTypeSet)
                return HResult.VFW_E_WRONG_STATE;

            int size = this.source.FrameSize();
            if (pBuffer != IntPtr.Zero)
            {
                if (pBufferSize < size) return HResult.E_OUTOFMEMORY;
                this.source.FillFrame(pBuffer);
            }
            pBufferSize = size;
            return HResult.S_OK;
        }

        public int EnumPins(out IEnumPins ppEnum)
        {
            ppEnum = new PinEnumerator();
            return HResult.S_OK;
        }

        internal void ConnectSource(CameraSource source)
        {
            this.source = source;
        }

        void IStandInFilter.SetRunning(bool running)
        {
            this.running = running;
        }
    }
}
