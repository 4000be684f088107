/*
 * Compiles a line-based motion-control script into a byte image of stack-machine code, and lists
 * the script's variables for callers. Compile resets the parser state, then Compile1 reads one
 * statement after another. IF, FOR and WHILE call Compile1 again for their bodies; it returns when
 * it meets ELSE or END and leaves that word in LexId. Expressions descend through four precedence
 * levels to Term, and each level emits its operands before its operator. Code bytes go to Code,
 * float constants to Const and branch targets to the parallel Labels and Jumps lists; Compile
 * packs them behind a 32-byte header sealed with an Adler-32 checksum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace XCD_NanoCommander
{
    /// <summary>
    /// All parser state lives in static fields shared by the parsing methods, so compilations
    /// cannot overlap; Compile clears the buffers and positions before each run.
    /// </summary>
    static class Compiler
    {
        /// <summary>
        /// Written into element 12 of the header table, which lands at byte 28 of the image.
        /// </summary>
        const int CompilerVersion = 1;

        public enum AddressType
        {
            Stack = 0,
            StandardFunc = 0x10,
            ImmSigned = 0x10,       // for push
            ImmUnsigned = 0x20,     // for push
            Var32 = 0x30,           // for push/pop
            Var16 = 0x50            // for push/pop
        }

        /// <summary>
        /// An entry's index is the id of that system variable, because FindVar returns
        /// Array.IndexOf on this array directly. The order must therefore match Vars from POS to
        /// AIN15, and VarsTag entry for entry. It holds 67 names.
        /// </summary>
        public static string[] varNames = new string[]
        {
            "POS", "VEL","ACC","DEC","KDEC","TPOS","RPOS","RVEL","RACC","FPOS","FVEL","FACC",     // 0 - 11
            "PE","KP","KV","KI","LI",                                                             // 12 - 16
            "BQA1","BQA2","BQB0","BQB1","BQB2",                                                   // 17 - 21 
            "ENR",                                                                                // 22
            "MFREQ","SPRD","DMODE",                                                               // 23 - 25
            "MFREQ1","PWMZERO","PWMMIN","PWMMAX",                                                 // 26 - 29
            "AIN0","AIN1","AIN2","AIN3","AOUT0","AOUT1","AOUT2","AOUT3",                          // 30 - 37
            "TIME",                                                                               // 38
            "DOL","DZMIN","DZMAX","ZFF","FRP","FRN","DOUT","SCO","SLP","SLN","PEL","TEL","MTL",   // 39 - 51
            "POSI","DOFFS","PPW", "AIN4", "AIN5", "AIN6", "AIN7", "AIN8", "AIN9", "AIN10",        // 52 - 61
            "AIN11", "AIN12", "AIN13", "AIN14", "AIN15"                                           // 62 - 66
        };

        /// <summary>
        /// Ids from FindVar fall in three ranges: 0 to 66 for system variables, 1000 to 1019 for V0
        /// to V19, and 2000 to 2012 for flags. FindVar never yields the ids from 900 to 991,
        /// because it searches only varNames, flagNames and V-names.
        /// </summary>
        public enum Vars: short
        {
            /// <summary>
            /// Equals the -1 that Array.IndexOf returns on a miss, so the cast at the end of
            /// FindVar gives Unknown for an unknown name.
            /// </summary>
            Unknown = -1,
            POS = 0, VEL, ACC, DEC, KDEC, TPOS, RPOS, RVEL, RACC, FPOS, FVEL, FACC,
            PE, KP, KV, KI, LI,
            BQA1, BQA2, BQB0, BQB1, BQB2,
            ENR,
            MFREQ, SPRD, DMODE,
            MFREQ1, PWMZERO, PWMMIN, PWMMAX,
            AIN0, AIN1, AIN2, AIN3, AOUT0, AOUT1, AOUT2, AOUT3,
            TIME,
            DOL, DZMIN, DZMAX, ZFF, FRP, FRN, DOUT, SCO, SLP, SLN, PEL, TEL, MTL,
            POSI, DOFFS, PPW, AIN4, AIN5, AIN6, AIN7, AIN8, AIN9, AIN10,
            AIN11, AIN12, AIN13, AIN14, AIN15,
            /// <summary>
            /// Equals varNames.Length.
            /// </summary>
            nSystemVars = 67,

            Status = 900,
            ProgStatus = 901,
            SafetyDisable = 902,
            SafetyInvert = 903,
            SafetyStatus = 904,
            IoDirection = 905,
            HoldBlackout = 906,
            PwmLimit = 907,
            Shutter1Ctrl = 920,
            Shutter1State = 921,
            Shutter1Result = 922,
            Shutter1TsPos = 923,
            Shutter1LsLevel = 924,
            Shutter2Ctrl = 930,
            Shutter2State = 931,
            Shutter2Result = 932,
            Shutter2TsPos = 933,
            Shutter2LsLevel = 934,
            ProgSum = 950,
            ProgLength = 951,
            UartAddr = 990,
            I2cAddr = 991,
            /// <summary>
            /// Base of the user variables: Vn has id 1000 + n, and the push and pop opcodes carry
            /// only n.
            /// </summary>
            UserVars = 1000,
            /// <summary>
            /// FindVar accepts V0 to V19 and nothing above.
            /// </summary>
            nUserVars = 20,
            /// <summary>
            /// Flags and IO_0 share 2000, so the base is also the first flag; flag opcodes carry
            /// the id minus this base.
            /// </summary>
            Flags = 2000,
            IO_0 = 2000,
            IO_1 = 2001,
            IO_2 = 2002,
            IO_3 = 2003,
            IO_4 = 2004,
            IO_5 = 2005,
            IO_6 = 2006,
            IO_7 = 2007,
            S_QUEUE = 2008,
            S_MOVE = 2009,
            S_BUSY = 2010,
            S_IND = 2011,
            S_HOME = 2012,
            AfterTheLastFlag = 2013,
            /// <summary>
            /// Evaluates to 13, the length of flagNames and of FlagsTag.
            /// </summary>
            nFlags = (AfterTheLastFlag - Flags)
        }

        /// <summary>
        /// Index k maps to flag id Flags + k, in the order IO_0 to S_HOME.
        /// </summary>
        public static string[] flagNames = new string[]
        {
                "IO_0", "IO_1", "IO_2", "IO_3", "IO_4", "IO_5", "IO_6",
                "IO_7", "S_QUEUE", "S_MOVE", "S_BUSY", "S_IND", "S_HOME"
        };

        // variables tags
        public const ushort VT_SYSTEM       = 0x0001;
        /// <summary>
        /// The tables never store VT_SYSTEM, VT_USER or VT_FLAG; GetVarTag adds the right one from
        /// the id range, and Assignment chooses PopVar, PopUserVar or PopFlag by it.
        /// </summary>
        public const ushort VT_USER         = 0x0002;
        public const ushort VT_FLAG         = 0x0004;
        /// <summary>
        /// Blocks plain assignment. VT_SET is what the SET statement requires, so a variable tagged
        /// with both can be changed only through SET.
        /// </summary>
        public const ushort VT_READONLY     = 0x0010;
        public const ushort VT_SET          = 0x0020;
        /// <summary>
        /// VT_FLASH and VT_POS change nothing in compilation; they matter only when a caller passes
        /// them in the Filter of GetVarList.
        /// </summary>
        public const ushort VT_FLASH        = 0x0040;
        public const ushort VT_POS          = 0x0100;

        /// <summary>
        /// One tag per varNames index. Example: TPOS (5) is VT_POS | VT_READONLY, so "TPOS = 1"
        /// fails as read-only. FPOS (9) carries VT_SET | VT_READONLY, so "SET FPOS = 0" compiles
        /// but "FPOS = 0" does not.
        /// </summary>
        static ushort[] VarsTag = new ushort[]
        {
                VT_POS, VT_FLASH, VT_FLASH, VT_FLASH, VT_FLASH,                                         // 0 - 4
                VT_POS | VT_READONLY, VT_POS | VT_READONLY, VT_READONLY, VT_READONLY,                    // 5 - 8
                VT_POS | VT_SET | VT_READONLY, VT_READONLY, VT_READONLY,                                // 9 - 11
                VT_POS | VT_READONLY, VT_FLASH, VT_FLASH, VT_FLASH, VT_FLASH,                           // 12 - 16
                VT_FLASH, VT_FLASH, VT_FLASH, VT_FLASH, VT_FLASH,                                       // 17 - 21
                VT_FLASH,                                                                               // 22
                VT_READONLY, VT_READONLY, VT_READONLY,                                                  // 23 - 25
                VT_READONLY, VT_READONLY, VT_READONLY, VT_READONLY,                                     // 26 - 29
                // analog input/output
                VT_READONLY, VT_READONLY, VT_READONLY, VT_READONLY, 0, 0, 0, 0,                         // 30 - 37
                VT_SET | VT_READONLY,                                                                   // 38
                VT_FLASH, VT_POS | VT_FLASH, VT_POS | VT_FLASH, VT_POS | VT_FLASH, VT_FLASH, VT_FLASH,  // 39 - 44
                VT_READONLY, VT_READONLY, VT_POS | VT_FLASH, VT_POS | VT_FLASH, VT_POS | VT_FLASH,      // 45 - 49
                VT_FLASH, VT_FLASH,                                                                     // 50 - 51
                VT_POS | VT_READONLY, VT_FLASH, VT_FLASH,                                               // 52 - 54
                VT_READONLY, VT_READONLY, VT_READONLY, VT_READONLY, VT_READONLY, VT_READONLY,           // 55 - 60
                VT_READONLY, VT_READONLY, VT_READONLY, VT_READONLY, VT_READONLY, VT_READONLY            // 61 - 66
        };

        /// <summary>
        /// One tag per flagNames index. The eight IO flags and S_HOME take plain assignment;
        /// S_QUEUE, S_MOVE and S_BUSY accept neither assignment nor SET; S_IND accepts only SET.
        /// </summary>
        static ushort[] FlagsTag = new ushort[]
        {
                0, 0, 0, 0, 0, 0, 0, 0,                                     // IO flags
                VT_READONLY, VT_READONLY, VT_READONLY, VT_SET | VT_READONLY, 0 // status flags
        };

        // commands table
        public struct ComDesc
        {
            public string Name;
            /// <summary>
            /// Command does not read this field and uses the table index instead; in ComTable each
            /// Id equals its index.
            /// </summary>
            public short Id;
            /// <summary>
            /// Count of values pushed before Call; missing optional arguments are filled with NaN.
            /// </summary>
            public short nArgs;
            /// <summary>
            /// Leaving out an argument at an index below this count makes Command raise "Missed
            /// argument(s)".
            /// </summary>
            public short nMandatoryArgs; // number of mandatory arguments

            public ComDesc(string aName, short aId, short anArgs, short anMandatoryArgs)
            {
                Name = aName;
                Id = aId;
                nArgs = anArgs;
                nMandatoryArgs = anMandatoryArgs;
            }
        };

        // opcodes
        public enum IMC: byte
        {
            /* Commands for manipulating with the stack */
            PushVar = 1, // Push value of system or user variable (u16 Var)
            PushUserVar = 2, // Push value of user variable (u16 Var)
            PushFlag = 3, // Push value of I/O flag (u16 Flag)
            PushConst = 4, // Push floating point immediate data (u8 ConstNo)
            PushImmSigned = 5, // Push signed integer immediate data (s8 Data)
            PushImmUnsigned = 6, // Push unsigned integer immediate data (u8 Data)
            PopVar = 7, // Pop stack to system or user variable (u16 Var)
            PopUserVar = 8, // Pop stack to user variable (u16 Var)
            PopFlag = 9, // Pop stack to I/O flag (u16 Flag)
            Pop = 10, // Discard value from the top of the stack
            StVar = 11, // Take value from the top of the stack and write it to system or user variable (u16 Var)
            StUserVar = 12, // Take value from the top of the stack and write it to user variable (u16 Var)
            IncUserVar = 13, // Increment user variable (u16 Var)
            SetVar = 14, // Take value from the top of the stack and perform logic SET of system or user variable (u16 Var)
            SetFlag = 15, // Take value from the top of the stack and perform logic SET of I/O flag (u16 Var)

            /// <summary>
            /// Operator opcodes work on the stack. The expression parsers push both operands first
            /// and emit the operator after them, so the code is in postfix order.
            /// </summary>
            OpInv = 20,
            OpNot = 21,
            OpMinus = 22,
            OpPlus = 23,
            OpAnd = 40,
            OpOr = 41,
            OpXor = 42,
            OpEqu = 50,
            OpNequ = 51,
            OpLess = 52,
            OpMore = 53,
            OpLessEqu = 54,
            OpMoreEqu = 55,
            OpAdd = 60,
            OpAdd1 = 61,
            OpSub = 62,
            OpMul = 70,
            OpDiv = 71,

            /* Control commands */
            Call = 0x64, // Call standard function (u8 FuncNo, u8 RetArgs)
            /// <summary>
            /// The label operand of these control opcodes is an index into the jump table, not a
            /// code offset; the table holds each label's offset within the code block.
            /// </summary>
            Branch = 0x65, // Branch to given label (u8 Label)
            CBranch = 0x66, // Conditional branch to given label (u8 Label)
            ICBranch = 0x67, // Inverse conditional branch to given label (u8 Label)
            For = 0x68, // Mark the beginning of 'for' loop
            ForTo = 0x69, // End of loop initial part. Branch to the end of loop (u8 Label)
            ForStep = 0x6A, // Increment user variable and branch to the beginning of loop (u16 Var, u8 Label)
            ForEnd = 0x6B, // End of loop body
            If = 0x6C, // Start of if-then-else (u8 Label)
            IfElse = 0x6D, // Mark the beginning of else part (u8 Label)
            IfEnd = 0x6E, // Mark the end of if-then-else 
            While = 0x6F, // Mark the beginning of while loop (u8 Label)
            WhileEnd = 0x70, // While loop continuation point (u8 Label)

            /* Etc. */
            Skip = 0x71, // Skip byte (u8 Count)
            /// <summary>
            /// LineNumber adds the high part of the line number to this value, so the opcodes 0xF0
            /// to 0xFF carry line markers and the next byte holds the low 8 bits.
            /// </summary>
            Line0 = 0xF0 // Identifier + 2 bytes - debug info
        }

        /// <summary>
        /// FindCom gives control words 1000 plus their ControlWords index, which keeps them apart
        /// from the command indexes 0 to 15 in LexId.
        /// </summary>
        public const short IF_ID = 1000;
        public const short ELSE_ID = IF_ID + 1;
        public const short END_ID = IF_ID + 2;
        public const short FOR_ID = IF_ID + 3;
        public const short TO_ID = IF_ID + 4;
        public const short STEP_ID = IF_ID + 5;
        public const short WHILE_ID = IF_ID + 6;
        public const short SET_ID = IF_ID + 7;

        /// <summary>
        /// A command's index here is the LexId that FindCom returns, the ComTable row that Command
        /// reads, and the function number emitted after Call. Both tables list the same 16 names in
        /// the same order.
        /// </summary>
        public static string[] Commands = new string[]
        {
                "moveto", "move", "home", "delay", "setposition", "openloop", "velocityloop","nmove", "nhome",
                "kill", "enable", "disable", "config", "log", "pause", "ppi"
        };

        /// <summary>
        /// The order must match IF_ID to SET_ID. Matching is case-sensitive, as it is for commands.
        /// </summary>
        public static string[] ControlWords = new string[] { "if", "else", "end", "for", "to", "step", "while", "set" };

        /// <summary>
        /// Example: home takes up to 4 values and needs 1, so "home 5" pushes 5 and three NaN
        /// constants. config needs 2 of its 8 values, and log needs 1 of 11.
        /// </summary>
        public static ComDesc[] ComTable = new ComDesc[]
        {
                new ComDesc("moveto", 0, 1, 1), new ComDesc("move", 1, 1, 1), new ComDesc("home", 2, 4, 1), new ComDesc("delay", 3, 1, 1),
                new ComDesc("setposition", 4, 1, 1), new ComDesc("openloop", 5, 1, 1), new ComDesc("velocityloop", 6, 1, 1),
                new ComDesc("nmove", 7, 1, 1), new ComDesc("nhome", 8, 4, 1), new ComDesc("kill", 9, 0, 0),
                new ComDesc("enable", 10, 0, 0), new ComDesc("disable", 11, 0, 0), new ComDesc("config", 12, 8, 2),
                new ComDesc("log", 13, 11, 1), new ComDesc("pause", 14, 0, 0), new ComDesc("ppi", 15, 3, 0)
        };

        static string Prog;
        static int cS; //current string
        /// <summary>
        /// Every line up to this one already has a marker in Code; LineNumbers emits markers until
        /// it catches up with cS.
        /// </summary>
        static int cS1; //string of last line number added
        static int cP; //position of parser
        static int nP; //Prog length
        /// <summary>
        /// Last word read; Assignment and ForLoop look it up as a variable name.
        /// </summary>
        static string Lex1;
        static int LexId; // -1 - unknown, 0..N-1 - ordinary command, 1000..1007 - control word
        static Vars AssignVar;

        public enum NumType: byte
        {
            NT_FLOAT = 0, NT_INT32 = 1, NT_FLAG
        }

        /// <summary>
        /// ForLoop swaps this list out while it compiles the STEP expression, so every emitter
        /// writes to whichever list is current.
        /// </summary>
        static List<byte> Code = new List<byte>();
        /// <summary>
        /// Float table; PushConst refers to an entry by a one-byte index.
        /// </summary>
        static List<float> Const = new List<float>();
        static List<string> Labels = new List<string>(); // list of label names
        /// <summary>
        /// Parallel to Labels: Jumps[k] is the offset in Code of label k, or -1 until the label is
        /// resolved.
        /// </summary>
        static List<short> Jumps = new List<short>(); // list od label positions
        /// <summary>
        /// Only grows, because Compile does not reset it, so each generated label name differs from
        /// every earlier one.
        /// </summary>
        static int AutoLabel = 0;

        /// <summary>
        /// Bits for the Options argument of GetVarList.
        /// </summary>
        public const int GVL_NONE = 1, GVL_USER = 2, GVL_FLAGS = 4, GVL_SORT = 0x1000;

        // compile NC code, return array of bytes
        public static byte[] Compile(string aProg)
        {
            Prog = aProg;
            cS = cP = 0;
            cS1 = -1;
            nP = Prog.Length;
            Code.Clear();
            Labels.Clear();
            Jumps.Clear();
            Const.Clear();
            LineNumber();

            Compile1();  // compile program
            // Compile1 only returns with LexId set to ELSE or END when it meets a top-level ELSE or
            // END with no IF, FOR or WHILE that owns it, the last word of the text included.
            if (LexId == END_ID || LexId == ELSE_ID) CompileError(LexId == ELSE_ID ? "Unexpected ELSE" : "Unexpected END");

            // Layout: a 32-byte header (the checksum, then 14 shorts), code at 32, the jump table
            // at the next even offset and the constants at the next multiple of 4. Example: 13
            // code bytes, 2 labels and 3 constants give i1 = 46, i2 = 52 and l = 64.
            int i0 = 32;
            int i1 = i0 + Code.Count;
            i1 = (i1 + 1) & ~1;
            int i2 = i1 + 2 * Jumps.Count;
            i2 = (i2 + 3) & ~3;
            int l = i2 + 4 * Const.Count;
            // Offsets and sizes are in bytes and stored as 16-bit values. The table is 28 bytes
            // long and fills bytes 4 to 31.
            short[] Tbl = new short[] {(short)i0, (short)Code.Count, (short)i1, (short)(2 * Jumps.Count), 
                                   (short)i2, (short)(4 * Const.Count), (short)l, (short)l, 0, 0, 0, 0, CompilerVersion, 0};
            byte[] C = new byte[l];

            // BlockCopy copies the shorts in the machine's own byte order.
            Buffer.BlockCopy(Tbl, 0, C, 4, 2 * Tbl.Length);
            Buffer.BlockCopy(Code.ToArray(), 0, C, i0, Code.Count);
            // Each 2-byte entry is a label's offset within the code block, not within the whole
            // image.
            Buffer.BlockCopy(Jumps.ToArray(), 0, C, i1, 2 * Jumps.Count);
            Buffer.BlockCopy(Const.ToArray(), 0, C, i2, 4 * Const.Count);
            // The checksum covers everything after its own 4 bytes, padding included, and is
            // stored at offset 0.
            uint CheckSum = Adler32(C, 4, l - 4);
            Buffer.BlockCopy(BitConverter.GetBytes(CheckSum), 0, C, 0, 4);
            return C;
        }

        /// <summary>
        /// Returns at the end of the text with LexId 0. It also returns at an ELSE or END word,
        /// with LexId set and the rest of that line unread, so the caller can check it.
        /// </summary>
        static void Compile1() // compile nested fragment
        {
            LexId = 0;
            while (cP < nP)
            {
                SkipWhites();
                // Blank and comment-only lines are consumed here; LineEnd also counts their
                // newlines.
                if (LineEnd()) continue;
                Lex1 = GetWord();
                // GetWord has already skipped the spaces after the word, so "V1 = 2" and "V1=2"
                // are both assignments. Any other statement starts with a command or a control
                // word.
                if (cP < nP && Prog[cP] == '=')
                {
                    Assignment(false);
                }
                else
                {
                    LexId = FindCom(Lex1);
                    if (LexId == IF_ID)
                    {
                        Condition();
                    }
                    else if (LexId == FOR_ID)
                    {
                        ForLoop();
                    }
                    else if (LexId == WHILE_ID)
                    {
                        WhileLoop();
                    }
                    else
                    {
                        // The block owner (Condition, ForLoop or WhileLoop) checks the word and
                        // its line end; at top level, Compile reports it.
                        if (LexId == END_ID || LexId == ELSE_ID) return;
                        if (LexId == SET_ID)
                        {
                            Lex1 = GetWord();
                            // SET must be followed by a variable name and '='.
                            if (cP >= nP || Prog[cP] != '=') CompileError("Illegal SET command");
                            Assignment(true);
                        }
                        else if (LexId >= 0) Command();
                        else CompileError("Illegal command"); // unknown command name
                    }
                    // Clears the END left by a nested block. Otherwise a script ending right after
                    // that block would return END_ID, which the caller would read as a stray END
                    // or as the end of its own block.
                    LexId = 0;
                }

                // After any statement, only spaces, a // comment or the line end may follow; for
                // IF, FOR and WHILE this checks the line of their END.
                if (!LineEnd()) CompileError("Extra characters in the end of line");
            }
        }

        /// <summary>
        /// Returns true at the end of the text, or at a run of newlines, which it consumes while
        /// counting each '\n' in cS, so "\r\n" counts once. Otherwise it emits markers for the
        /// lines passed since the last one and returns false. Example: with cS1 = 0 and two
        /// newlines crossed (cS = 2), markers 2 and 3 are emitted.
        /// </summary>
        static bool LineEnd()
        {
            if (cP >= nP) return true;
            if (Prog[cP] == '\n' || Prog[cP] == '\r')
            {
                do
                {
                    if (Prog[cP] == '\n')
                        cS++;
                    cP++;
                }
                while (cP < nP && (Prog[cP] == '\n' || Prog[cP] == '\r'));
                return true;
            }
            LineNumbers();
            return false;
        }

        /// <summary>
        /// Skips spaces and tabs, then a // comment up to but not past its line end, so LineEnd
        /// still sees the newline.
        /// </summary>
        static void SkipWhites()
        {
            while (cP < nP && (Prog[cP] == ' ' || Prog[cP] == '\t')) cP++;
            if (cP < nP - 1 && Prog[cP] == '/' && Prog[cP + 1] == '/')
            {
                while (cP < nP && Prog[cP] != '\n' && Prog[cP] != '\r') cP++;
            }
        }

        /// <summary>
        /// Reads letters, digits and '_', and returns an empty string if none is at cP. Trailing
        /// blanks and comments are skipped, so cP lands on the next token.
        /// </summary>
        static string GetWord()
        {
            int k = cP;
            while (cP < nP && (Char.IsLetterOrDigit(Prog[cP]) || Prog[cP] == '_')) cP++;
            string S = Prog.Substring(k, cP - k);
            SkipWhites();
            return S;
        }

        /// <summary>
        /// Accepts an optional sign; a decimal with fraction and exponent; "0x" hex, taken as an
        /// integer value; or "0#" hex, whose low 32 bits are reinterpreted as float bits. Example:
        /// 0x10 gives 16.0, while 0#3F800000 gives 1.0.
        /// </summary>
        static float GetNumber()
        {
            if (cP >= nP || (!Char.IsDigit(Prog[cP]) && Prog[cP] != '-' && Prog[cP] != '+'))
                CompileError("Number was expected");
            int k = cP;
            cP++;
            float F;
            if (cP < nP && Prog[k] == '0' && (Prog[cP] == 'x' || Prog[cP] == '#'))
            {
                char c = Prog[cP++];
                k = cP;
                if (cP >= nP || !IsHexDigit(Prog[cP])) CompileError("Number was expected");
                do
                    cP++;
                while (cP < nP && IsHexDigit(Prog[cP]));

                long[] L = new long[] { Convert.ToInt64(Prog.Substring(k, cP - k), 16) };

                if (c == 'x')
                    F = L[0];
                else
                {
                    float[] P = new float[1];
                    // Takes the first 4 bytes of the long, which are its low 32 bits on a
                    // little-endian machine.
                    Buffer.BlockCopy(L, 0, P, 0, 4);
                    F = P[0];
                }
            }
            else
            {
                while (cP < nP && Char.IsDigit(Prog[cP])) cP++;
                if (cP < nP && Prog[cP] == '.')
                {
                    cP++;
                    while (cP < nP && Char.IsDigit(Prog[cP])) cP++;
                }
                if (cP < nP && (Prog[cP] == 'e' || Prog[cP] == 'E'))
                {
                    cP++;
                    if (cP < nP && (Prog[cP] == '+' || Prog[cP] == '-')) cP++;
                    while (cP < nP && Char.IsDigit(Prog[cP])) cP++;
                }
                // The invariant culture makes '.' the decimal point whatever the user's locale.
                F = Convert.ToSingle(Prog.Substring(k, cP - k), CultureInfo.InvariantCulture);
            }

            SkipWhites();
            return F;
        }

        public static bool IsHexDigit(char C)
        {
            if (Char.IsDigit(C)) return true;
            if (C >= 'A' && C <= 'F') return true;
            if (C >= 'a' && C <= 'f') return true;

            return false;
        }

        /// <summary>
        /// Returns 0 to 15 for a command, 1000 to 1007 for a control word and -1 otherwise.
        /// Array.IndexOf compares strings exactly, so "IF" or "Move" is not recognised.
        /// </summary>
        static int FindCom(string S)
        {
            int k = Array.IndexOf(Commands, S);
            if (k >= 0) return k;

            k = Array.IndexOf(ControlWords, S);
            if (k >= 0) return k + IF_ID;

            return -1;
        }

        /// <summary>
        /// S must be non-empty. Tries "V" plus a number below 20 first, then the flag names (only
        /// if S contains '_'), then the system names; anything else gives -1, which is
        /// Vars.Unknown.
        /// </summary>
        static Vars FindVar(string S)
        {
            if (S[0] == 'V') // user variable
            {
                try
                {
                    // A non-numeric tail, as in "VEL", makes ToByte throw, and the empty catch
                    // lets the lookup fall through to the name tables. "V05" also parses, to V5.
                    byte id = Convert.ToByte(S.Substring(1));
                    if (id < (int)Vars.nUserVars) return Vars.UserVars + id;
                }
                catch { }
            }

            if (S.IndexOf('_') >= 0)
            {
                int k = Array.IndexOf(flagNames, S);
                // Every flag name contains '_' and no system name does, so this search is tried
                // only for words that could be flags.
                if (k >= 0) return Vars.Flags + (byte)k;
            }

            return (Vars)Array.IndexOf(varNames, S);
        }

        /// <summary>
        /// The id range decides the kind bit. Below 1000 it adds VT_SYSTEM to the VarsTag entry;
        /// below 2000 it returns VT_USER alone; otherwise it returns VT_FLAG plus the FlagsTag
        /// entry. Example: S_IND (2011) gives VT_FLAG | VT_SET | VT_READONLY. User variables never
        /// carry VT_SET.
        /// </summary>
        public static ushort GetVarTag(Vars V)
        {
            if (V < Vars.UserVars)
                return (ushort)(VT_SYSTEM | VarsTag[(int)V]);
            if (V < Vars.Flags)
                return VT_USER;
            return (ushort)(VT_FLAG | FlagsTag[V - Vars.Flags]);
        }

        /// <summary>
        /// Pushes exactly nArgs values in order, then emits Call with the command index. Example:
        /// for log (11 args), log "x=",POS emits the inline string, pushes POS and nine NaN
        /// constants, then emits Call 13 10 10.
        /// </summary>
        static void Command() // compile command call
        {
            int k = LexId;
            int N = ComTable[k].nArgs;
            int s = 0; // number of string parameters
            for (int i = 0; i < N; i++)
            {
                // A comma always starts the next argument, which also allows a comma before the
                // first one.
                if (cP < nP && Prog[cP] == ',')
                {
                    cP++;
                    Expression();
                    continue;
                }

                // Only the first argument may omit the comma, and only if something other than the
                // line end follows the command name.
                if (i == 0 && cP < nP && Prog[cP] != '\n' && Prog[cP] != '\r')
                {
                    if (Prog[cP] == '"')
                    {
                        // A quoted first argument is stored inline behind a Skip opcode, as a
                        // length byte followed by one byte per character. It is not counted among
                        // the pushed values.
                        string T = GetString();
                        if (T != null)
                        {
                            s++;
                            Code.Add((byte)IMC.Skip); Code.Add((byte)T.Length);
                            for (int j = 0; j < T.Length; j++) Code.Add((byte)T[j]);
                        }
                    }
                    else
                        Expression();
                    continue;
                }

                // A missing argument is an error if it is mandatory; otherwise NaN is pushed as a
                // placeholder, so the count stays at nArgs.
                if (i < ComTable[k].nMandatoryArgs)
                    CompileError("Missed argument(s)");
                else
                    PushConst(Single.NaN);
            }
            Code.Add((byte)IMC.Call);
            Code.Add((byte)k);
            Code.Add(10);
            // Number of values actually pushed: nArgs, less one if there is an inline string.
            Code.Add((byte)(N - s));
        }

        /// <summary>
        /// Called with cP on '=' and the target name in Lex1. Compiles the right side, which leaves
        /// one value on the stack, then emits a store chosen by the variable's kind. System ids are
        /// emitted as they are; user and flag ids are emitted relative to their base.
        /// </summary>
        static void Assignment(bool Set)
        {
            AssignVar = FindVar(Lex1);
            // Catches Vars.Unknown, the only negative id FindVar returns.
            if (AssignVar < 0) CompileError("Illegal command");
            ushort Tag = GetVarTag(AssignVar);
            if (Set)
            {
                if ((Tag & VT_SET) == 0)
                    CompileError("SET cannot be used with this variable");
            }
            else
            {
                if ((Tag & VT_READONLY) != 0)
                    CompileError("Assignment to read-only variable");
            }

            // Steps over the '='.
            cP++;
            Expression();

            if ((Tag & VT_SYSTEM) != 0)
            {
                Code.Add(Set? (byte)IMC.SetVar : (byte)IMC.PopVar);
                Code.Add((byte)AssignVar);
            }
            else if ((Tag & VT_USER) != 0)
            {
                Code.Add((byte)IMC.PopUserVar);
                Code.Add((byte)(AssignVar - Vars.UserVars));
            }
            else
            {
                Code.Add(Set? (byte)IMC.SetFlag : (byte)IMC.PopFlag);
                Code.Add((byte)(AssignVar - Vars.Flags));
            }
        }

        /// <summary>
        /// Layout with ELSE: condition, If A, then-body, IfElse B, [A] else-body, [B] IfEnd.
        /// Without ELSE, A points at IfEnd. A and B are jump-table indexes whose addresses are
        /// filled in once they are known.
        /// </summary>
        static void Condition()
        {
            // Kept so that a missing END is reported on the IF line, not at the end of the text.
            int s = cS;
            Expression();
            int kA = DefineLabel(null, -1);
            Code.Add((byte)IMC.If);
            Code.Add((byte)kA);
            if (!LineEnd()) CompileError("Extra characters in the end of line");

            Compile1();
            if (LexId == ELSE_ID)
            {
                // ELSE must stand alone on its line.
                if (!LineEnd()) CompileError("Extra characters in the end of line");
                int k = DefineLabel(null, -1);
                Code.Add((byte)IMC.IfElse);
                Code.Add((byte)k);
                DefineLabel(Labels[kA], (short)(Code.Count)); // label+count -> label with address
                Compile1();
                DefineLabel(Labels[k], (short)(Code.Count));
            }
            else DefineLabel(Labels[kA], (short)(Code.Count));

            Code.Add((byte)IMC.IfEnd);

            // A second ELSE, or the end of the text, ends Compile1 without END_ID, and both cases
            // land here.
            if (LexId != END_ID)
            {
                cS = s;
                CompileError("IF without END");
            }
        }

        /// <summary>
        /// Form: FOR Vn = start TO limit [STEP s]. Layout: start, For n, [A] limit, ForTo B, body,
        /// line marker, step, ForStep n, ForEnd A, [B]. The STEP value is read on the FOR line but
        /// must run after the body, so it goes into a side buffer that is appended after END.
        /// </summary>
        static void ForLoop()
        {
            int s = cS;
            Lex1 = GetWord();
            if (!(cP < nP && Prog[cP] == '=')) CompileError("'=' expected");
            Vars Var = FindVar(Lex1);
            // Rejects system variables and flags, and also Unknown (-1).
            if (Var < Vars.UserVars || Var >= Vars.Flags)
                CompileError("Only user variable can be used in FOR operator");

            cP++;
            Expression();
            Code.Add((byte)IMC.For);
            Code.Add((byte)(Var - Vars.UserVars));

            // Expression left cP on the next word, which must be exactly "to".
            if (GetWord() != "to") CompileError("FOR loop without TO");
            // A is the address of the limit expression and the target given to ForEnd; B stays
            // open until the end of the loop.
            int kA1 = DefineLabel(null, (short)(Code.Count));
            int kA2= DefineLabel(null, -1);

            Expression();
            Code.Add((byte)IMC.ForTo);
            Code.Add((byte)kA2);

            // Code is swapped so the STEP expression goes to a fresh list. That list starts with a
            // marker for the FOR line, so the step code still carries the FOR line's number after
            // it is moved past the body.
            List<byte> Code1 = Code;
            Code = new List<byte>();
            LineNumber();

            // GetWord returns "" at the line end; without STEP, the step is the constant 1.
            if (GetWord() == "step")
            {
                Expression();
            }
            else
            {
                PushConst(1.0f);
            }

            List<byte> Code2 = Code;
            Code = Code1;

            if (!LineEnd()) CompileError("Extra characters in the end of line");

            Compile1();
            if (LexId != END_ID)
            {
                cS = s;
                CompileError("FOR loop without END");
            }
            // The appended bytes need no offset fix, because no label points into the side buffer.
            Code.AddRange(Code2);
            Code.Add((byte)IMC.ForStep);
            Code.Add((byte)(Var - Vars.UserVars));
            Code.Add((byte)IMC.ForEnd);
            Code.Add((byte)kA1);
            DefineLabel(kA2, (short)Code.Count);
        }

        /// <summary>
        /// Layout: [A] condition, While B, body, WhileEnd A, [B]. A is fixed before the condition
        /// is compiled so that WhileEnd targets the condition; B is set after WhileEnd.
        /// </summary>
        static void WhileLoop()
        {
            int s = cS;
            int kA1 = DefineLabel(null, (short)(Code.Count));
            int kA2 = DefineLabel(null, -1);

            Expression();
            Code.Add((byte)IMC.While);
            Code.Add((byte)kA2);

            if (!LineEnd()) CompileError("Extra characters in the end of line");

            Compile1();
            if (LexId != END_ID)
            {
                cS = s;
                CompileError("WHILE loop without END");
            }
            Code.Add((byte)IMC.WhileEnd);
            Code.Add((byte)kA1);
            DefineLabel(kA2, (short)Code.Count);
        }

        /// <summary>
        /// Lowest precedence: &amp;, | and ^, left to right. Each level parses its operand one
        /// level down, then loops while its operator follows, emitting the opcode after the right
        /// operand. Example: "1+2*3" emits PushConst 0, PushConst 1, PushConst 2, OpMul, OpAdd.
        /// </summary>
        static void Expression()
        {
            byte op;
            Expression1();

            while (true)
            {
                // Past the end of the text counts as a space, which matches no operator.
                char C = cP < nP ? Prog[cP] : ' ';
                op = C == '&' ? (byte)IMC.OpAnd : C == '|' ? (byte)IMC.OpOr : C == '^' ? (byte)IMC.OpXor : (byte)0;
                if (op == 0) return;
                cP++;
                Expression1();
                Code.Add(op);
            }
        }

        /// <summary>
        /// Comparisons bind looser than + and -, so "POS+1&gt;TPOS" compares the sum. A single '='
        /// is equality here, so "V1 = POS = 5" stores the result of the comparison in V1.
        /// </summary>
        static void Expression1()
        {
            byte op;
            Expression2();

            while (true)
            {
                char C = cP < nP ? Prog[cP] : ' ';
                op = C == '=' ? (byte)IMC.OpEqu : C == '<' ? (byte)IMC.OpLess : C == '>' ? (byte)IMC.OpMore : (byte)0;
                if (op == 0) return;
                cP++;
                C = cP < nP ? Prog[cP] : ' ';
                // The two-character forms <>, <= and >= are matched by peeking at the next
                // character.
                if (op == (byte)IMC.OpLess)
                {
                    if (C == '>')
                    {
                        op = (byte)IMC.OpNequ;
                        cP++;
                    }
                    else if (C == '=')
                    {
                        op = (byte)IMC.OpLessEqu;
                        cP++;
                    }
                }
                else if (op == (byte)IMC.OpMore)
                {
                    if (C == '=')
                    {
                        op = (byte)IMC.OpMoreEqu;
                        cP++;
                    }
                }
                Expression2();
                Code.Add(op);
            }
        }

        /// <summary>
        /// Left to right: "5-2-1" emits OpSub twice and computes (5-2)-1.
        /// </summary>
        static void Expression2()
        {
            byte op;
            Expression3();

            while (true)
            {
                char C = cP < nP ? Prog[cP] : ' ';
                op = C == '+' ? (byte)IMC.OpAdd : C == '-' ? (byte)IMC.OpSub : (byte)0;
                if (op == 0) return;
                cP++;
                Expression3();
                Code.Add(op);
            }
        }

        /// <summary>
        /// '/' here is division. A // comment cannot reach this point, because the SkipWhites that
        /// ends Expression4 has already skipped it.
        /// </summary>
        static void Expression3()
        {
            byte op;
            Expression4();

            while (true)
            {
                char C = cP < nP ? Prog[cP] : ' ';
                op = C == '*' ? (byte)IMC.OpMul : C == '/' ? (byte)IMC.OpDiv : (byte)0;
                if (op == 0) return;
                cP++;
                Expression4();
                Code.Add(op);
            }
        }

        /// <summary>
        /// A unary sign applies to a Term only. "-POS" pushes POS, then OpMinus. "-5" pushes the
        /// constant 5, then OpMinus, so the table holds 5, not -5.
        /// </summary>
        static void Expression4()
        {
            SkipWhites();
            if (cP >= nP) CompileError("Unexpected end of line within expression");

            char C = Prog[cP];
            if (C == '+' || C == '-')
            {
                cP++;
                SkipWhites();
                Term();
                if (C == '-')
                {
                    Code.Add((byte)IMC.OpMinus);
                }
            }
            else if (C == '(')
            {
                cP++;
                Expression();
                // The ')' must be on the same line as its '('.
                if (LineEnd() || Prog[cP] != ')') CompileError("Unpaired ()");
                cP++;
            }
            else Term();

            // Leaves cP on the next operator for the level above.
            SkipWhites();
        }

        /// <summary>
        /// A digit or a sign starts a numeric constant. Otherwise the name is pushed with the
        /// opcode for its kind and an operand relative to its base: V3 gives PushUserVar 3, and
        /// S_MOVE gives PushFlag 9.
        /// </summary>
        static void Term()
        {
            if (Char.IsDigit(Prog[cP]) || Prog[cP] == '-' || Prog[cP] == '+')
            {
                float V = GetNumber();
                PushConst(V);
            }
            else
            {
                string S = GetWord();
                if (S == "") CompileError("Illegal term in expression");
                Vars var = FindVar(S);
                if (var == Vars.Unknown) CompileError("Unknown variable name");
                if (var < Vars.UserVars)
                {
                    Code.Add((byte)IMC.PushVar);
                    Code.Add((byte)var);
                }
                else if (var < Vars.Flags)
                {
                    Code.Add((byte)IMC.PushUserVar);
                    Code.Add((byte)(var - Vars.UserVars));
                }
                else
                {
                    Code.Add((byte)IMC.PushFlag);
                    Code.Add((byte)(var - Vars.Flags));
                }
            }
        }

        static void LineNumber() // add line number to code
        {
            int i = cS + 1;
            Code.Add((byte)((byte)IMC.Line0 + (i >> 8)));
            Code.Add((byte)(i & 0xFF));
            cS1 = cS;
        }

        /// <summary>
        /// Emits one marker per line, from cS1 + 2 up to cS + 1. These are the 1-based numbers of
        /// the lines entered since the last marker, blank and comment lines included.
        /// </summary>
        static void LineNumbers()
        {
            while (cS1 < cS)
            {
                int i = cS1 + 2;
                Code.Add((byte)((byte)IMC.Line0 + (i >> 8)));
                Code.Add((byte)(i & 0xFF));
                cS1++;
            }
        }

        static void PushConst(float C)
        {
            // Identical floats share one slot in the constant table. IndexOf compares with Equals,
            // which matches NaN, so all missing arguments share one NaN entry. The index is a
            // single byte, so only 256 distinct slots can be addressed.
            int k = Const.IndexOf(C);
            if (k < 0)
            {
                k = Const.Count;
                Const.Add(C);
            }
            Code.Add((byte)IMC.PushConst);
            Code.Add((byte)k);
        }

        /// <summary>
        /// Expects cP on the opening quote. Returns the text up to the closing quote on the same
        /// line, with no escapes, and leaves cP after that quote.
        /// </summary>
        static string GetString()
        {
            int k = ++cP;
            while (cP < nP && Prog[cP] != '"' && Prog[cP] != '\n' && Prog[cP] != '\r') cP++;
            if (cP >= nP || Prog[cP] != '"') CompileError("String not terminated");

            int L = cP++ - k;

            return Prog.Substring(k, L);
        }

        /// <summary>
        /// A null name creates a new label with a fresh generated name. A given name updates that
        /// label, or adds it if it is absent. Addr -1 leaves the address open, and giving an
        /// address to a label that already has one is an error. The returned index becomes the
        /// one-byte operand of the branch opcodes.
        /// </summary>
        static int DefineLabel(string L, short Addr)
        {
            int k;
            if (L == null) // address label?
            {
                L = "$$$L" + (++AutoLabel).ToString();
                k = -1;
            }
            else
                k = Labels.IndexOf(L);

            if (k >= 0)
            {
                if (Jumps[k] >= 0 && Addr >= 0) CompileError("Label was already declared");
                if (Addr >= 0)
                {
                    Jumps[k] = Addr;
                }
            }
            else
            {
                k = Labels.Count;
                Labels.Add(L);
                Jumps.Add(Addr);
            }

            return k;
        }

        /// <summary>
        /// Sets the address of label Ind directly, without the duplicate check.
        /// </summary>
        static int DefineLabel(int Ind, short Addr)
        {
            Jumps[Ind] = Addr;

            return Ind;
        }

        /// <summary>
        /// Adler-32 over Count bytes from Offset, modulo 65521. One subtraction is enough, because
        /// both sums stay below 2 × 65521 before each reduction. Example: the bytes 1, 2 give s1 =
        /// 4 and s2 = 6, so the result is 0x00060004.
        /// </summary>
        public static uint Adler32(byte[] Code, int Offset, int Count)
        {
            uint s1 = 1, s2 = 0;

            for (int i = Offset; i < Offset + Count; i++)
            {
                s1 += Code[i];
                if (s1 >= 65521) s1 -= 65521;
                s2 += s1;
                if (s2 >= 65521) s2 -= 65521;
            }

            return (s2 << 16) | s1;
        }

        /// <summary>
        /// Aborts compilation with the 1-based line number in the message and in Data["Line"].
        /// Block parsers that report a missing END set cS back to the opening line before calling
        /// this.
        /// </summary>
        static void CompileError(string Mes)
        {
            Exception E1 = new Exception(Mes + " in line " + (cS + 1));
            E1.Data.Add("Line", cS + 1);

            throw E1;
        }

        /// <summary>
        /// Builds parallel name and id arrays: an optional placeholder (id -1), then the system
        /// variables whose VarsTag entry has all the Filter bits, then V0 to V19 unfiltered, then
        /// the filtered flags. A Filter of 0 keeps everything. The filter tests the raw table
        /// entries, which never contain VT_SYSTEM or VT_FLAG.
        /// </summary>
        public static void GetVarList(out string[] aNames, out short[] aIds, ushort Options, ushort Filter)
        {
            // Only a capacity hint; filtering can leave fewer entries.
            int n = varNames.Length;
            if ((Options & GVL_NONE) != 0) n++;
            if ((Options & GVL_USER) != 0) n += (int)Vars.nUserVars;
            if ((Options & GVL_FLAGS) != 0) n += (int)Vars.nFlags;

            List<string> Names = new List<string>(n);
            List<short> Ids = new List<short>(n);

            if ((Options & GVL_NONE) != 0)
            {
                Names.Add(" ");
                Ids.Add(-1);
            }

            for (short i = 0; i < varNames.Length; i++)
            {
                if ((VarsTag[i] & Filter) != Filter) continue;
                Names.Add(varNames[i]);
                Ids.Add(i);
            }

            if ((Options & GVL_USER) != 0)
            {
                for (short i = 0; i < (short)Vars.nUserVars; i++)
                {
                    Names.Add("V" + i);
                    Ids.Add((short)(Vars.UserVars + i));
                }
            }

            if ((Options & GVL_FLAGS) != 0)
            {
                for (short i = 0; i < (short)Vars.nFlags; i++)
                {
                    if ((FlagsTag[i] & Filter) != Filter) continue;
                    Names.Add(flagNames[i]);
                    Ids.Add((short)(Vars.Flags + i));
                }
            }

            aNames = Names.ToArray();
            aIds = Ids.ToArray();
            // Array.Sort reorders aIds along with aNames, so each pair stays together.
            if ((Options & GVL_SORT) != 0)
            {
                Array.Sort(aNames, aIds);
            }
            // The placeholder was added as " ", which sorts before names that start with a letter,
            // so it is still at index 0 here and gets its display name.
            if ((Options & GVL_NONE) != 0)
            {
                aNames[0] = "none";
            }
        }
    }
}
