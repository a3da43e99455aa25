/*
 * Opens one video capture device by index, builds a DirectShow graph that routes its preview
 * stream through a sample grabber to a renderer drawn inside a WinForms panel, and copies the
 * newest frame into a Bitmap on request. The constructor finds the device, then SetupGraph adds
 * the source, lets SetConfigParams choose a 24-bit uncompressed format, gives that same media type
 * to the grabber, renders the stream, places the video window and runs the graph. Capture reads
 * the grabber's buffered frame using the width, height and stride that SetConfigParams stored, so
 * it works only after a successful setup, which isActive reports. ShowPropertyPages opens the
 * source filter's property sheet on a separate STA thread, and CloseInterfaces, also called by the
 * finalizer, stops the graph and releases the COM objects, the media type and that thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using DirectShowLib;

namespace MultiCamClient
{
    /// <summary>
    /// クラス名   : DSCapture
    /// 説明 : カメラキャプチャ用のクラス
    /// </summary>
    public class DSCapture : DirectShowLib.ISampleGrabberCB
    {
        /// <summary>
        /// Shows the standard OLE property sheet for the given objects and pages; its HRESULT is
        /// turned into an exception by ShowDetailPropertyWorker.
        /// </summary>
        [DllImport("olepro32.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
        private static extern int OleCreatePropertyFrame(
            IntPtr hwndOwner,		// 親ウィンドウのハンドル
            int x,							// ダイアログ表示位置
            int y,							// ダイアログ表示位置
            string lpszCaption,	// ダイアログのタイトル
            int cObjects,				// ppUnkの配列数
            [In, MarshalAs(UnmanagedType.Interface)] ref Object ppUnk,	// オブジェクトのポインタ
            int cPages,					// プロパティページの数
            IntPtr pPageClsID,	// プロパティページのCLASSIDのポインタ
            int lcid,						// ロケールID
            int dwReserved,			// 予約
            IntPtr pvReserved		// 予約
            );

        [DllImport("Kernel32.dll", EntryPoint="RtlMoveMemory")]
        private static extern void CopyMemory(IntPtr Destination, 
            IntPtr Source, 
            [MarshalAs(UnmanagedType.U4)] int Length
            );

        private const int TIMEOUT_CAPTURE = 5000;
        /// <summary>
        /// Format sought by SetConfigParams: 640 by 480 pixels at 24 bits, that is 3 bytes per
        /// pixel.
        /// </summary>
        private const int IMAGE_WIDTH = 640;
        private const int IMAGE_HEIGHT = 480;
        private const int IMAGE_BITCOUNT = 24;
        /// <summary>
        /// BitmapInfoHeader.Compression of uncompressed RGB frames, the only ones Capture reads.
        /// </summary>
        private const int BI_RGB = 0;

        /// <summary>
        /// Graph objects created in SetupGraph; CloseInterfaces releases each and sets it to null,
        /// so a second CloseInterfaces call skips them.
        /// </summary>
        private DirectShowLib.ICaptureGraphBuilder2 captureGraphBuilder = null;
        private DirectShowLib.ISampleGrabber sampleGrabber = null;
        private DirectShowLib.IBaseFilter grabFilter = null;
        private DirectShowLib.IFilterGraph2 graphBuilder = null;

        /// <summary>
        /// Frame geometry set by SetConfigParams from the chosen format and used by Capture to wrap
        /// the buffer; stride is bytes per row, e.g. 640 × 3 = 1920, already a multiple of four so
        /// rows carry no padding.
        /// </summary>
        private int videoWidth;
        private int videoHeight;
        private int stride;

        /// <summary>
        /// Becomes true only when the constructor's whole setup succeeds; Capture relies on the
        /// grabber that this setup creates.
        /// </summary>
        private bool active = false;
        /// <summary>
        /// Only read and written through isUpdated; nothing in this class changes it.
        /// </summary>
        private bool updatedFlag = false;

        private Panel previewPanel = null;
        private DirectShowLib.DsDevice videoDevice = null;
        private DirectShowLib.IBaseFilter sourceFilter = null;
        private DirectShowLib.ISpecifyPropertyPages specifyPropertyPages = null;
        private DirectShowLib.IAMVideoControl videoControl = null;
        private DirectShowLib.IMediaControl mediaControl = null;
        /// <summary>
        /// Format chosen by SetConfigParams and handed to the sample grabber; owned here and freed
        /// with FreeAMMediaType when replaced or in CloseInterfaces.
        /// </summary>
        private DirectShowLib.AMMediaType mediaType = null;
        private Bitmap bitmap = null;
        /// <summary> The memory under bitmap, freed when the next capture replaces it. </summary>
        private IntPtr bitmapBuffer = IntPtr.Zero;
        private Thread propertyThread = null;
        /// <summary>
        /// Handle of the preview panel, read on the caller's thread so the property worker thread
        /// need not touch the control.
        /// </summary>
        private IntPtr propertyOwner = IntPtr.Zero;

        private int videoNum = 0;
        private string errorMessage = "";

        public Image CaputureImage
        {
            // Returns the bitmap from the last successful Capture, or null before the first one.
            get { return this.bitmap; }
        }

        public DSCapture(Panel previewPanel,int videoNum)
        {
            this.active = false;
            this.previewPanel = previewPanel;
            this.videoNum = videoNum;

            try
            {

                // videoNum picks a zero-based position among the attached video input devices.
                this.videoDevice = this.FindCaptureDevice(videoNum, DirectShowLib.FilterCategory.VideoInputDevice);


                if (this.videoDevice == null)
                {
                    this.active = false;
                    throw new Exception(this.errorMessage);
                }

                if (!this.SetupGraph())
                {
                    this.active = false;
                    // Raised, as above, so the catch below shows what failed.
                    throw new Exception(this.errorMessage);
                }
                else
                {
                    this.active = true;
                }
            }
            catch (Exception ex)
            {
                // Failures are shown rather than rethrown, so the object still exists with
                // isActive false and callers must check it before Capture.
                MessageBox.Show("ビデオストリームを正常に読み込めません．\r\n" + ex.ToString());
            }
        }


        ~DSCapture()
        {
            // Runs on the finalizer thread; because CloseInterfaces nulls the COM fields it
            // releases, running it again after an explicit call skips them.
            this.CloseInterfaces();
        }

        /// <summary>
        /// メソッド名     : FindCaptureDevice
        /// 説明           : 指定された番号のビデオキャプチャデバイスを検索する
        /// パラメータ     : [IN] num 　　：　いくつ目のデバイスを使用するかを指定
        ///                : [IN] category: 　カテゴリー
        /// 返り値         : 見つかったデバイス（見つからなければnull）
        /// </summary>
        private DirectShowLib.DsDevice FindCaptureDevice(int num, Guid category)
        {
            // Example: with two cameras attached, num 1 returns the second and num 2 returns null;
            // a negative num throws, which the constructor's catch reports.
            DirectShowLib.DsDevice[] devs = DirectShowLib.DsDevice.GetDevicesOfCat(category);

            if (devs.Length < 1)
            {
                return null;
            }

            if (num >= devs.Length)
                return null;

            return devs[num];
        }

        /// <summary>
        /// メソッド名     : SetupGraph
        /// 説明           : DirectShowのインタフェースをセットアップする
        /// パラメータ     : なし
        /// 返り値         : 成功すればtrue
        /// </summary>
        private bool SetupGraph()
        {
            
            try
            {
                // The capture graph builder is bound to the filter graph first so RenderStream can
                // later add and connect filters in that graph.
                this.captureGraphBuilder = new DirectShowLib.CaptureGraphBuilder2() as DirectShowLib.ICaptureGraphBuilder2;
                this.graphBuilder = new DirectShowLib.FilterGraph() as DirectShowLib.IFilterGraph2;
                int hr = this.captureGraphBuilder.SetFiltergraph(this.graphBuilder as DirectShowLib.IGraphBuilder);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                // Creates the source filter from the device moniker and adds it to the graph under
                // the device's name.
                hr = this.graphBuilder.AddSourceFilterForMoniker(this.videoDevice.Mon, null, this.videoDevice.Name, out this.sourceFilter);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                // These casts give null when the filter lacks the interface;
                // ShowDetailPropertyWorker checks specifyPropertyPages for null before use.
                this.videoControl = this.sourceFilter as DirectShowLib.IAMVideoControl;
                this.specifyPropertyPages = this.sourceFilter as DirectShowLib.ISpecifyPropertyPages;
                this.sampleGrabber = new DirectShowLib.SampleGrabber() as DirectShowLib.ISampleGrabber;
                this.grabFilter = this.sampleGrabber as DirectShowLib.IBaseFilter;
                // Order matters: SetConfigParams sets this.mediaType and the geometry,
                // SetConfigSampleGrabber then restricts the grabber to that type, and both run
                // before RenderStream connects the pins so the connection uses that format.
                this.SetConfigParams(this.sourceFilter);
                this.SetConfigSampleGrabber(this.sampleGrabber);


                hr = this.graphBuilder.AddFilter(this.grabFilter, "Frame Grab Filter");
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                // Connects the source's preview output to the grabber and, with no renderer given,
                // lets the builder append a default video renderer after it.
                hr = this.captureGraphBuilder.RenderStream(DirectShowLib.PinCategory.Preview, DirectShowLib.MediaType.Video, this.sourceFilter, this.grabFilter, null);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                this.mediaControl = this.graphBuilder as DirectShowLib.IMediaControl;

                // Comes after RenderStream because the graph's IVideoWindow needs a renderer in
                // the graph; a false return does not stop SetupGraph, which goes on to run the
                // graph.
                this.SetupVideoWindow(this.previewPanel);



                // Running the graph starts frames flowing, which Capture needs before the grabber
                // holds a buffered sample.
                hr = this.mediaControl.Run();
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                return true;
            }
            catch (Exception e)
            {
                // The failure text is kept in errorMessage for the constructor's exception;
                // objects created before the failure stay held until CloseInterfaces.
                this.errorMessage = e.ToString();
                return false;
            }


        }

        /// <summary>
        /// メソッド名     : SetConfigParams
        /// 説明           : ビデオフィルタのパラメータを設定する
        /// パラメータ     : [IN] filter 　　：　フィルタ
        /// 返り値         : なし
        /// </summary>
        private void SetConfigParams(DirectShowLib.IBaseFilter filter)
        {
            int hr;
            IntPtr pCapNeg = IntPtr.Zero;
            DirectShowLib.VideoInfoHeader v = null;
            DirectShowLib.IEnumPins enumPins = null;
            DirectShowLib.IPin[] pins = new DirectShowLib.IPin[1];
            int f;
            DirectShowLib.IAMStreamConfig streamConfig = null;

            int iCount = 0;
            int iSize = 0;

            try
            {
                hr = filter.EnumPins(out enumPins);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                // Probably the Video Out
                hr = enumPins.Next(1, pins, out f);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                // If the first pin has no IAMStreamConfig the cast gives null and the next call
                // throws, which SetupGraph's catch reports.
                streamConfig = pins[0] as DirectShowLib.IAMStreamConfig;

                // Get the Device's capabilities
                hr = streamConfig.GetNumberOfCapabilities(out iCount, out iSize);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                // Scratch block that GetStreamCaps fills with each capability's configuration
                // structure, which is not read further here.
                pCapNeg = Marshal.AllocCoTaskMem(iCount * iSize);
                // Loop through the Video capabilities
                for (int i = 0; i < iCount; i++)
                {
                    // An exception for one capability is swallowed so the search goes on to the
                    // next.
                    try
                    {
                        // The media type of the capability looked at before is freed first.
                        if (this.mediaType != null) DirectShowLib.DsUtils.FreeAMMediaType(this.mediaType);
                        this.mediaType = new DirectShowLib.AMMediaType();
                        streamConfig.GetStreamCaps(i, out this.mediaType, pCapNeg);
                        // The capability's format block is read as a VideoInfoHeader to compare
                        // size, bit depth and compression.
                        v = (DirectShowLib.VideoInfoHeader)Marshal.PtrToStructure(this.mediaType.formatPtr, typeof(DirectShowLib.VideoInfoHeader));
                        // The loop stops at the first exact match; without one it ends holding
                        // mediaType and v of the last capability. Example: MJPG 640×480 then RGB24
                        // 640×480 stops at the second; if only a last RGB24 320×240 passed the
                        // check below, that format is set and stride becomes 960.
                        if ((v.BmiHeader.Width == IMAGE_WIDTH) && (v.BmiHeader.Height == IMAGE_HEIGHT) && (v.BmiHeader.BitCount == IMAGE_BITCOUNT) && (v.BmiHeader.Compression == BI_RGB))
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Capture reads frames as uncompressed 24-bit pixels, so a camera whose last
                // capability looked at is not such a format is refused rather than set to it.
                if ((v == null) || (v.BmiHeader.BitCount != IMAGE_BITCOUNT) || (v.BmiHeader.Compression != BI_RGB))
                    throw new NotSupportedException("カメラに24ビット非圧縮の形式がありません．");

                // Applies the chosen media type to the output pin before RenderStream connects it.
                hr = streamConfig.SetFormat(this.mediaType);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                if (v != null)
                {
                    this.videoWidth = v.BmiHeader.Width;
                    this.videoHeight = v.BmiHeader.Height;
                    this.stride = this.videoWidth * (v.BmiHeader.BitCount / 8);
                }
            }
            finally
            {
                // Runs even if a call above throws, so the scratch buffer, the pin enumerator
                // and the pin reference are released in every case.
                Marshal.FreeCoTaskMem(pCapNeg);
                if (enumPins != null) Marshal.ReleaseComObject(enumPins);
                if ((pins != null) && (pins[0] != null))
                {
                    Marshal.ReleaseComObject(pins[0]);
                    pins[0] = null;
                }

            }

        }

        /// <summary>
        /// メソッド名     : SetConfigSampleGrabber
        /// 説明           : サンプルグラバの設定を行う
        /// パラメータ     : [IN] sampleGrabber  　サンプルグラバ
        /// 返り値         : なし
        /// </summary>
        private void SetConfigSampleGrabber(DirectShowLib.ISampleGrabber sampleGrabber)
        {
            int hr;
            // The grabber accepts only the type chosen by SetConfigParams, so its buffer holds
            // 24-bit RGB frames of videoWidth × videoHeight.
            hr = sampleGrabber.SetMediaType(this.mediaType);
            DirectShowLib.DsError.ThrowExceptionForHR(hr);

            // Makes the grabber keep a copy of the latest sample, which GetCurrentBuffer in
            // Capture reads.
            hr = sampleGrabber.SetBufferSamples(true);
            DirectShowLib.DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// メソッド名     : SetupVideoWindow
        /// 説明           : ビデオウィンドウを所定の位置に配置する
        /// パラメータ     : [IN] control ：　表示先のコントロール
        /// 返り値         : 成功すればtrue
        /// </summary>
        private bool SetupVideoWindow(System.Windows.Forms.Control control)
        {
            try
            {
                // Without a panel the video window is not placed, and SetupGraph still goes on.
                if (control == null) return false;

                int hr;
                DirectShowLib.IVideoWindow videoWindow = this.graphBuilder as DirectShowLib.IVideoWindow;
                // Makes the panel the video window's owner; with the Child style below the video
                // is drawn inside the panel.
                hr = videoWindow.put_Owner(control.Handle);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                hr = videoWindow.put_WindowStyle(DirectShowLib.WindowStyle.Child | DirectShowLib.WindowStyle.ClipSiblings | DirectShowLib.WindowStyle.ClipChildren);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                hr = videoWindow.put_Visible(DirectShowLib.OABool.True);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                Rectangle rect = control.ClientRectangle;

                // Fills the panel's client area from its top-left corner; the size is taken once
                // here, so a later panel resize does not change it.
                hr = videoWindow.SetWindowPosition(0, 0, rect.Right, rect.Bottom);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);
                
                return true;
            }
            catch (Exception e)
            {
                this.errorMessage = e.ToString();
                return false;
            }
        }





        /// <summary>
        /// メソッド名     : CloseInterfaces
        /// 説明           : DirectShow用のインタフェースをクローズする
        /// パラメータ     : なし
        /// 返り値         : なし
        /// </summary>
        public void CloseInterfaces()
        {
            // Stop the graph
            try
            {
                // The graph is stopped before any filter or graph interface is released.
                if (this.mediaControl != null)
                {
                    this.mediaControl.StopWhenReady();
                }
                if (this.mediaControl != null)
                {
                    Marshal.ReleaseComObject(this.mediaControl);
                    this.mediaControl = null;
                }
                if(this.grabFilter != null)
                {
                    Marshal.ReleaseComObject(this.grabFilter);
                    this.grabFilter = null;
                }
                if(this.sourceFilter != null)
                {
                    Marshal.ReleaseComObject(this.sourceFilter);
                    this.sourceFilter = null;
                }
                if(this.sampleGrabber != null)
                {
                    Marshal.ReleaseComObject(this.sampleGrabber);
                    this.sampleGrabber = null;
                }
                if(this.graphBuilder != null)
                {
                    Marshal.ReleaseComObject(this.graphBuilder);
                    this.graphBuilder = null;
                }
                if(this.captureGraphBuilder != null)
                {
                    Marshal.ReleaseComObject(this.captureGraphBuilder);
                    this.captureGraphBuilder = null;
                }

                if(this.videoDevice != null)
                {
                    this.videoDevice.Dispose();
                }
                if(this.mediaType != null)
                {
                    DirectShowLib.DsUtils.FreeAMMediaType(this.mediaType);
                    this.mediaType = null;
                }
                if(this.propertyThread != null)
                {
                    // Aborted and joined so the property worker does not outlive the filter whose
                    // sheet it shows.
                    this.propertyThread.Abort();
                    this.propertyThread.Join();
                    this.propertyThread = null;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("インタフェースの終了に失敗しました．" + e.ToString());
            }
        }

        /// <summary>
        /// メソッド名     : Capture
        /// 説明           : 画像を取得する
        /// パラメータ     : なし
        /// 返り値         : キャプチャしたBitmap形式の画像
        /// </summary>
        public Bitmap Capture()
        {
            // Copies the most recent buffered frame into a Bitmap. If it fails, it shows the error
            // and returns the previous bitmap, which may be null. A new bitmap replaces the
            // previous one, which is disposed.
            int hr;
            IntPtr intPtrBuffer = IntPtr.Zero;
            int iBufferSize = 0;

            try
            {
                // The first call passes a zero pointer so GetCurrentBuffer only reports the needed
                // size, e.g. 1920 × 480 = 921600 bytes for the target format; the second call
                // fills the block allocated in between.
                hr = this.sampleGrabber.GetCurrentBuffer(ref iBufferSize, intPtrBuffer);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                intPtrBuffer = Marshal.AllocCoTaskMem(iBufferSize);
                hr = this.sampleGrabber.GetCurrentBuffer(ref iBufferSize, intPtrBuffer);
                DirectShowLib.DsError.ThrowExceptionForHR(hr);

                // This Bitmap constructor uses the given memory as its pixel data and does not
                // copy it, so the memory is kept until the bitmap is replaced.
                Bitmap previousBitmap = this.bitmap;
                this.bitmap = new Bitmap(this.videoWidth, this.videoHeight, this.stride, PixelFormat.Format24bppRgb, intPtrBuffer);
                // DirectShow RGB frames are stored bottom row first; rotating 180 degrees and
                // mirroring horizontally equals a vertical flip, which puts the image upright.
                this.bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                if (previousBitmap != null) previousBitmap.Dispose();
                // The previous bitmap is disposed before its memory is freed, so it never reads a
                // released block; on the first call bitmapBuffer is IntPtr.Zero, which
                // FreeCoTaskMem ignores.
                Marshal.FreeCoTaskMem(this.bitmapBuffer);
                this.bitmapBuffer = intPtrBuffer;

            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                Marshal.FreeCoTaskMem(intPtrBuffer);
                intPtrBuffer = IntPtr.Zero;
            }

            

            return this.bitmap;
        }

        /// <summary>
        /// プロパティ名   : isActive
        /// 説明           : ビデオストリームが読み込まれたかどうか
        ///                  読み込まれていればtrue,されていなければfalse
        /// パラメータ     : なし
        /// 返り値         : なし
        /// </summary>
        public bool isActive
        {
            get { return this.active; }
        }

        public bool isUpdated
        {
            get { return this.updatedFlag; }
            set { this.updatedFlag = value; }
        }



        /// <summary>
        /// 　メソッド名   : ShowPropertyPages
        /// 　引数        : なし
        /// 　戻り値        : なし
        /// 　説明　　　    : プロパティダイアログを起動する

        /// </summary>
        public void ShowPropertyPages()
        {
            // An open dialog is aborted and joined first, so at most one property thread exists at
            // a time.
            if(propertyThread != null)
            {
                propertyThread.Abort();
                propertyThread.Join();
            }
            // The property frame is modal, so it runs on its own thread to keep the caller
            // responsive. An OLE dialog needs a single-threaded apartment, and the owner's
            // handle is read here, on the thread that made the panel.
            propertyOwner = this.previewPanel.Handle;
            propertyThread = new System.Threading.Thread(this.ShowDetailPropertyWorker);
            propertyThread.SetApartmentState(ApartmentState.STA);
            propertyThread.Start();
        }

        public void ShowDetailPropertyWorker()
        {
            DirectShowLib.DsCAUUID dsCAUUID = new DirectShowLib.DsCAUUID();
            int hr;
            Object filterUnknown;

            // A filter without ISpecifyPropertyPages leaves the worker with nothing to show.
            if (this.specifyPropertyPages == null)
            {
            }
            else
            {
                try
                {
                    // GetPages returns a counted array of page CLSIDs in COM task memory, freed in
                    // the finally block.
                    hr = this.specifyPropertyPages.GetPages(out dsCAUUID);
                    DirectShowLib.DsError.ThrowExceptionForHR(hr);

                    filterUnknown = this.specifyPropertyPages;
                    // Blocks this worker thread until the user closes the sheet, placed 30,30
                    // relative to the owner panel, with the filter as its only object.
                    hr = OleCreatePropertyFrame(this.propertyOwner, 30, 30, null, 1, ref filterUnknown, dsCAUUID.cElems, dsCAUUID.pElems, 0, 0, IntPtr.Zero);
                    DirectShowLib.DsError.ThrowExceptionForHR(hr);
                }
                catch (Exception e)
                {
                    // Nothing above this thread catches an error, which would end the program, so
                    // it is shown here. An abort from CloseInterfaces passes on.
                    if (!(e is ThreadAbortException)) MessageBox.Show(e.ToString());
                }
                finally
                {
                    if (dsCAUUID.pElems != IntPtr.Zero) Marshal.FreeCoTaskMem(dsCAUUID.pElems);
                }
            }
        }

        int DirectShowLib.ISampleGrabberCB.SampleCB(double sampleTime, DirectShowLib.IMediaSample mediaSample)
        {
            
            // Releases the sample's COM reference and returns 0, success, without reading the
            // data.
            Marshal.ReleaseComObject(mediaSample);
            return 0;
        }

        int DirectShowLib.ISampleGrabberCB.BufferCB(double sampleTime, IntPtr buffer, int bufferLength)
        {
            // Returns 0, success, without using the buffer.
            return 0;
        }
    }
}
