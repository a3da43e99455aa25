using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NUnit.Framework;

namespace MultiCamClient.Tests
{
    /// <summary> The カメラ and 撮影画像 boxes, on the stand-in camera. </summary>
    [TestFixture]
    public class CameraTest : FormTestBase
    {
        [Test]
        public void OpenAndCloseSwapTheButtonsAndShowFreeSpace()
        {
            using (MainForm form = OpenForm())
            {
                Button open = Find<Button>(form, "buttonCameraOpen");
                Button close = Find<Button>(form, "buttonCameraClose");

                open.PerformClick();
                StringAssert.Contains("カメラを初期化しました．", Log(form));
                Assert.IsFalse(open.Enabled);
                Assert.IsTrue(close.Enabled);
                // Opening the camera also fills the first status label with the free disk space.
                StringAssert.StartsWith("HDD空き容量: ", Find<StatusStrip>(form, "statusStrip1").Items["toolStripStatusLabel1"].Text);

                close.PerformClick();
                StringAssert.Contains("カメラを停止しました．", Log(form));
                Assert.IsTrue(open.Enabled);
                Assert.IsFalse(close.Enabled);
            }
        }

        [TestCase(true)]
        [TestCase(false)]
        public void StillIsSavedAsJpegAndShownOnlyWhenChecked(bool showImage)
        {
            using (MainForm form = OpenForm())
            {
                Find<NumericUpDown>(form, "numericUpDownMultiCamID").Value = 7;
                Find<CheckBox>(form, "checkBoxCaptureImageVisible").Checked = showImage;
                Find<Button>(form, "buttonCameraOpen").PerformClick();

                Find<Button>(form, "buttonCaptureStill").PerformClick();

                string[] files = Directory.GetFiles(CaptureDirectory);
                Assert.AreEqual(1, files.Length);
                // The name is fourteen digits, an underscore, then the MultiCam ID 7 set above.
                // The file is written whether or not the image is shown.
                StringAssert.IsMatch(@"^\d{14}_7\.jpg$", Path.GetFileName(files[0]));
                using (Image still = Image.FromFile(files[0]))
                {
                    Assert.AreEqual(new Size(640, 480), still.Size);
                    Assert.IsTrue(still.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg));
                }
                Image shown = Find<PictureBox>(form, "pictureBoxCapture").Image;
                Assert.AreEqual(showImage, shown != null);
            }
        }

        [Test]
        public void SavedAutoStartOpensTheCameraOnLoad()
        {
            // The second field of the first line is the auto-start flag, and True here must open
            // the camera while the form loads.
            File.WriteAllText(Path.Combine(SettingDirectory, "setting_form.txt"), "0\tTrue\r\n0\r\nFalse\r\n");

            using (MainForm form = OpenForm())
            {
                Assert.IsTrue(Find<CheckBox>(form, "checkBoxAutoStart").Checked);
                StringAssert.Contains("カメラを初期化しました．", Log(form));
                Assert.IsFalse(Find<Button>(form, "buttonCameraOpen").Enabled);
                Assert.IsTrue(Find<Button>(form, "buttonCameraClose").Enabled);
                StringAssert.StartsWith("HDD空き容量: ", Find<StatusStrip>(form, "statusStrip1").Items["toolStripStatusLabel1"].Text);
            }
        }

        [Test]
        public void StillWithNoCameraSavesNothing()
        {
            using (MainForm form = OpenForm())
            {
                Button capture = Find<Button>(form, "buttonCaptureStill");

                capture.PerformClick();

                StringAssert.Contains("カメラは開いていません．", Log(form));
                // With no camera open, the capture folder is not even created.
                Assert.IsFalse(Directory.Exists(CaptureDirectory));
                Assert.IsTrue(capture.Enabled);
            }
        }

        [Test]
        public void RepeatedCapturesKeepTheirMemory()
        {
            using (Panel panel = new Panel())
            {
                DSCapture camera = new DSCapture(panel, 0);
                // This first capture stays outside the measurement, so one-time allocations don't
                // count as growth.
                camera.Capture();
                long before = Process.GetCurrentProcess().WorkingSet64;
                for (int i = 0; i < 100; i++) camera.Capture();
                // One frame is 640*480*3 = 921,600 bytes, and 30 MB holds fewer than 33 of the
                // 100. Keeping every frame fails the bound, while the loose margin absorbs
                // working-set noise.
                long grown = Process.GetCurrentProcess().WorkingSet64 - before;
                camera.CloseInterfaces();

                // 100 frames of 640x480 at 24 bits are 92 MB.
                Assert.Less(grown, 30000000);
            }
        }
    }
}
