/*
 * Runs the Communication calls that MainForm uses against the controller on the port named by
 * XCD_PORT. The expected values are the identity, echoes and stored data that the controller on
 * that port returns. Test parallelization is turned off because all instances share the static
 * port.
 */
using System;
using System.Linq;
using Xunit;
using XCD_NanoCommander;

// Communication.port is static: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Commander.Tests
{
    // The jobs that talk to the controller stand-in at XCD_PORT (stubs/controller.sh)
    public class ControllerTests
    {
        /// <summary>
        /// When XCD_PORT is not set, comname is null.
        /// </summary>
        Communication com = new Communication { comname = Environment.GetEnvironmentVariable("XCD_PORT") };

        public ControllerTests()
        {
            // xUnit creates a new instance for each test, so every test reopens the port before it
            // runs.
            com.ReopenPort();
        }

        [Fact]
        public void ConnectReadsVersionAndSerial()
        {
            byte[] version = new byte[4], application = new byte[2];
            uint serial = 0;
            com.ControllerVersion(ref version, ref serial, ref application);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, version);
            Assert.Equal(12345u, serial);
            Assert.Equal(new byte[] { 7, 1 }, application);
        }

        [Fact]
        public void TypedCommandGetsReplyAndRefusalGivesNull()
        {
            // config carries the longest typed frame of the table but assign's: 31 bytes
            byte[] reply = com.ExecuteCommand((byte)Communication.Command.Config, 0, new double[] { 1, 2, 3, 4, 5, 6, 7, 8 }, false);
            // The reply starts with the command byte, 32, followed by status 0.
            Assert.Equal(new byte[] { 32, 0 }, reply);
            // ExecuteCommand returns null for a command the controller refuses.
            Assert.Null(com.ExecuteCommand(5, 0, null, false));
        }

        [Fact]
        public void WrittenVariablesReadBack()
        {
            com.WriteVar(1003, 2.5f);
            Assert.Equal(2.5f, com.ReadVar(1003));

            // The ids are 1000 to 1011 with values 250, 250.25 and so on. These are exact in
            // float, so the comparison needs no tolerance.
            short[] ids = Enumerable.Range(1000, 12).Select(i => (short)i).ToArray();
            float[] values = ids.Select(i => i / 4f).ToArray();
            com.WriteVars(ids, values);
            Assert.Equal(values, com.ReadVars(ids, Communication.ErrorOption.NoMessage));
        }

        [Fact]
        public void DownloadedProgramValidatesAndUploads()
        {
            byte[] image = Compiler.Compile("for V1 = 1 to 10\n  move V1 * 2.5\n  delay 100\nend\nV2 = POS\n");
            Assert.True(image.Length > 40);

            byte[] broken = (byte[])image.Clone();
            // Flipping one bit of the last byte breaks the checksum, so ReadProgram finds no valid
            // program and returns null.
            broken[image.Length - 1] ^= 1;
            com.WriteProgram(broken);
            Assert.Null(com.ReadProgram());

            com.WriteProgram(image);
            Assert.NotNull(com.ExecuteCommand((byte)Communication.Command.ValidateProgram, 0, null, false));
            Assert.Equal(image, com.ReadProgram());
        }

        [Fact]
        public void FlashAreaWritesReadsAndRestores()
        {
            // ReadFlash takes the content's length from the 16-bit field at offset 6
            byte[] content = Enumerable.Range(0, 100).Select(i => (byte)(i * 7)).ToArray();
            // The length, 100, is written little-endian into bytes 6 and 7, overwriting the
            // pattern there.
            BitConverter.GetBytes((ushort)content.Length).CopyTo(content, 6);

            // The steps run in the order erase, write, read back, validate and restore, each
            // against area 3.
            Assert.NotNull(com.EraseFlash(3));
            Assert.NotNull(com.WriteFlash(3, content));
            Assert.Equal(content, com.ReadFlash(3));
            Assert.NotNull(com.ValidateFlash(3));
            Assert.NotNull(com.RestoreFromFlash());
        }
    }
}
