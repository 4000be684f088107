/*
 * Builds a fixed-layout window whose buttons, and the Enter key in the command box, each run one
 * job through Run, which turns any exception into a message box and, for a compiler error that
 * carries a line number, selects that line in the editor. Every job talks to the controller
 * through the single shared Communication object, whose I2C address and port Connect sets. The
 * variable list is fetched once, at construction, into two parallel arrays that the combo box's
 * selected index reads. Program jobs compile the editor text afresh each time, while flash jobs
 * move a whole area's content between a file and the controller.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace XCD_NanoCommander
{
    // The main window: it connects to the controller, sends commands, reads and writes variables,
    // compiles, downloads and uploads the NC program and reads and writes the flash areas.
    public class MainForm : Form
    {
        /// <summary>
        /// Connect sets this object's address and port, and every other job sends its requests
        /// through the same object.
        /// </summary>
        Communication com = new Communication();
        TextBox portBox, addrBox, commandBox, valueBox, programBox, areaBox, logBox;
        ComboBox varBox;
        /// <summary>
        /// varNames[i] and varIds[i] describe the same variable, and both arrays are also indexed
        /// by varBox.SelectedIndex.
        /// </summary>
        string[] varNames;
        short[] varIds;

        public MainForm()
        {
            Text = "Commander";
            ClientSize = new Size(660, 620);

            Place(new Label { Text = "Port" }, 10, 12, 40);
            portBox = (TextBox)Place(new TextBox(), 55, 10, 150);
            Place(new Label { Text = "Address" }, 215, 12, 55);
            addrBox = (TextBox)Place(new TextBox { Text = "0" }, 275, 10, 50);
            AddButton("Connect", 335, 10, Connect);

            Place(new Label { Text = "Command" }, 10, 42, 60);
            commandBox = (TextBox)Place(new TextBox(), 75, 40, 460);
            commandBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                // Marking the key press as handled keeps the Enter key from being passed on to the
                // text box after the command has been run.
                e.SuppressKeyPress = true;
                Run(Send);
            };
            AddButton("Send", 545, 40, Send);

            // GVL_NONE is not in the options, so no "none" entry with id -1 is added and index 0
            // is a real variable. The names come back sorted, and a filter of 0 asks for no
            // particular tag bits.
            Compiler.GetVarList(out varNames, out varIds, (ushort)(Compiler.GVL_USER | Compiler.GVL_FLAGS | Compiler.GVL_SORT), 0);
            Place(new Label { Text = "Variable" }, 10, 72, 60);
            varBox = (ComboBox)Place(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 75, 70, 120);
            varBox.Items.AddRange(varNames);
            // Selecting index 0 throws if GetVarList returned an empty list.
            varBox.SelectedIndex = 0;
            valueBox = (TextBox)Place(new TextBox(), 205, 70, 100);
            AddButton("Read", 315, 70, ReadVar);
            AddButton("Write", 400, 70, WriteVar);
            AddButton("Read all", 485, 70, ReadAllVars);

            programBox = (TextBox)Place(new TextBox { Multiline = true, AcceptsReturn = true, AcceptsTab = true, WordWrap = false, ScrollBars = ScrollBars.Both }, 10, 100, 640);
            programBox.Height = 220;
            AddButton("Compile", 10, 330, Compile);
            AddButton("Download", 95, 330, Download);
            AddButton("Upload", 180, 330, Upload);

            Place(new Label { Text = "Flash area" }, 10, 367, 65);
            areaBox = (TextBox)Place(new TextBox { Text = "0" }, 80, 365, 50);
            AddButton("Read to file...", 140, 365, ReadFlash);
            AddButton("Write from file...", 250, 365, WriteFlash);
            AddButton("Restore", 360, 365, Restore);

            logBox = (TextBox)Place(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical }, 10, 400, 640);
            logBox.Height = 210;
        }

        /// <summary>
        /// Only the position and width are set, so each control keeps its own default height. The
        /// control is returned so that callers can cast it and keep a typed reference.
        /// </summary>
        Control Place(Control c, int x, int y, int width)
        {
            c.SetBounds(x, y, width, c.Height);
            Controls.Add(c);
            return c;
        }

        void AddButton(string text, int x, int y, Action job)
        {
            // The button starts 100 pixels wide and grows with AutoSize when its text needs more
            // room.
            Button b = (Button)Place(new Button { Text = text }, x, y, 100);
            b.AutoSize = true;
            // Each click goes through Run, so an exception thrown by the job is shown in a message
            // box instead of being left unhandled.
            b.Click += (s, e) => Run(job);
        }

        // Runs a job; what it throws is shown, and a compiler error selects its line
        void Run(Action job)
        {
            try
            {
                job();
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // The compiler stores a 1-based line number as an int under the "Line" key. Any
                // other exception carries no such key and selects nothing.
                if (x.Data["Line"] is int line) SelectLine(line);
            }
        }

        void SelectLine(int line)
        {
            int start = programBox.GetFirstCharIndexFromLine(line - 1);
            // GetFirstCharIndexFromLine returns -1 when the line lies past the end of the text,
            // and then nothing is selected.
            if (start < 0) return;
            programBox.Focus();
            programBox.Select(start, programBox.Lines[line - 1].Length);
        }

        void Log(string text)
        {
            logBox.AppendText(text + Environment.NewLine);
        }

        static string Result(byte[] reply)
        {
            // A null reply means the request got no valid answer, and any other reply, even an
            // empty one, counts as done.
            return reply == null ? "failed" : "done";
        }

        void Connect()
        {
            // byte.Parse throws for non-numeric input or for values above 255, and Run then shows
            // the error. The address is set before any port is opened.
            com.I2cAddr = byte.Parse(addrBox.Text);
            // When the port box is empty, FindSerialPort searches for a port. Otherwise the named
            // port is reopened.
            if (portBox.Text != "")
            {
                com.comname = portBox.Text;
                com.ReopenPort();
            }
            else com.FindSerialPort();
            // If no port could be opened, the method stops here without writing anything to the
            // log.
            if (!com.IsOpen()) return;

            byte[] version = new byte[4], application = new byte[2];
            uint serial = 0;
            com.ControllerVersion(ref version, ref serial, ref application);
            Log("Connected to " + Communication.port.PortName + ": version " + string.Join(".", version) +
                ", serial " + serial + ", application " + application[0] + " " + application[1]);
        }

        // Sends a command typed by its name in the command table, then its parameters
        void Send()
        {
            string[] words = commandBox.Text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // The code sent is the command's index in ComTable. Typed "invalid" is forced to -1 so
            // that it is rejected by the next check rather than matched against table entries. For
            // example, "config 1 2" finds index 32 and sends 1 and 2 as parameters.
            int code = words[0] == "invalid" ? -1 : Array.FindIndex(com.ComTable, d => d.ComTxt == words[0]);
            if (code < 0) throw new InvalidOperationException("Unknown command: " + words[0]);
            // Parameters are parsed with the invariant culture, so a decimal point is always '.',
            // whatever the system locale. A word that is not a number throws a FormatException.
            double[] parameters = words.Skip(1).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();

            byte[] reply = com.ExecuteCommand((byte)code, 0, parameters, true);
            // The reply is shown as space-separated hex, so the bytes {32, 0} are logged as "20
            // 00".
            Log(words[0] + ": " + (reply == null ? "failed" : BitConverter.ToString(reply).Replace('-', ' ')));
        }

        void ReadVar()
        {
            float value = com.ReadVar(varIds[varBox.SelectedIndex]);
            valueBox.Text = value.ToString(CultureInfo.InvariantCulture);
            Log(varNames[varBox.SelectedIndex] + " = " + valueBox.Text);
        }

        void WriteVar()
        {
            float value = float.Parse(valueBox.Text, CultureInfo.InvariantCulture);
            com.WriteVar(varIds[varBox.SelectedIndex], value);
            Log(varNames[varBox.SelectedIndex] + " := " + value.ToString(CultureInfo.InvariantCulture));
        }

        void ReadAllVars()
        {
            // All ids are read in one call, and a null result logs nothing. values[i] then pairs
            // with varNames[i].
            float[] values = com.ReadVars(varIds);
            if (values == null) return;
            for (int i = 0; i < values.Length; i++)
                Log(varNames[i] + " = " + values[i].ToString(CultureInfo.InvariantCulture));
        }

        void Compile()
        {
            // A compile error throws with its line number, and Run then selects that line in the
            // editor.
            Log("Compiled: " + Compiler.Compile(programBox.Text).Length + " bytes");
        }

        void Download()
        {
            // The program is compiled before anything is sent, so a compile error leaves the
            // controller's program untouched.
            byte[] image = Compiler.Compile(programBox.Text);
            com.WriteProgram(image);
            // A non-null reply to ValidateProgram counts as validated, and a refused command gives
            // null.
            bool valid = com.ExecuteCommand((byte)Communication.Command.ValidateProgram, 0, null, true) != null;
            Log("Downloaded " + image.Length + " bytes: " + (valid ? "validated" : "not validated"));
        }

        void Upload()
        {
            byte[] program = com.ReadProgram();
            if (program == null)
            {
                Log("The controller holds no valid program");
                return;
            }
            Log("Uploaded " + program.Length + " bytes");
            // The editor text is compiled again for the comparison, so a compile error throws only
            // after the upload has been logged.
            bool same = program.SequenceEqual(Compiler.Compile(programBox.Text));
            Log(same ? "It equals the editor's program" : "It differs from the editor's program");
        }

        void ReadFlash()
        {
            byte area = byte.Parse(areaBox.Text);
            byte[] content = com.ReadFlash(area);
            // If the area cannot be read, the method returns without opening a save dialog.
            if (content == null) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                File.WriteAllBytes(dialog.FileName, content);
                Log("Flash area " + area + ": " + content.Length + " bytes saved to " + dialog.FileName);
            }
        }

        void WriteFlash()
        {
            byte area = byte.Parse(areaBox.Text);
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                // The file is chosen before anything is erased, so cancelling leaves the flash
                // area as it was.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                byte[] content = File.ReadAllBytes(dialog.FileName);
                // The erase, write and validate steps always run in this order, one after another,
                // and each step's result is logged even if an earlier step failed.
                Log("Erase flash area " + area + ": " + Result(com.EraseFlash(area)));
                Log("Write " + content.Length + " bytes: " + Result(com.WriteFlash(area, content)));
                Log("Validate: " + Result(com.ValidateFlash(area)));
            }
        }

        void Restore()
        {
            Log("Restore from flash: " + Result(com.RestoreFromFlash()));
        }
    }
}
