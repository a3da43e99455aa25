using System.Windows.Forms;
using MobiServer;
using NUnit.Framework;

namespace MultiCamClient.Tests
{
    [TestFixture]
    public class MainFormTest : FormTestBase
    {
        [Test]
        public void OpensWithItsControlsAndPrintsToTheLog()
        {
            using (MainForm form = OpenForm())
            {
                // The other tests look up the client box and the log by these control names, so
                // the names must stay.
                Assert.IsInstanceOf<TCPClient>(Find<Control>(form, "clientControl"));
                Assert.IsInstanceOf<MobiServer.Message>(Find<Control>(form, "messageControl"));
                Assert.AreEqual(0m, Find<NumericUpDown>(form, "numericUpDownCamera").Value);

                Find<Button>(form, "buttonCameraOpen").PerformClick();

                StringAssert.Contains("カメラを初期化しました．", Log(form));
            }
        }
    }
}
