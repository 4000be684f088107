// Stand-in for the motion controller, a device that is not rebuilt here. It answers the serial
// protocol of src/Communication.cs on its end of a pseudo-terminal pair (see controller.sh), so
// that the program and the tests run without the hardware, and it prints each request it gets.
using System;
using System.Collections.Generic;
using System.IO;
using XCD_NanoCommander;

namespace ControllerStandIn
{
    // Program or flash content, written and read in chunks of 40 bytes
    class Store
    {
        public byte[] Data = new byte[256 * 40];
        public int Length;

        public void Put(byte Chunk, byte[] Request, int Offset)
        {
            int n = Request.Length - Offset;
            Buffer.BlockCopy(Request, Offset, Data, Chunk * 40, n);
            Length = Math.Max(Length, Chunk * 40 + n);
        }

        public byte[] Get(byte Chunk)
        {
            byte[] content = new byte[Math.Max(0, Math.Min(40, Length - Chunk * 40))];
            Buffer.BlockCopy(Data, Chunk * 40, content, 0, content.Length);
            return content;
        }
    }

    static class Controller
    {
        // version 1.2.3.4, serial number 12345 (little-endian), application 7 1
        static readonly byte[] Identity = { 1, 2, 3, 4, 0x39, 0x30, 0, 0, 7, 1 };
        static Communication.ComDesc[] ComTable = new Communication().ComTable;
        static Dictionary<short, float> Vars = new Dictionary<short, float>();
        static Store Program = new Store();
        static Dictionary<byte, Store> Flash = new Dictionary<byte, Store>();

        static void Main(string[] args)
        {
            // Reads and writes go through streams of their own, so that no read bytes stay
            // in a shared buffer to be written back.
            using (FileStream line = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                Console.WriteLine("Controller stand-in on {0}: version 1.2.3.4, serial 12345, application 7 1", args[0]);
                int previous = 0, current;
                while ((current = line.ReadByte()) >= 0)
                {
                    bool sync = previous == 0xE4 && current == 0xA5;
                    previous = current;
                    if (!sync) continue;
                    byte address = (byte)line.ReadByte();
                    byte[] request = new byte[line.ReadByte()];
                    for (int i = 0; i < request.Length; i++) request[i] = (byte)line.ReadByte();
                    if (request.Length == 0) continue;
                    Console.WriteLine("request {0} ({1}): {2}", request[0],
                        request[0] < ComTable.Length ? ComTable[request[0]].ComTxt : "invalid",
                        BitConverter.ToString(request).Replace('-', ' '));

                    byte[] data = Answer(request).ToArray();
                    List<byte> reply = new List<byte> { 0xE4, 0xA5 };
                    if (address != 0xFF) reply.Add(address);
                    reply.Add((byte)data.Length);
                    reply.AddRange(data);
                    output.Write(reply.ToArray(), 0, reply.Count);
                    output.Flush();
                }
            }
        }

        // The reply's data: the command byte, the status (0 done, 2 failed), then the command's data
        static List<byte> Answer(byte[] r)
        {
            byte command = r[0];
            List<byte> data = new List<byte> { command, 0 };
            switch (command)
            {
                case 19:
                    data.AddRange(Identity);
                    break;
                case 26:
                    for (int i = 1; i + 2 <= r.Length; i += 2)
                    {
                        float value;
                        Vars.TryGetValue(BitConverter.ToInt16(r, i), out value);
                        data.AddRange(BitConverter.GetBytes(value));
                    }
                    break;
                case 3:
                    for (int i = 1; i + 6 <= r.Length; i += 6)
                        Vars[BitConverter.ToInt16(r, i)] = BitConverter.ToSingle(r, i + 2);
                    break;
                case 2:
                    for (int i = 1; i + 4 <= r.Length; i += 4)
                        Vars[BitConverter.ToInt16(r, i)] = BitConverter.ToInt16(r, i + 2);
                    break;
                case 42:
                    // a program is written from its first chunk on
                    if (r[1] == 0) Program = new Store();
                    Program.Put(r[1], r, 2);
                    break;
                case 43:
                    data.AddRange(Program.Get(r[1]));
                    break;
                case 44:
                    if (!ProgramIsWhole()) data[1] = 2;
                    break;
                case 51:
                    Flash[r[3]] = new Store();
                    break;
                case 52:
                    Area(r[3]).Put(r[4], r, 5);
                    break;
                case 53:
                    data.AddRange(Area(r[1]).Get(r[2]));
                    break;
                default:
                    if (command >= ComTable.Length || ComTable[command].ComTxt == "invalid") data[1] = 2;
                    break;
            }
            return data;
        }

        static Store Area(byte FlashArea)
        {
            if (!Flash.ContainsKey(FlashArea)) Flash[FlashArea] = new Store();
            return Flash[FlashArea];
        }

        // The program is whole when the length at offset 16 is what was stored and the
        // Adler-32 of bytes 4 to the end is the value at offset 0.
        static bool ProgramIsWhole()
        {
            byte[] d = Program.Data;
            int n = Program.Length;
            if (n < 18 || BitConverter.ToUInt16(d, 16) != n) return false;
            uint a = 1, b = 0;
            for (int i = 4; i < n; i++)
            {
                a = (a + d[i]) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16 | a) == BitConverter.ToUInt32(d, 0);
        }
    }
}
