// Stand-in for DirectShowLib's DsDevice: the system's device enumerator lists one stand-in
// camera in the video input category.
using System;

namespace DirectShowLib
{
    public class DsDevice : IDisposable
    {
        private object moniker;
        private string name;

        private DsDevice(object moniker, string name)
        {
            this.moniker = moniker;
            this.name = name;
        }

        /// <summary>
        /// The devices of a category. Only the video input category holds a device: one camera.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
        {
            if (filterCategory != FilterCategory.VideoInputDevice)
            {
                return new DsDevice[0];
            }
            return new DsDevice[] { new DsDevice(new CameraMoniker(), "Stand-in Camera") };
        }

        /// <summary> The device's moniker, which FilterGraph.AddSourceFilterForMoniker takes. </summary>
        public object Mon
        {
            get { return this.moniker; }
        }

        public string Name
        {
            get { return this.name; }
        }

        /// <summary> Releases the moniker. </summary>
        public void Dispose()
        {
            this.moniker = null;
        }
    }

    /// <summary> The stand-in camera's moniker. </summary>
    internal class CameraMoniker
    {
    }
}
