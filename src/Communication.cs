/*
 * Talks to a controller over a serial port using framed binary messages. Each request goes out as
 * E4 A5, I2cAddr, a length byte and the payload. Each reply is found by scanning for the same sync
 * pair and is then read as a length-prefixed payload. ComTable is indexed by bytecode and gives
 * each command its parameter types and an optional longer timeout; the typed ExecuteCommand uses
 * it to pack double parameters into bytes, and all traffic ends in the locked discard-write-read
 * exchange of ExecuteCommand(byte[], byte). Variable reads and writes, program transfers and flash
 * transfers are split into fixed-size chunks, and program and flash reads take their total length
 * from chunk 0 before fetching the rest. The static port is found by FindSerialPort probing each
 * port with Nop, or is opened on comname by ReopenPort or lazily by ValidatePort.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;

namespace XCD_NanoCommander
{
    // This class aggregates all the serial communication functionalities. It opens
    // the serial port and it encapsulates all the serial communication functions.
    public class Communication
    {
        // This structure maps the bytecode commands to the serial commands.
        public struct ComDesc
        {
            // command text associated to the bytecode
            public string ComTxt;

            // command execution timeout
            public int Timeout; //execution timeout

            // number of parameters
            public short nParams;       //number of parameters

            // array of parameter types associated with the parameters
            public byte[] ParamType;    // type of parameter

            // constructor of the structure
            public ComDesc(string aComTxt, int aTimeout, Int16 anParams, byte[] aParamType) 
            {
                // Arguments are stored as given, without checks. ParamType may be null for
                // commands without parameters. An array made as new byte[n] holds zeros, which
                // equal PT_I8, so such rows send each parameter as a single byte. A Timeout of 0
                // keeps the port's current read timeout.
                ComTxt = aComTxt;
                Timeout = aTimeout;
                nParams = anParams;
                ParamType = aParamType;
            }
        }


        // Parameter types
        public const byte PT_I8 = 0;
        /// <summary>
        /// The type code sets the width written for each parameter in the typed ExecuteCommand: I8
        /// is one byte, I16 two, I32 four, and F32 four as a float. Any other code writes nothing
        /// and leaves the frame offset unchanged.
        /// </summary>
        public const byte PT_I16 = 1;
        public const byte PT_I32 = 2;
        public const byte PT_F32 = 3;


        // This table links bytecodes and serial command names, and it associates implicitly
        // a description to the bytecodes.
        public ComDesc[] ComTable = new ComDesc[]{
            new ComDesc("invalid",0,10,new byte[]{PT_F32,PT_F32,PT_F32,PT_F32,PT_F32,PT_F32,PT_F32,PT_F32,PT_F32,PT_F32}),         // 0
            new ComDesc("move",0,1,new byte[]{PT_F32}),                    //Move                1
            new ComDesc("assignint16",0,20,new byte[]{PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16}),//AssignINT16          2
            new ComDesc("assign",0,14,new byte[]{PT_I16,PT_F32,PT_I16,PT_F32,PT_I16,PT_F32,PT_I16,PT_F32,PT_I16,PT_F32,PT_I16,PT_F32,PT_I16,PT_F32}),     //Assign              3
            new ComDesc("home",0,4,new byte[]{PT_I8,PT_F32,PT_F32,PT_F32}),   //Home                4
            new ComDesc("invalid",0,0,null),                               //                    5
            new ComDesc("velocityloop",0,1,new byte[]{PT_F32}),    //VelocityLoop        6
            new ComDesc("openloop",0,1,new byte[]{PT_F32}),                //OpenLoop            7
            new ComDesc("invalid",0,0,null),                               //                    8
            new ComDesc("invalid",0,0,null),                               //                    9
            new ComDesc("nop",0,0,null),                                   //NOP                 10
            new ComDesc("invalid",0,0,null),                               //                    11
            new ComDesc("invalid",0,0,null),                               //                    12
            new ComDesc("save",5000,2,new byte[2]),     //Save                13
            new ComDesc("restore",5000,2,new byte[2]),  //RestoreFlash        14
            new ComDesc("setserial",0,3,new byte[]{PT_I8,PT_I8,PT_I32}),     //SetSerial           15
            new ComDesc("setaddress",0,3,new byte[]{PT_I8,PT_I8,PT_I8}),            //SetAddress          16
            new ComDesc("enable",0,0,null),                                //Enable              17
            new ComDesc("disable",0,0,null),                               //Disable             18
            new ComDesc("invalid",0,0,null),                               //                    19
            new ComDesc("monitor",0,3,new byte[]{PT_I8,PT_I16,PT_F32}),      //Monitor             20
            new ComDesc("monitoraddr",0,3,new byte[]{PT_I8,PT_I16,PT_F32}),      //MonitorAddr         21
            new ComDesc("pwmmode",0,3,new byte[]{PT_I8,PT_I8,PT_I8}),               //Mode                22
            new ComDesc("kill",0,0,null),                                  //Kill                23
            new ComDesc("invalid",0,0,null),                               //                    24
            new ComDesc("reportint16",0,20,new byte[]{PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16}),  //ReportINT16         25
            new ComDesc("report",0,10,new byte[]{PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16,PT_I16}),         //Report              26
            new ComDesc("invalid",0,0,null),                               //                    27
            new ComDesc("invalid",0,0,null),                               //                    28
            new ComDesc("invalid",0,0,null),                               //                    29
            new ComDesc("feedbackdirection",0,1,new byte[1]),     //FeedbackDirection   30
            new ComDesc("outdirection",0,1,new byte[1]),          //OutDirection        31
            new ComDesc("config",0,8,new byte[]{PT_I16,PT_F32,PT_F32,PT_F32,PT_F32,PT_F32,PT_F32,PT_F32}),//Config              32
            new ComDesc("ppi",0,3,new byte[]{PT_F32,PT_F32,PT_I16}),//PPI                 33
            new ComDesc("invalid",0,0,null),                               //                    34
            new ComDesc("invalid",0,0,null),                               //                    35
            new ComDesc("invalid",0,0,null),                               //                    36
            new ComDesc("invalid",0,0,null),                               //                    37
            new ComDesc("pwmdatum",0,3,new byte[]{PT_F32,PT_F32,PT_F32}),                        //PwmDatum            38
            new ComDesc("safetyinvert",0,3,new byte[]{PT_I8,PT_I8,PT_I8}),      //EnableSafetyInputs  39
            new ComDesc("safetydisable",0,3,new byte[]{PT_I8,PT_I8,PT_I8}),                                //Reserved               40
            new ComDesc("invalid",0,0,null),                               //                    41
            new ComDesc("writeprogram",0,0,null),                          //WriteProgram        42
            new ComDesc("readprogram",0,0,null),                           //ReadProgram         43           
            new ComDesc("validateprogram",0,0,null),                       //ValidateProgram     44
            new ComDesc("executeprogram",0,0,null),                        //ExecuteProgram      45
            new ComDesc("stopprogram",0,0,null),                           //StopProgram         46
            new ComDesc("debugprogram",0,1,new byte[1]),             //DebugProgram        47
            new ComDesc("pauseprogram",0,0,null),                          //PauseProgram        48
            new ComDesc("resumeprogram",0,1,new byte[1]),            //ResumeProgram       49
            new ComDesc("getstack",0,1,new byte[1]),                 //GetStack            50
            new ComDesc("eraseflash",5000,3,new byte[3]),  //EraseFlash          51
            new ComDesc("writeflash",5000,0,null),         //WriteFlash          52
            new ComDesc("readflash",0,2,new byte[2]),      //ReadFlash           53
            new ComDesc("validateflash",0,1,new byte[1]),  //ValidateFlash       54
            new ComDesc("invalid",0,0,null),                               //                    55
            new ComDesc("invalid",0,0,null),                               //                    56
            new ComDesc("invalid",0,0,null),                               //                    57
            new ComDesc("invalid",0,0,null),                               //                    58
            new ComDesc("invalid",0,0,null),                               //                    59
            new ComDesc("invalid",0,0,null),                               //                    60
            new ComDesc("invalid",0,0,null),                               //                    61
            new ComDesc("invalid",0,0,null),                               //                    62
            new ComDesc("resave",5000,2,new byte[2])                       //Save                63
            
        };

        // Serial command IDs, they correspond to the associated bytecodes
        public enum Command : byte {
          /// <summary>
          /// Values equal ComTable indices, so (byte)Command.X selects the row holding that
          /// command's text, timeout and parameter types. For example, Assign = 3 picks the row of
          /// alternating I16/F32 pairs.
          /// </summary>
          Move= 1,               //Move           
          AssignInt16= 2,        //AssignINT16    
          Assign= 3,             //Assign         
          Home= 4,               //Home           
          VelocityLoop= 6,       //VelocityLoop   
          OpenLoop= 7,           //OpenLoop       
          Nop= 10,                //NOP   
          SaveFlash= 13,          //Save           
          RestoreFlash= 14,       //RestoreFlash   
          SetSerial= 15,          //SetSerial      
          SetAddress= 16,         //SetAddress     
          Enable= 17,             //Enable         
          Disable= 18,            //Disable        
          /// <summary>
          /// Info (19) falls on an "invalid" table row. ControllerVersion sends it as a raw
          /// one-byte frame; through the typed path it would get row 0's types.
          /// </summary>
          Info= 19,
          Monitor= 20,            //Monitor        
          MonitorAddr= 21,        //MonitorAddr    
          Mode= 22,               //Mode           
          Kill= 23,               //Kill           
          ReportInt16= 25,        //ReportINT16    
          Report= 26,             //Report         
          FeedbackDirection= 30,  //FeedbackDirection
          OutDirection= 31,       //OutDirection   
          Config= 32,             //Config         
          PwmDatum= 38,           //PwmDatum       
          EnableSafetyInputs= 39, //EnableSafetyInputs
          WriteProgram = 42,    
          ReadProgram = 43,     
          ValidateProgram = 44, 
          ExecuteProgram = 45,  
          StopProgram = 46,     
          DebugProgram = 47,    
          PauseProgram = 48,    
          ResumeProgram = 49,   
          GetStack = 50,        
          EraseFlash = 51,      
          WriteFlash = 52,      
          ReadFlash = 53,       
          ValidateFlash = 54,   
          /// <summary>
          /// 63 is the last table index, so the table has 64 rows, and bytecodes of 64 or more fall
          /// back to row 0 in the typed ExecuteCommand.
          /// </summary>
          ResaveFlash= 63             //Save           
        };

        //COM port
        public string comname;
        /// <summary>
        /// These two bytes open every request frame, and ReadReply searches for them at the start
        /// of every reply.
        /// </summary>
        const byte RS_SYNC1 = 0xE4;
        const byte RS_SYNC2 = 0xA5;
        /// <summary>
        /// This is the number of data bytes per program frame; chunk k covers bytes k*40 to
        /// k*40+39. For example, a 100-byte program goes as chunks 0, 1 and 2 of 40, 40 and 20
        /// bytes.
        /// </summary>
        const byte PROG_CHUNK = 40;
        /// <summary>
        /// Flash frames add 5 leading bytes, so a full chunk makes a 45-byte payload.
        /// </summary>
        const byte FLASH_CHUNK = 40;
        /// <summary>
        /// Ten ids per Report frame make a 21-byte request and need 40 data bytes back after the
        /// two leading reply bytes.
        /// </summary>
        const byte VARREAD_CHUNK = 10;
        /// <summary>
        /// Seven id/value pairs of 6 bytes plus the command byte give 43 bytes, which fits the
        /// 50-byte message buffers used here.
        /// </summary>
        const byte VARWRITE_CHUNK = 7;

        // Serial port
        public static SerialPort port;
        // I2C address
        public byte I2cAddr = 0;

        // Synchronizes the communication on the reply header
        private void Synchronize()
        {
            // Returns only once RS_SYNC1 is directly followed by RS_SYNC2. Otherwise it loops
            // until ReadByte throws on the read timeout, and ReadReply catches that exception.
            while (true)
            {
                byte received = (byte)port.ReadByte();
                // The inner loop keeps checking while RS_SYNC1 repeats, so 00 E4 E4 A5 still
                // synchronizes: the second E4 stays in the inner loop and the A5 after it returns.
                while (received == RS_SYNC1)
                {
                    received = (byte)port.ReadByte();
                    if (received == RS_SYNC2) return;

                }
            }
        }

       
        // Look for the available serial ports and takes the first one that responds to a command
        public void FindSerialPort()
        {
            // One SerialPort object is reused for every candidate name. The field is static, so
            // every Communication instance shares the port this finds.
            port = new SerialPort();
            // Find all the serial ports on this controller
            string[] ports = SerialPort.GetPortNames();
            // Names are tried in the order GetPortNames returns them. The first port whose Nop
            // gets a non-null reply stays open, and the loop stops there.
            foreach (string p in ports)
            {
                // open a port
                port.PortName = p;
                // open it
                port.Open();
                // setup communication parameters
                port.BaudRate = 115200;
                // The 500 ms read timeout bounds how long a silent port holds up the probe before
                // ExecuteCommand returns null.
                port.ReadTimeout = 500;
                port.WriteTimeout = 50;
                port.Handshake = Handshake.None;
                // Both buffers are emptied so that leftover bytes do not pass as a Nop reply.
                port.DiscardOutBuffer();
                port.DiscardInBuffer();
                // If the com port provides a reply to a command, it returns it,
                // otherwise it is closed.
                if (ExecuteCommand((byte)Command.Nop, 0, null, false) != null)
                    break;
                // A port that timed out, or replied with status 2, is closed before the next name
                // is set on the same object.
                port.Close();
            }
            // If no serial port was found, we return an empty port, otherwise 
            // the current port which has been opened.
            if (!port.IsOpen)
            {
                // If nothing answered, or no ports exist, port becomes null. IsOpen then reports
                // false, and a later ValidatePort would open comname instead. The message box is
                // skipped on background threads.
                if (!Thread.CurrentThread.IsBackground)
                  MessageBox.Show("Cannot find connected device");
                port = null;
                
            }
        }

        // Determines whether the communication is open
        public bool IsOpen()
        {
            // Checks only that a port object exists, not SerialPort.IsOpen.
            return !(port == null);
        }


        // Open the serial port
        public bool ReopenPort()
        {

            // The old object is closed first so that a new SerialPort can open the same name.
            if (port != null)
            {
                port.Close();
            }
            try
            {
                // Opens comname at 115200 baud, 8N1, without handshaking. comname must hold a
                // valid name beforehand; FindSerialPort does not set it.
                port = new SerialPort(comname, 115200);
                port.DataBits = 8;
                port.DtrEnable = false;
                port.Handshake = Handshake.None;
                port.Parity = Parity.None;
                port.StopBits = System.IO.Ports.StopBits.One;
                port.ReadBufferSize = 4096;
                port.WriteBufferSize = 2048;
                port.ReadTimeout = 1000;
                port.WriteTimeout = 1000;
                port.Open();
                port.DiscardInBuffer();
            }
            catch (Exception ) {
                // On any failure the static port is cleared, so IsOpen is false and the next
                // ValidatePort tries again. The original exception is replaced by
                // InvalidOperationException.
                port = null;
                throw new InvalidOperationException("Cannot open serial port");
            }
            return (true);
        }

        // Opens the serial port
        public void ValidatePort()
        {
            // Opens only when no port object exists; an existing but closed port is left as it is.
            if (port == null)
                ReopenPort();
        }
        // Writes a command on the serial port
        private void WriteCommand(byte[] command,byte count)
        {
            ValidatePort();
            // For example, a Nop sent through the typed path has payload length 1, so the frame is
            // E4 A5, I2cAddr, 01, 0A.
            byte[] header = {RS_SYNC1,RS_SYNC2,I2cAddr,count};
            port.Write(header,0, 4);
            port.Write(command,0, count);
        }

        //Reads the reply with a timeout
        public byte[] AskAndReadReply()
        {
            Thread.Sleep(4);
            ValidatePort();
            return ReadReply();
        }

        // Reads a reply from the serial port
        public byte[] ReadReply()
        {
            // Because retries < 1, this makes exactly one attempt. Any exception inside it,
            // including read timeouts, is swallowed and becomes InvalidOperationException
            // "Communication failure".
            int retries = 0;
            while (retries < 1)
            {
                try
                {
                    Synchronize();
                    // Unless I2cAddr is 0xFF, one byte after the sync pair is read and dropped; it
                    // stands where the request carries I2cAddr. With 0xFF, the count byte follows
                    // the sync pair directly.
                    if(I2cAddr != 0xFF) port.ReadByte();
                    // The count byte gives a payload length of 0 to 255, and only the payload is
                    // returned. Callers treat byte 1 as status and read data from byte 2 on.
                    byte count = (byte)port.ReadByte();
                    byte[] buffer = new byte[count];
                    for (byte j = 0; j < count; j++)
                    {
                        buffer[j] = (byte)port.ReadByte();
                    }
                    return buffer;
                }
                catch
                {
                }
                retries++;
            }
            throw new InvalidOperationException("Communication failure");
           
        }

        // Executes a command and returns a reply from the serial port
        public byte[] ExecuteCommand(byte[] Message,byte Count)
        {
            // Locking the instance stops concurrent callers on this object from interleaving their
            // discard, write and read steps.
            lock (this)
            {
                ValidatePort();
                // Unread input is dropped first so that the reply read next answers this request
                // rather than being a late reply to an earlier one.
                port.DiscardInBuffer();
                WriteCommand(Message,Count);
                Thread.Sleep(3);
                // The read starts after this 3 ms pause plus the 4 ms pause in AskAndReadReply.
                return (AskAndReadReply());
            }
        }

        // Executes a command using bytecodes, parameters and respective type, returns a reply in the form of a byte array
        public byte[] ExecuteCommand(byte command, byte axis, double[] pars,byte[] parTypes)
        {

            // A null port returns null without trying to open one. Typed commands therefore fail
            // quietly until FindSerialPort or ReopenPort has created a port.
            if (port == null) return null;
            // The 50-byte frame holds the command byte plus the longest parameter list of the
            // table: "assign" with seven I16/F32 pairs needs 1 + 7*6 = 43 bytes.
            byte[] serialcom = new byte[50];
            /* Prepare the command */
            serialcom[0] = command;
            // parind is the next write offset and ends as the frame length. For example, Assign
            // with {5, 1.5} writes the command byte, two bytes for 5 and four for 1.5f, so parind
            // ends at 7.
            int parind = 1;
            if (pars != null)
            {
                for (int i = 0; i < pars.Length; i++)
                {
                    // A parameter list longer than its type array throws. A shorter list is fine,
                    // and the extra types are ignored.
                    if (parTypes == null || i >= parTypes.Length) throw new InvalidOperationException("More parameters than required");
                    // Parameters are cast, so fractions are dropped: 2.7 sent as PT_I8 becomes 2.
                    if (parTypes[i] == PT_I8) { serialcom[parind++] = (byte)pars[i]; }
                    else
                        if (parTypes[i] == PT_I16) { Array.Copy(BitConverter.GetBytes((Int16)pars[i]), 0, serialcom, parind, 2); parind += 2; }
                        else
                            if (parTypes[i] == PT_I32) { Array.Copy(BitConverter.GetBytes((Int32)pars[i]), 0, serialcom, parind, 4); parind += 4; }
                            else
                                if (parTypes[i] == PT_F32) { Array.Copy(BitConverter.GetBytes((float)pars[i]), 0, serialcom, parind, 4); parind += 4; }
                }
            }
            // The timeout and cursor are saved so that the finally block restores them even when
            // the exchange throws.
            int timeout = port.ReadTimeout;
            Cursor cc = Cursor.Current;
            // Rows with a table Timeout (5000 ms for save, restore, eraseflash, writeflash and
            // resave) get that longer read timeout and a wait cursor for this exchange only.
            if (command < ComTable.Length && ComTable[command].Timeout != 0)
            {
                port.ReadTimeout = ComTable[command].Timeout;

                    Cursor.Current = Cursors.WaitCursor;
            }
            try
            {
                return (ExecuteCommand(serialcom, (byte)parind));
            }
            finally
            {
                port.ReadTimeout = timeout;
                Cursor.Current = cc;
            }
        }

        // Returns the controller version, the unique serial identifier and the application
        public byte[] ControllerVersion(ref byte[] Version, ref UInt32 Serial, ref byte[] Application)
        {
            /*execute command*/
            byte[] serialcom = new byte[1] {(byte)Command.Info};
            byte[] reply = ExecuteCommand(serialcom, 1);
            // A reply shorter than 12 bytes throws. The status byte is not checked here, and
            // exceptions reach the caller.
            if (reply.Length < 12) throw new InvalidOperationException("Operation failed");
            Serial = 0;
            // Version receives reply bytes 2 to 5 and must hold at least 4 entries. Serial is
            // built from byte 9 down to byte 6, so byte 6 is least significant: bytes 01 02 03 04
            // at 6 to 9 give 0x04030201.
            for (int i = 0; i <= 3; i++)
            {
                Version[i] = reply[2 + i];
                Serial = (Serial << 8) + reply[9 - i];
            }
            // Application must hold at least 2 entries.
            Application[0] = reply[10];
            Application[1] = reply[11];
            return(reply);
        }


        // Execute a command, giving bytecodes, axis number, parameters, type of parameters
        public byte[] ExecuteCommand(byte command, byte axis, double[] parameters, bool DisplayErrorMessages)
        {
            try
            {
                // Unknown bytecodes and "invalid" rows take row 0's types (ten F32) for encoding
                // only; the original command byte is still sent.
                byte cmd = command < ComTable.Length && ComTable[command].ComTxt != "invalid" ? command : (byte)0;
                byte[] reply = ExecuteCommand(command, axis, parameters, ComTable[cmd].ParamType);
                if (reply == null) return (null);
                // A status of 2 at byte 1 counts as failure. A reply shorter than 2 bytes throws
                // here, and both cases end in the catch below.
                if (reply[1] == 2) throw new InvalidOperationException("Command execution failed");
                return (reply);
            }
            catch (Exception x)
            {
                // Every exception becomes a null result. A message box appears only when requested
                // and only on a foreground thread.
                if (DisplayErrorMessages && !Thread.CurrentThread.IsBackground)
                    MessageBox.Show(x.Message, "Error",MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return (null);
            }
        }

        // Executes a command with a single parameter
        public byte[] ExecuteCommand(byte command, byte axis, double parameter, bool DisplayErrorMessages)
        {
            // The value is wrapped in a one-element array, so it is encoded with the first
            // parameter type of the command's table row.
            return (ExecuteCommand(command, axis, new double[] { parameter }, DisplayErrorMessages));
        }


       
        // Reads a controller variable
        public float ReadVar(Int16 VarId)
        {
            // The Report row's first type is I16, so VarId goes as two bytes. The value is read as
            // a float from reply bytes 2 to 5.
            byte[] reply = ExecuteCommand((byte)Command.Report, 0, new double[] { VarId }, false);
            if (reply == null) throw new InvalidOperationException("Operation failed");
            if (reply.Length < 6) throw new InvalidOperationException("Operation failed");
            return (BitConverter.ToSingle(reply, 2));
        }

        // Enumeration type to determine whether to display error messages or not,
        // when dealing with communication
        public enum ErrorOption : int {DisplayMessage = 0,NoMessage = 1}

        // Reads a number of controller variables
        public void ReadVars(Int16[] VarId,ref float[] Vals,int Ind,int Count, ErrorOption Mess)
        {
            try
            {
                // Vals shares indexing with VarId: entries Ind to Ind+Count-1 of both arrays are
                // used, so Vals must be at least that long.
                int remain = Count;
                int n;
                byte[] message = new byte[50];
                message[0] = (byte)Command.Report;
                // For example, Count 25 gives chunks of 10, 10 and 5: requests of 21, 21 and 11
                // bytes, with replies needing at least 42, 42 and 22 bytes.
                for (int iVarId = Ind; remain > 0; iVarId += n, remain -= n)
                {
                    n = remain < VARREAD_CHUNK ? remain : VARREAD_CHUNK;
                    // BlockCopy offsets are in bytes, so each Int16 id starts at iVarId*2 and each
                    // float at 4*iVarId.
                    Buffer.BlockCopy(VarId, iVarId * 2, message, 1, n * 2);
                    // Raw frames skip the status check that the typed ExecuteCommand makes; only
                    // the reply length is tested.
                    byte[] reply = ExecuteCommand(message, (byte)(2*n+1));
                    if(reply.Length < 2+4*n) throw new InvalidOperationException("Cannot read variables");
                    Buffer.BlockCopy(reply, 2, Vals, 4* iVarId, 4 * n);
                }
            }
            catch (Exception x) 
            {
                if (!Thread.CurrentThread.IsBackground && Mess == ErrorOption.DisplayMessage)
                    MessageBox.Show(x.Message, "Error",MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // On failure, all Count entries from Ind become NaN, including values already read
                // by earlier chunks.
                for (int i = 0; i < Count; i++) Vals[Ind + i] = float.NaN;
            }
        }
        public void ReadVars(Int16[] VarId, ref float[] Vals, ErrorOption Mess)
        {
            // Covers the whole id array, so Vals must be at least VarId.Length long.
            ReadVars(VarId,ref Vals,0, VarId.Length,Mess);
        }

        // Reads a number of controller variables, as an array
        public float[] ReadVars(Int16[] VarId, int Ind, int Count, ErrorOption Mess)
        {
            try
            {
                int remain = Count;
                int n;
                // The result has Count entries indexed from 0, so the value for VarId[Ind] lands
                // in Vals[0].
                float[] Vals = new float[remain];
                byte[] message = new byte[50];
                message[0] = (byte)Command.Report;
                for (int iVarId = Ind; remain > 0; iVarId += n, remain -= n)
                {
                    n = remain < VARREAD_CHUNK ? remain : VARREAD_CHUNK;
                    Buffer.BlockCopy(VarId, iVarId * 2, message, 1, n * 2);
                    byte[] reply = ExecuteCommand(message, (byte)(2 * n + 1));
                    if (reply.Length < 2 + 4 * n) throw new InvalidOperationException("Cannot read variables");
                    Buffer.BlockCopy(reply, 2, Vals, 4 * (iVarId - Ind), 4 * n);
                }
                return (Vals);
            }
            catch (Exception x) 
            {
                if (!Thread.CurrentThread.IsBackground && Mess == ErrorOption.DisplayMessage)
                    MessageBox.Show(x.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Any failure returns null, and values read by earlier chunks are dropped.
                return (null);
            }
        }
        public float[] ReadVars(Int16[] VarId)
        {
            return (ReadVars(VarId, 0, VarId.Length, ErrorOption.DisplayMessage));
        }
        public float[] ReadVars(Int16[] VarId, ErrorOption Mess)
        {
            return (ReadVars(VarId, 0, VarId.Length, Mess));
        }
        // Writes a variable
        public void WriteVar(Int16 VarId,float Val)
        {
            // The Assign row's types are I16 then F32, so this sends a 7-byte frame. Errors are
            // shown in a message box, and the reply is discarded.
            ExecuteCommand((byte)Command.Assign, 0,new double[]{VarId,Val} , true);
        }

        // Writes a number of variables at once
        public void WriteVars(Int16[] VarId,int iId, float[] Vals,int iVals,int Count)
        {
            try
            {
                // Unlike ReadVars, ids and values have separate start indices, iId and iVals.
                int remain = Count;
                int n;
                byte[] message = new byte[50];
                message[0] = (byte)Command.Assign;
                // iVarId and iVal advance only in the inner loop, so their positions carry across
                // chunks.
                for (int iVarId = iId, iVal = iVals; remain > 0; remain -= n)
                {
                    n = remain < VARWRITE_CHUNK ? remain : VARWRITE_CHUNK;
                    // j steps by 6, with the id at j and the value at j+2. For example, Count 10
                    // gives chunks of 7 and 3 pairs and frames of 43 and 19 bytes.
                    for (int i = 0, j = 1; i < n; iVarId += 1, iVal += 1, i += 1, j += 6)
                    {
                        Buffer.BlockCopy(VarId, iVarId * 2, message, j + 0, 2);
                        Buffer.BlockCopy(Vals, iVal * 4, message, j + 2, 4);
                    }
                    // Replies are not inspected; only exceptions count as failures.
                    ExecuteCommand(message, (byte)(6 * n + 1));
                }
            }
            catch (Exception x)
            {
                // A failure stops the remaining chunks, but chunks already sent stay written. The
                // message is shown on any foreground thread, with no ErrorOption.
                if (!Thread.CurrentThread.IsBackground)
                    MessageBox.Show(x.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
        public void WriteVars(Int16[] VarId, float[] Vals)
        {
            WriteVars(VarId,0, Vals,0, VarId.Length);
        }

        // Writes the program on the controller's flash
        public void WriteProgram(byte[] Prog)
        {
            // Exceptions from any chunk propagate to the caller, and chunks sent before the
            // failure remain on the controller.
            int remain = Prog.Length;
            byte iChunk = 0;
            for (byte n = 0; remain > 0; iChunk++, remain -= n)
            {
                n = remain > PROG_CHUNK ? PROG_CHUNK : (byte)remain;
                // n is set before the call and subtracted after each pass, so the offset for chunk
                // k is k*40.
                WriteProgram(Prog, iChunk, iChunk * PROG_CHUNK, n);
            }
          }
        private void WriteProgram(byte[] Prog,byte Chunk,int Offset,byte Count)
        {
            // The frame holds the command, the chunk index and up to 40 data bytes, so its length
            // is Count+2.
            byte[] message = new byte[2+Count];
            message[0] = (byte)Command.WriteProgram;
            message[1] = Chunk;
            Buffer.BlockCopy(Prog, Offset, message, 2, Count);
            ExecuteCommand(message, (byte)(Count+2));
        }

        // Reads the program from the controller's flash
        public byte[] ReadProgram()
        {
            try
            {
                // ValidateProgram is sent first. A null result (no port, failure or status 2)
                // returns null before any reading.
                if (ExecuteCommand((byte)Command.ValidateProgram, 0, null, false) == null)
                    return (null);
                byte[] chunk = new byte[PROG_CHUNK];
                ReadProgram(ref chunk, 0, 0, PROG_CHUNK);
                // The total length is a 16-bit value at byte 16 of chunk 0, which is why chunk 0
                // is read in full into a separate buffer first.
                int progLength = BitConverter.ToInt16(chunk, 16);
                // number of chunks to download
                byte[] prog = new byte[progLength];
                // For example, with 100 bytes, 40 are copied from chunk 0, then chunk 1 fills
                // offsets 40 to 79 and chunk 2 fills 20 bytes from offset 80.
                byte Count = progLength > PROG_CHUNK ? PROG_CHUNK : (byte)progLength;
                Buffer.BlockCopy(chunk, 0, prog, 0, Count);
                progLength -= Count;
                byte iChunk;
                for (iChunk = 1; progLength > 0; iChunk++, progLength -= Count)
                {
                    Count = progLength > PROG_CHUNK ? PROG_CHUNK : (byte)progLength;
                    ReadProgram(ref  prog, iChunk, iChunk * PROG_CHUNK, Count);
                }
                return (prog);
            }
            catch (Exception)
            {
                // Any failure returns null, including a negative length or a reply shorter than
                // two bytes.
                return (null);
            }
        }
        private void ReadProgram(ref byte[] Prog, byte nChunk, int Offset, byte Count)
        {
            byte[] message ={ (byte)Command.ReadProgram, nChunk };
            byte[] reply = ExecuteCommand(message, 2);
            // Data after the two leading reply bytes is limited to Count. Shorter data leaves the
            // rest of that range in Prog unchanged.
            int dataLength = reply.Length - 2;
            if (dataLength > Count) dataLength = Count;
            Buffer.BlockCopy(reply, 2, Prog, Offset, dataLength);
        }

        // Restores controller parameters
        public byte[] RestoreFromFlash()
        {
            // The restore row's two types are zero, which is PT_I8, so I2cAddr and 'Y' each go as
            // one byte. The row's 5000 ms timeout applies.
            return (ExecuteCommand((byte)Command.RestoreFlash, 0, new double[] { I2cAddr, (byte)'Y' }, true));

        } 

        // Commands controller flash erasing
        public byte[] EraseFlash(byte FlashArea)
        {
            // Sends I2cAddr, 'Y' and FlashArea as three single bytes, with the eraseflash row's
            // 5000 ms timeout.
            return (ExecuteCommand((byte)Command.EraseFlash, 0, new double[] { I2cAddr, (byte)'Y', FlashArea}, true));

        }

        // Commands controller flash programming
        public byte[] WriteFlash(byte FlashArea, byte[] Content)
        {
            byte[] reply = null;
            // Raw chunk frames skip the table timeout handling of the typed ExecuteCommand, so the
            // 5000 ms timeout of row 52 and the wait cursor are set here for the whole sequence.
            int timeout = port.ReadTimeout;
            Cursor cc = Cursor.Current;
            if (ComTable[(int)Command.WriteFlash].Timeout != 0)
            {
                port.ReadTimeout = ComTable[(int)Command.WriteFlash].Timeout;

                Cursor.Current = Cursors.WaitCursor;
            }
            try
            {
                int remain = Content.Length;
                byte iChunk = 0;
                byte Count = 0;
                // The chunk index is a byte. For example, 100 bytes go as chunks 0, 1 and 2 of 40,
                // 40 and 20.
                for (; remain > 0; iChunk++, remain -= Count)
                {
                    Count = remain > FLASH_CHUNK ? FLASH_CHUNK : (byte)remain;
                    reply = WriteFlash(FlashArea, iChunk, Content, iChunk * FLASH_CHUNK, Count);
                }
            }
            catch (Exception x)
            {
                reply = null;
                Cursor.Current = cc;
                if (!Thread.CurrentThread.IsBackground)
                    MessageBox.Show(x.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            // The timeout and cursor are put back after a failure as well, since the catch does
            // not rethrow. The last chunk's reply is returned, or null if any chunk fails.
            port.ReadTimeout = timeout;
            Cursor.Current = cc;
            return (reply);
        }
        public byte[] WriteFlash(byte FlashArea, byte Chunk, byte[] Content, int Offset, byte Count)
        {
            // The frame is command, I2cAddr, 'Y', area, chunk index, then data: Count+5 bytes, at
            // most 45.
            byte[] message = new byte[5+Count];
            message[0] = (byte)Command.WriteFlash;
            message[1] = I2cAddr;
            message[2] = (byte)'Y';
            message[3] = FlashArea;
            message[4] = Chunk;
            Buffer.BlockCopy(Content, Offset, message, 5, Count);
            return(ExecuteCommand(message, (byte)(Count+5)));
        }
        public byte[] ReadFlash(byte FlashArea)
        {
            try
            {
                byte[] chunk = new byte[FLASH_CHUNK];
                ReadFlash(FlashArea, 0, ref chunk, 0, FLASH_CHUNK);
                // The content length is a UInt16 at byte 6 of chunk 0. Lengths above 8192 return
                // null; 8192 bytes need 205 chunks, so the highest index, 204, fits in the chunk
                // byte.
                UInt16 contentLength = BitConverter.ToUInt16(chunk, 6);
                if (contentLength > 8192) return (null);
                byte[] content = new byte[contentLength];
                byte Count = contentLength > FLASH_CHUNK ? FLASH_CHUNK : (byte)contentLength;
                Buffer.BlockCopy(chunk, 0, content, 0, Count);
                // A length of 0 skips the loop and returns an empty array.
                contentLength -= Count;
                byte iChunk;
                for (iChunk = 1; contentLength > 0; iChunk++, contentLength -= Count)
                {
                    Count = contentLength > FLASH_CHUNK ? FLASH_CHUNK : (byte)contentLength;
                    ReadFlash(FlashArea, iChunk, ref  content, iChunk * FLASH_CHUNK, Count);
                }
                return (content);
            }
            catch (Exception x)
            {
                  // A message is shown on foreground threads, and then null is returned.
                  if (!Thread.CurrentThread.IsBackground)
                    MessageBox.Show(x.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                 return (null);
            }
        }
        public void ReadFlash(byte FlashArea, byte nChunk, ref byte[] Content, int Offset, byte Count)
        {
            byte[] message ={ (byte)Command.ReadFlash, FlashArea, nChunk };
            byte[] reply = ExecuteCommand(message, 3);
            // As in the program read, data after two bytes is limited to Count, and a shorter
            // reply leaves the rest unchanged.
            int contentLength = reply.Length - 2;
            if (contentLength > Count) contentLength = Count;
            Buffer.BlockCopy(reply, 2, Content, Offset, contentLength);
        }
        public byte[] ReadFlashChunk(byte FlashArea, byte nChunk)
        {
            byte[] message ={ (byte)Command.ReadFlash, FlashArea, nChunk };
            byte[] reply = ExecuteCommand(message, 3);
            // Unlike ReadFlash, this returns the whole payload after the two leading bytes with no
            // length limit. A reply shorter than two bytes throws on the negative size.
            byte[] content = new byte[reply.Length-2];
            Buffer.BlockCopy(reply, 2, content, 0, content.Length);
            return (content);
        }

        // Validate the flash content and copy to controller's variables space
        public byte[] ValidateFlash(byte FlashArea)
        {
            // The validate row's single type is zero, which is PT_I8, so FlashArea is sent as one
            // byte.
            return (ExecuteCommand((byte)Command.ValidateFlash, 0, new double[] {FlashArea}, true));

        } 
    }
}
