/*
 * Checks the layout of a compiled image (its checksum, header and section alignment), the error
 * messages together with their 1-based line numbers, how missing optional arguments and flag
 * variables are encoded, and what GetVarList returns for given options and filters.
 */
using System;
using System.Linq;
using Xunit;
using XCD_NanoCommander;

namespace Commander.Tests
{
    public class CompilerTests
    {
        [Fact]
        public void CompiledImageHasHeaderAndChecksum()
        {
            byte[] image = Compiler.Compile(
                "V1 = 0\nfor V2 = 1 to 3\n  if V2 > 1\n    V1 = V1 + V2\n  else\n    move 10\n  end\nend\n" +
                "while V1 > 0\n  V1 = V1 - 0.5\nend\n");
            short[] header = new short[14];
            // The header consists of the fourteen 16-bit fields that follow the 4-byte checksum,
            // 28 bytes in all.
            Buffer.BlockCopy(image, 4, header, 0, 28);

            // The code starts at byte 32, which is 4 checksum bytes plus 28 header bytes.
            Assert.Equal(32, header[0]);
            // The next section starts where the code ends, rounded up to an even offset. For
            // example, 32 + 33 + 1 = 66, which clears bit 0 to give 66.
            Assert.Equal((header[0] + header[1] + 1) & ~1, header[2]);
            Assert.Equal(12, header[3]); // two labels each for IF/ELSE, FOR and WHILE
            // The constants start on a 4-byte boundary. For example, a label section ending at 70
            // gives (70 + 3) & ~3 = 72.
            Assert.Equal((header[2] + header[3] + 3) & ~3, header[4]);
            // The section holds five 4-byte constants, 20 bytes in all.
            Assert.Equal(20, header[5]); // constants 0, 1, 3, 10 and 0.5, each once
            Assert.Equal(image.Length, header[4] + header[5]);
            // The total length is stored in the seventh header field, at byte offset 16 of the
            // image.
            Assert.Equal(image.Length, header[6]);
            // The checksum at offset 0 covers every byte from offset 4 to the end.
            Assert.Equal(Compiler.Adler32(image, 4, image.Length - 4), BitConverter.ToUInt32(image, 0));
        }

        [Fact]
        public void ErrorCarriesItsLine()
        {
            // Assert.Throws requires exactly Exception, not a subclass.
            Exception x = Assert.Throws<Exception>(() => Compiler.Compile("move 1\nfoo 2\n"));
            Assert.Equal("Illegal command in line 2", x.Message);
            // The "Line" entry holds the 1-based line number as an int, which is what MainForm.Run
            // looks for.
            Assert.Equal(2, x.Data["Line"]);
        }

        [Theory]
        [InlineData("move 1\nif POS > 1\n  move 2\n", "IF without END in line 2")]
        [InlineData("move 5\nend", "Unexpected END in line 2")]
        [InlineData("for V1", "'=' expected in line 1")]
        [InlineData("for POS = 1 to 2\nend", "Only user variable can be used in FOR operator in line 1")]
        [InlineData("move 1\nmove", "Missed argument(s) in line 2")]
        [InlineData("TPOS = 1", "Assignment to read-only variable in line 1")]
        [InlineData("V1 = (2 + 3", "Unpaired () in line 1")]
        [InlineData("move 1 2", "Extra characters in the end of line in line 1")]
        public void ErrorsAreReported(string program, string message)
        {
            Assert.Equal(message, Assert.Throws<Exception>(() => Compiler.Compile(program)).Message);
        }

        [Fact]
        public void MissingOptionalArgumentsAreNaN()
        {
            // ppi has three arguments, none mandatory: each pushes the constant NaN
            byte[] image = Compiler.Compile("ppi");
            Assert.Equal(new byte[] { 0xF0, 1, 4, 0, 4, 0, 4, 0, 0x64, 15, 10, 3 }, image.Skip(32).Take(12));
            // The NaN constant is the last four bytes of the image.
            Assert.True(float.IsNaN(BitConverter.ToSingle(image, image.Length - 4)));
        }

        [Fact]
        public void FlagsMapToTheirOwnIds()
        {
            // PopFlag with the flag's offset from Vars.Flags
            Assert.Equal(new byte[] { 4, 0, 9, 6 }, Compiler.Compile("IO_6 = 1").Skip(34).Take(4));
            Assert.Equal(new byte[] { 4, 0, 9, 7 }, Compiler.Compile("IO_7 = 1").Skip(34).Take(4));
        }

        [Fact]
        public void VarListFollowsOptionsAndFilter()
        {
            string[] names;
            short[] ids;
            Compiler.GetVarList(out names, out ids, (ushort)(Compiler.GVL_NONE | Compiler.GVL_USER | Compiler.GVL_FLAGS | Compiler.GVL_SORT), 0);
            // The total includes the single "none" entry that GVL_NONE adds.
            Assert.Equal(67 + 1 + 20 + 13, names.Length);
            Assert.Equal("none", names[0]);
            Assert.Equal(-1, ids[0]);
            // Every entry after the leading "none" is sorted in current-culture order.
            Assert.Equal(names.Skip(1).OrderBy(n => n, StringComparer.CurrentCulture), names.Skip(1));
            // The flag ids follow the same numbers that appear as PopFlag operands in
            // FlagsMapToTheirOwnIds.
            Assert.Equal(2006, ids[Array.IndexOf(names, "IO_6")]);
            Assert.Equal(2007, ids[Array.IndexOf(names, "IO_7")]);
            Assert.Equal(1019, ids[Array.IndexOf(names, "V19")]);

            // Only the entries whose tags hold every bit of the filter
            Compiler.GetVarList(out names, out ids, 0, Compiler.VT_POS | Compiler.VT_READONLY);
            Assert.Equal(new[] { "TPOS", "RPOS", "FPOS", "PE", "POSI" }, names);
            Assert.Equal(new short[] { 5, 6, 9, 12, 52 }, ids);
        }
    }
}
