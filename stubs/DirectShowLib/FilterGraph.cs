// Stand-in for DirectShow's filter graph manager and capture graph builder. The graph runs and
// stops its filters; its IVideoWindow stands in for the video renderer: it records owner, style,
// visibility and position and draws nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public class FilterGraph : StandInComObject, IFilterGraph2, IMediaControl, IVideoWindow
    {
        private List<IBaseFilter> filters = new List<IBaseFilter>();
        private bool rendered = false;

        private IntPtr owner = IntPtr.Zero;
        private WindowStyle windowStyle = 0;
        private OABool visible = OABool.False;
        private int left, top, width, height;

        static FilterGraph()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(StandInCom.CreateUnknown);
        }

        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            if (pFilter == null) return HResult.E_POINTER;
            this.filters.Add(pFilter);
            return HResult.S_OK;
        }

        public int AddSourceFilterForMoniker(object pMoniker, object pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter)
        {
            ppFilter = null;
            // Only a CameraMoniker yields a filter in this stub, while DirectShow binds any device
            // moniker to its own filter.
            if (!(pMoniker is CameraMoniker)) return HResult.E_INVALIDARG;
            ppFilter = new CameraSource();
            return this.AddFilter(ppFilter, lpcwstrFilterName);
        }

        /// <summary> Called by the capture graph builder once it has put a renderer in the graph. </summary>
        internal void AddRenderer()
        {
            this.rendered = true;
        }

        internal bool Contains(IBaseFilter filter)
        {
            return this.filters.Contains(filter);
        }

        public int Run()
        {
            this.SetRunning(true);
            return HResult.S_OK;
        }

        public int StopWhenReady()
        {
            this.SetRunning(false);
            return HResult.S_OK;
        }

        private void SetRunning(bool running)
        {
            foreach (IBaseFilter filter in this.filters)
            {
                IStandInFilter f = filter as IStandInFilter;
                if (f != null) f.SetRunning(running);
            }
        }

        public int put_Owner(IntPtr owner)
        {
            if (!this.rendered) return HResult.E_NOINTERFACE;
            this.owner = owner;
            return HResult.S_OK;
        }

        public int put_WindowStyle(WindowStyle windowStyle)
        {
            if (!this.rendered) return HResult.E_NOINTERFACE;
            this.windowStyle = windowStyle;
            return HResult.S_OK;
        }

        public int put_Visible(OABool visible)
        {
            if (!this.rendered) return HResult.E_NOINTERFACE;
            this.visible = visible;
            return HResult.S_OK;
        }

        public int SetWindowPosition(int left, int top, int width, int height)
        {
            if (!this.rendered) return HResult.E_NOINTERFACE;
            this.left = left;
            this.top = top;
            this.width = width;
            this.height = height;
            return HResult.S_OK;
        }
    }

    public class CaptureGraphBuilder2 : StandInComObject, ICaptureGraphBuilder2
    {
        private FilterGraph graph = null;

        static CaptureGraphBuilder2()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(StandInCom.CreateUnknown);
        }

        public int SetFiltergraph(IGraphBuilder pfg)
        {
            this.graph = pfg as FilterGraph;
            return (this.graph == null) ? HResult.E_POINTER : HResult.S_OK;
        }

        /// <summary>
        /// Joins the source's output pin to the compressor (the grab filter) and puts a video
        /// renderer after it. Both filters must already be in the graph.
        /// </summary>
        public int RenderStream(Guid pCategory, Guid pType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer)
        {
            // This stub ignores pCategory and pfRenderer, unlike DirectShow, which picks the pin
            // by category and renders into the renderer it is given.
            if (this.graph == null) return HResult.E_UNEXPECTED;
            CameraSource source = pSource as CameraSource;
            if (source == null || pType != MediaType.Video || !this.graph.Contains(source)) return HResult.E_INVALIDARG;

            SampleGrabber grabber = pfCompressor as SampleGrabber;
            if (grabber != null)
            {
                if (!this.graph.Contains(grabber)) return HResult.E_INVALIDARG;
                grabber.ConnectSource(source);
            }
            this.graph.AddRenderer();
            return HResult.S_OK;
        }
    }
}
