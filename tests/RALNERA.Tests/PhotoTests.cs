/*
 * Covers photo storage and handling. PhotoPathManager must move a legacy photo into its main and
 * backup locations and restore it from the backup. FileOperate must turn a JPEG upright from an
 * inserted Exif orientation and pass a write failure on as an IOException. Crypto must complete an
 * AES round trip tied to a machine key. The legacy test writes into the image folder under the
 * application base, in the subfolder named by getCurrentYear, and relies on DeleteAllCopies to
 * remove what it makes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace RALNERA.Tests
{
    public class PhotoTests
    {
        [Fact]
        public void LegacyPhotoMovesToMainAndBackupAndIsRestoredFromBackup()
        {
            var paths = new PhotoPathManager();
            // The legacy name is built from the fresh uuid, so it cannot collide with another
            // run's file.
            string uuid = Guid.NewGuid().ToString("N"), legacy = "old" + uuid;
            string legacyDir = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "image", new Crypto().getCurrentYear());
            Directory.CreateDirectory(legacyDir);
            string legacyPath = Path.Combine(legacyDir, legacy + ".jpg");
            File.WriteAllBytes(legacyPath, new byte[] { 1, 2, 3 });

            // On the first lookup only the legacy file exists. The call must move it: the old path
            // disappears, and both the .vph main copy and the backup hold the original bytes.
            string main = paths.GetPhotoPath(uuid, legacy, "none");
            Assert.Equal(Path.Combine(paths.NewMainDir, uuid + ".vph"), main);
            Assert.False(File.Exists(legacyPath));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(paths.GetBakPathOnly(uuid)));

            File.Delete(main);
            // With the main copy deleted, the same call must rebuild it from the backup at the
            // same path.
            Assert.Equal(main, paths.GetPhotoPath(uuid, legacy, "none"));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(main));

            paths.DeleteAllCopies(uuid, legacy, "none");
            Assert.False(File.Exists(main) || File.Exists(paths.GetBakPathOnly(uuid)));
        }

        /// <summary>
        /// The bitmap is 40 wide and 20 high. Orientation 6 is a quarter turn, so the sides swap to
        /// 20 by 40. Orientation 3 is a half turn and 1 leaves the image as stored, so both stay 40
        /// by 20.
        /// </summary>
        [Theory]
        [InlineData(6, 20, 40)]
        [InlineData(3, 40, 20)]
        [InlineData(1, 40, 20)]
        public void CompressImageTurnsPhotoUprightByExifOrientation(byte orientation, int width, int height)
        {
            string path = Path.GetTempFileName();
            using (var bitmap = new Bitmap(40, 20))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Jpeg);
                byte[] jpeg = ms.ToArray();
                // An APP1 Exif segment with one IFD entry: tag 274 (orientation), SHORT, count 1.
                byte[] tiff = { 0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, orientation, 0, 0, 0, 0, 0, 0, 0 };
                byte[] exif = new byte[] { 0x45, 0x78, 0x69, 0x66, 0, 0 }.Concat(tiff).ToArray();
                // A JPEG segment length counts its own two length bytes but not the marker, hence
                // the added 2. It is written high byte first.
                int length = exif.Length + 2;
                byte[] app1 = new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(exif).ToArray();
                // The new segment goes straight after the two-byte start-of-image marker, ahead of
                // the encoder's own segments.
                File.WriteAllBytes(path, jpeg.Take(2).Concat(app1).Concat(jpeg.Skip(2)).ToArray());
            }

            // A 1600 by 1600 bound is far above 40 by 20, and the orientation-1 case shows no
            // scaling at this bound, so any change in size comes from rotation.
            using (Bitmap upright = new FileOperate().compressImage(path, 1600, 1600))
            {
                Assert.Equal(new[] { width, height }, new[] { upright.Width, upright.Height });
            }
            File.Delete(path);
        }

        [Fact]
        public void PhotoThatCannotBeWrittenIsReportedToTheCaller()
        {
            // An existing file used as a folder in the path makes the save fail whatever the
            // permissions are.
            string notAFolder = Path.GetTempFileName();
            using (var bitmap = new Bitmap(40, 20))
            {
                Assert.ThrowsAny<IOException>(() => new FileOperate().savePicture(Path.Combine(notAFolder, "photo.jpg"), bitmap));
            }
            File.Delete(notAFolder);
        }

        [Fact]
        public void LicenceRecordOpensOnlyWithItsMachineKey()
        {
            var crypto = new Crypto();
            // The key is the machine's serial code with a fixed suffix, the same form the last
            // check builds for another machine.
            string key = crypto.getSNCode() + "vx";
            string record = crypto.AESEncrypt("{\"IdentityType\":0,\"RemainingQuota\":5}", key);

            Assert.NotEqual("", record);
            Assert.DoesNotContain("IdentityType", record);
            Assert.Equal("{\"IdentityType\":0,\"RemainingQuota\":5}", crypto.AESDEncrypt(record, key));
            // A different key must not give the plain text back; the test does not pin down what
            // it gives instead.
            Assert.NotEqual(crypto.AESDEncrypt(record, key), crypto.AESDEncrypt(record, "another-machine" + "vx"));
        }
    }
}
