using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ValteMex.SSH
{
    public delegate void GenericEventHandler<T>(object sender, GenericEventArgs<T> args);

    /// <summary>
    /// Text control that acts as a terminal: server output is drawn by overwriting at a tracked
    /// cursor, and keystrokes are raised through TextSent instead of being typed into the box.
    /// </summary>
    public class VT100TerminalBox : RichTextBox
    {
        const int WM_PAINT = 0xF;
        const int LINE_BUFFER_THRESHOLD = 5;
        const int CHAR_BUFFER_THRESHOLD = 40;
        const byte ESC = 0x1B;
        const byte CSI = 0x5B;
        const string NEWLINE = "\n";
        /// <summary>
        /// Code page 437 is used only for bytes above 127; lower bytes are converted directly to
        /// chars.
        /// </summary>
        private static readonly Encoding E_ASCII_ENCODING = Encoding.GetEncoding(437);

        /// <summary>
        /// An escape sequence ends at the first byte in this inclusive range, except CSI, which
        /// falls inside the range but is kept as a parameter.
        /// </summary>
        const byte FINAL_BYTE_START = 0x40;
        const byte FINAL_BYTE_END = 0x7E;
        /// <summary>
        /// The visible screen is a fixed 24x80 grid; rows above _screenBufferStartIdx are
        /// scrollback.
        /// </summary>
        const int LINE_COUNT = 24;
        const int COLUMN_COUNT = 80;

        public event GenericEventHandler<byte[]> TextSent;

        private int _lineBufferSize = 1000;
        /// <summary>
        /// This must be moved whenever text before it is removed, or every screen-relative row
        /// calculation shifts.
        /// </summary>
        private int _screenBufferStartIdx = 0;//the index of where in _stringBuilder the current screen buffer starts
        /// <summary>
        /// This is the character index where the next server output is written. It is separate from
        /// SelectionStart so that user selections don't move the write position.
        /// </summary>
        private int _cursor = 0; // current location of keyboard cursor
        private bool _inverting;
        private List<char> _charBuffer = new List<char>(CHAR_BUFFER_THRESHOLD);
        /// <summary>
        /// This holds the bytes of an escape sequence that was cut off at the end of one response,
        /// so it can be completed at the start of the next.
        /// </summary>
        private List<byte> _brokenCommandBuffer = new List<byte>();
        private bool _suspendSelectionChangeNotification = false;
        /// <summary>
        /// While server output is being applied, paints are dropped. This latch lets exactly one
        /// paint through after each scrollback cleanup.
        /// </summary>
        private bool _paintWaitLatch = false;

        //Allows quick changing of font so that developers can change it to use on different OSes
        private const string FONT_NAME = "Courier New";
        private const int FONT_SIZE = 10;

        [DllImport("User32", EntryPoint = "GetKeyState")]
        private static extern short GetKeyState(int vk);

        public VT100TerminalBox()
            : base()
        {
            Font = new System.Drawing.Font(FONT_NAME, FONT_SIZE);
            WordWrap = false;
        }

        /// <summary>
        /// This is the number of scrollback lines kept above the 24-line screen before older lines
        /// are trimmed.
        /// </summary>
        public int LineBufferSize
        {
            get { return _lineBufferSize; }
            set { _lineBufferSize = value; }
        }

        /// <summary>
        /// Writes the server's response to the terminal
        /// This method handles cleaning up the line buffer and updating the 
        /// screen buffer start position
        /// </summary>
        /// <param name="response"></param>
        public void SetServerResponse(byte[] response)
        {
            // This stays set for the whole call. It suppresses SelectionChanged and holds back
            // WM_PAINT in WndProc, so the control isn't redrawn after every internal Select.
            _suspendSelectionChangeNotification = true;
            ResetTerminalCursor();
            int numLinesSinceLastCleanup = 0;

            // The leftover bytes go in front of the new data. For example, 3 saved bytes plus a
            // 5-byte response give an 8-byte array, with the saved bytes at indexes 0 to 2.
            if (_brokenCommandBuffer.Count > 0)
            {
                byte[] repairedResponse = new byte[response.Length + _brokenCommandBuffer.Count];
                response.CopyTo(repairedResponse, _brokenCommandBuffer.Count);
                _brokenCommandBuffer.CopyTo(repairedResponse);
                _brokenCommandBuffer.Clear();
                response = repairedResponse;
            }

            for (int i = 0; i < response.Length; i++)
            {
                string parms;

                //Dump line buffer if we're over the threshold and reset counter
                if (numLinesSinceLastCleanup >= LINE_BUFFER_THRESHOLD)
                {
                    CleanupLineBuffer();
                    numLinesSinceLastCleanup = 0;
                    _paintWaitLatch = true;
                }
                //Rely mostly on Windows to handle newline and carriage also accept character values of 7 (Bell) and 0
                if (response[i] == ESC)
                {
                    // Pending text must be written before the sequence acts, because the sequence
                    // moves the cursor that the text would be written at.
                    FlushCharBuffer();
                    i++;

                    parms = String.Empty;
                    if (response.Length > i)
                    {
                        // The CSI byte is excluded from ending the loop, so for "ESC [ 1 2 A"
                        // parms becomes "[12" and the code is 'A'. Every handler relies on that
                        // leading "[".
                        for (; i < response.Length && (response[i] < FINAL_BYTE_START || response[i] > FINAL_BYTE_END || response[i] == CSI); i++)
                        {
                            parms = parms + Convert.ToChar(response[i]);
                        }

                        if (i < response.Length)
                        {
                            char code = Convert.ToChar(response[i]);
                            HandleEscapeSequence(code, parms);
                        }
                        else
                        {
                            _brokenCommandBuffer.Add(ESC);
                            _brokenCommandBuffer.AddRange(Encoding.ASCII.GetBytes(parms));
                        }
                    }
                    else
                    {
                        _brokenCommandBuffer.Add(ESC);
                    }
                }
                //have to check for the case where newlines are followed by carriage returns because
                //Windows just inserts a newline by itself wjen we append text
                else if (response[i] == '\n' && response.Length > i + 1 && response[i + 1] == '\r')
                {
                    // This changes the caller's array. The '\n' at i is dropped and the following
                    // '\r' becomes the newline that gets written, so "\n\r" produces a single
                    // newline.
                    response[i + 1] = (byte)'\n';
                }
                else if (response[i] == '\r' && response.Length > i + 1 && response[i + 1] == '\n')
                {
                    // For "\r\n", the '\r' is skipped and the '\n' is handled on the next pass.
                    continue;
                }
                else if ((response[i] != 7) && (response[i] != 0))
                {
                    //If this control is scrolled to the bottom and the screen buffer is full
                    //then we have to shift the screen buffer down by one line
                    if (Convert.ToChar(response[i]).ToString().Equals(NEWLINE)
                        && (Text.IndexOf(NEWLINE, SelectionStart) < 0) && (CurrentScreenRow >= LINE_COUNT))
                    {
                        FlushCharBuffer();
                        AppendText(NEWLINE);

                        // The screen is kept to the last 24 lines. For example, if the text ends
                        // on line 30, the screen starts at line 7.
                        int firstRow = Math.Max(0, GetLineFromCharIndex(Text.Length) - LINE_COUNT + 1);
                        _screenBufferStartIdx = GetFirstCharIndexFromLine(firstRow);
                        _cursor = TextLength;
                        numLinesSinceLastCleanup++;
                    }
                    else if (response[i] == '\b')
                    {
                        FlushCharBuffer();
                        // Backspace only moves the cursor left, and not past the start of the text.
                        // The character stays until it is overwritten.
                        SelectionStart = Math.Max(0, SelectionStart - 1); //the set accessor for SelectionStart resets the SelectionLength in .NET
                        _cursor = SelectionStart;
                    }
                    else if (response[i] > 127)
                    {
                        InsertIntoCharBuffer(E_ASCII_ENCODING.GetChars(response, i, 1)[0]);
                    }
                    else
                    {
                        InsertIntoCharBuffer(Convert.ToChar(response[i]));
                    }
                }

            }

            // Anything still buffered must be written before the final trim, because the trim
            // counts lines in Text.
            FlushCharBuffer();
            CleanupLineBuffer();

            _suspendSelectionChangeNotification = false;
            Invalidate();
        }

        /// <summary>
        /// This also drops inverse mode, so new output starts in normal colors.
        /// </summary>
        public void ClearTerminal()
        {
            Text = String.Empty;
            _cursor = 0;
            _screenBufferStartIdx = 0;
            _inverting = false;
        }

        /// <summary>
        /// Raises TextSent with the value of the pressed key as its single byte; a key above 255
        /// goes out in the terminal's code page.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // If the user clicked elsewhere, the caret is put back at the write position first.
            if (SelectionStart != _cursor)
            {
                ResetTerminalCursor();
            }
            byte[] sendBytes = e.KeyChar > 255 ? E_ASCII_ENCODING.GetBytes(new[] { e.KeyChar }) : new byte[] { Convert.ToByte(e.KeyChar) };

            if (TextSent != null)
            {
                TextSent(this, new GenericEventArgs<byte[]>(sendBytes));
            }
            //send the keypress to the server and deal with it when the server sends it back
            e.Handled = true;
        }

        /// <summary>
        /// Captures control key combinations that are not normally captured.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message m, Keys keyData)
        {
            // A bare Shift press goes to the default handling.
            if ((keyData & Keys.KeyCode) == Keys.ShiftKey)
            {
                return base.ProcessCmdKey(ref m, keyData);
            }

            int keyCode = Convert.ToInt32(keyData & Keys.KeyCode);
            //default to only sending the LSB of keyCode
            byte[] s = new byte[] { (byte)(keyCode & 0xFF) };
            //keys were getting crammed into that one extra byte
            switch (keyData)
            {
                case Keys.C | Keys.Control:
                    // Ctrl+C copies when text is selected. Otherwise it sends the control-C byte
                    // to the server.
                    if (SelectionLength > 0)
                    {
                        Copy();
                        return true;
                    }
                    s = new byte[] { 0x3 };
                    break;
                case Keys.Z | Keys.Control:
                    s = new byte[] { 0x1A };
                    break;
                case Keys.Up:
                    s = new byte[] { 27, 91, 65 };
                    break;
                case Keys.Down:
                    s = new byte[] { 27, 91, 66 };
                    break;
                case Keys.Left:
                    s = new byte[] { 27, 91, 68 };
                    break;
                case Keys.Right:
                    s = new byte[] { 27, 91, 67 };
                    break;
                case Keys.Return:
                case Keys.LineFeed:
                    s = new byte[] { 0x0D };
                    break;
                case Keys.Back:
                    s = new byte[] { 0x8 };
                    break;
                case Keys.Delete:
                    s = new byte[] { 0x7F };
                    break;
                // Any other key goes to default processing, and ordinary characters then reach
                // OnKeyPress.
                default:
                    return base.ProcessCmdKey(ref m, keyData);
            }

            if (SelectionStart != _cursor)
            {
                ResetTerminalCursor();
            }
            if (TextSent != null)
            {
                TextSent(this, new GenericEventArgs<byte[]>(s));
            }

            return true;
        }

        /// <summary>
        /// Suppress the SelectionChanged event if it was triggered by us resetting the selection
        /// Otherwise it will cause scaling issues because the RichTextBox grows by one line
        /// </summary>
        protected override void OnSelectionChanged(EventArgs e)
        {
            if (_suspendSelectionChangeNotification)
            {
                return;
            }
            base.OnSelectionChanged(e);
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            //Replace default paste function with one that sends the text across the 
            //wire like the KeyPressed implementation
            if (m.Msg == 0x0100)
            {
                // Ctrl+V and Shift+Insert both send the clipboard text to the server instead of
                // pasting it into the box. The message is swallowed even when the clipboard holds
                // no text.
                if (((IntPtr)m.WParam).ToInt32() == (int)Keys.V && ((Control.ModifierKeys & Keys.Control) == Keys.Control) || m.WParam.ToInt32() == (int)Keys.Insert && ((Control.ModifierKeys & Keys.Shift) == Keys.Shift))
                {
                    if (Clipboard.ContainsData(DataFormats.Text))
                    {
                        ResetTerminalCursor();
                        string text = Clipboard.GetData(DataFormats.Text).ToString();
                        if (TextSent != null)
                        {
                            // Characters outside ASCII are replaced during this encoding before
                            // they are sent.
                            TextSent(this, new GenericEventArgs<byte[]>(Encoding.ASCII.GetBytes(text)));
                        }
                    }
                    return;
                }
            }
            // While server output is being applied, a paint is let through only once per latch.
            if (m.Msg == WM_PAINT && _suspendSelectionChangeNotification)
            {
                if (_paintWaitLatch)
                {
                    _paintWaitLatch = false;
                }
                else
                {
                    return;
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// This draws the 1-based screen row number in red and the absolute line number in yellow
        /// for each visible line, on top of the text.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.Red))
            {
                int i = 1;
                int line = GetLineFromCharIndex(_screenBufferStartIdx);

                int lastLine = GetLineFromCharIndex(Text.Length);
                // This stops at the last existing line when the screen is not yet full.
                lastLine = Math.Min(line + LINE_COUNT - 1, lastLine); //in case the text is only two lines longer but we need three

                while (line <= lastLine)
                {
                    int actualLine = GetFirstCharIndexFromLine(line);
                    System.Drawing.Point position = GetPositionFromCharIndex(actualLine);
                    e.Graphics.DrawString(i.ToString(), Font, brush, position);
                    using (System.Drawing.SolidBrush brushActual = new System.Drawing.SolidBrush(System.Drawing.Color.Yellow))
                    {
                        e.Graphics.DrawString(line.ToString(), Font, brushActual, new System.Drawing.PointF(Width - 50, position.Y));
                    }
                    line++;
                    i++;
                }
            }
        }

        /// <summary>
        /// The parms argument includes the leading "[" for CSI sequences. A missing or unparsable
        /// count is treated as 1.
        /// </summary>
        private void HandleEscapeSequence(char code, string parms)
        {
            switch (code)
            {
                case 'c':
                    if (string.Equals("[", parms))
                    {
                        ClearScreen();
                    }
                    break;
                case 'A': //Cursor UP
                    {
                        // Empty parms means a plain ESC followed by the letter with no CSI. That
                        // form is ignored.
                        if (string.IsNullOrEmpty(parms))
                        {
                            break;
                        }

                        if (parms.StartsWith("["))
                        {
                            parms = parms.Substring(1);
                        }
                        int numRows;
                        if (!int.TryParse(parms, out numRows))
                        {
                            numRows = 1;
                        }

                        int row = this.CurrentScreenRow;
                        if (row <= 0)
                        {
                            break; ;
                        }

                        int column = this.CurrentScreenColumn;

                        // The new row is clamped so it never goes above screen row 1. For example,
                        // "[5" from row 3 lands on row 1.
                        this.MoveCursorToScreenCoords(Math.Max(1, row - numRows), column - 1);
                    }
                    break;

                case 'B': //Cursor Down
                    {
                        if (string.IsNullOrEmpty(parms))
                        {
                            break;
                        }

                        if (parms.StartsWith("["))
                        {
                            parms = parms.Substring(1);
                        }
                        int numRows;
                        if (!int.TryParse(parms, out numRows))
                        {
                            numRows = 1;
                        }

                        int row = this.CurrentScreenRow;
                        if (row >= LINE_COUNT)
                        {
                            break; ;
                        }

                        int column = this.CurrentScreenColumn;
                        // The row is clamped so it never goes below row 24.
                        this.MoveCursorToScreenCoords(Math.Min(LINE_COUNT, row + numRows), column - 1);
                    }
                    break;

                case 'C': //Cursor Forward
                    {
                        if (string.IsNullOrEmpty(parms))
                        {
                            break;
                        }

                        if (parms.StartsWith("["))
                        {
                            parms = parms.Substring(1);
                        }
                        int numColumns;
                        if (!int.TryParse(parms, out numColumns))
                        {
                            numColumns = 1;
                        }

                        int column = this.CurrentScreenColumn;
                        if (column >= COLUMN_COUNT)
                        {
                            break; ;
                        }

                        int row = this.CurrentScreenRow;
                        // The column is clamped to 80.
                        MoveCursorToScreenCoords(row, Math.Min(COLUMN_COUNT, column + numColumns) - 1);
                    }
                    break;

                case 'D': //Cursor Back
                    {
                        if (string.IsNullOrEmpty(parms))
                        {
                            break;
                        }

                        if (parms.StartsWith("["))
                        {
                            parms = parms.Substring(1);
                        }
                        int numColumns;
                        if (!int.TryParse(parms, out numColumns))
                        {
                            numColumns = 1;
                        }

                        int column = this.CurrentScreenColumn;
                        if (column <= 1)
                        {
                            break; ;
                        }

                        int row = this.CurrentScreenRow;
                        // The column is clamped to 1.
                        this.MoveCursorToScreenCoords(row, Math.Max(1, column - numColumns) - 1);
                    }
                    break;

                case 'E': //Cursor Position
                    if (parms.StartsWith("["))
                    {
                        parms = parms.Substring(1);

                        int nextLines = 1;
                        if (!int.TryParse(parms, out nextLines))
                        {
                            nextLines = 1;
                        }
                        else if (nextLines == 0)
                        {
                            break;
                        }

                        //Next line has not been created yet.
                        int line = GetLineFromCharIndex(SelectionStart);
                        int linecount = GetLineFromCharIndex(Text.Length - 1);

                        // If enough lines already exist below the cursor, the caret moves onto the
                        // target line. Otherwise the missing lines are appended.
                        if ((linecount - line) > nextLines)
                        {
                            Select(GetFirstCharIndexFromLine(line + nextLines), 0);
                            _cursor = SelectionStart;
                        }
                        else
                        {
                            nextLines = nextLines - (linecount - line);
                            AppendText(string.Empty.PadLeft(nextLines, '\r'));
                            _cursor = Text.Length;
                            CleanupLineBuffer();
                        }
                    }
                    //Otherwise, move to next line
                    else if (parms.Length == 0)
                    {
                        //If the text is one line longer than the cursor then it is the last line, create a new line and move there
                        //Otherwise go to the next line
                        if (GetLineFromCharIndex(Text.Length) == GetLineFromCharIndex(SelectionStart))
                        {
                            AppendText('\r'.ToString());
                            _cursor = Text.Length;
                            CleanupLineBuffer();
                        }
                        else
                        {
                            Select(GetFirstCharIndexFromLine(GetLineFromCharIndex(SelectionStart) + 1), 0);
                            _cursor = SelectionStart;
                        }
                    }

                    ResetTerminalCursor();
                    break;

                case 'H': //Cursor Position
                    // A missing row or column counts as 1, so "[H" moves to the top left corner.
                    if (!string.IsNullOrEmpty(parms) && parms.StartsWith("["))
                    {
                        parms = parms.Substring(1);

                        string[] cursorCoords = (parms.Contains(";") ? parms : parms + ";").Split(';');

                        //Valid command would look like: Line;Column
                        //If no command is specified the position is treated as Line 1; Column 1
                        if (cursorCoords.Length != 2)
                        {
                            break;
                        }

                        int row;
                        if (!int.TryParse(cursorCoords[0], out row))
                        {
                            row = 1;
                        }
                        else if (row == 0)
                        {
                            // A row of 0 keeps the current screen line offset.
                            row = GetLineFromCharIndex(SelectionStart) - GetLineFromCharIndex(_screenBufferStartIdx);
                        }

                        int column;
                        if (!int.TryParse(cursorCoords[1], out column))
                        {
                            column = 1;
                        }
                        else if (column == 0)
                        {
                            column = (SelectionStart - GetFirstCharIndexOfCurrentLine());
                        }

                        // MoveCursorToScreenCoords takes a zero-based column offset, so column 1
                        // maps to offset 0.
                        MoveCursorToScreenCoords(row, column - 1);
                    }
                    break;

                case 'J': //Erases part of the screen
                    {
                        if (string.IsNullOrEmpty(parms) || !parms.StartsWith("["))
                        {
                            break;
                        }

                        //The next values change depending on the type of erase
                        parms = parms.Substring(1);

                        int eraseType = 0;
                        // Empty parms after the "[" means erase type 0.
                        if (string.IsNullOrEmpty(parms))
                        {
                            eraseType = 0;
                        }
                        else if (!int.TryParse(parms, out eraseType))
                        {
                            eraseType = 0;
                        }

                        switch (eraseType)
                        {
                            case 0://Erase from current to bottom of screen
                                Select(SelectionStart, Text.Length - SelectionStart);
                                SelectedText = String.Empty;
                                break;
                            case 1://Erase from top of screen to current
                                {
                                    int firstLine = GetLineFromCharIndex(_screenBufferStartIdx);
                                    int cursorLine = GetLineFromCharIndex(SelectionStart);

                                    // The erased region is replaced by one line break for each
                                    // screen line above the cursor, plus spaces up to the cursor
                                    // column, so the lines below keep their place.
                                    string pad = String.Empty.PadLeft((cursorLine - firstLine), '\r').PadLeft(SelectionStart - GetFirstCharIndexOfCurrentLine(), ' ');

                                    cursorLine = SelectionStart;
                                    Select(_screenBufferStartIdx, SelectionStart - _screenBufferStartIdx);
                                    SelectedText = pad;
                                }
                                break;
                            case 2://Clear Screen
                                Select(_screenBufferStartIdx, Text.Length - _screenBufferStartIdx);
                                SelectedText = String.Empty;
                                break;
                        }
                        ResetTerminalCursor();
                    }
                    break;

                case 'K':
                    {
                        if (string.IsNullOrEmpty(parms) || !parms.StartsWith("["))
                        {
                            break;
                        }

                        parms = parms.Substring(1);

                        int eraseType;
                        if (!int.TryParse(parms, out eraseType))
                        {
                            eraseType = 0;
                        }

                        // The end of the current line is its newline, or the end of the text on
                        // the last line.
                        int endOfLine = Text.IndexOf(NEWLINE, SelectionStart);
                        if (endOfLine < 0)
                        {
                            endOfLine = Text.Length;
                        }

                        int currentColumn = CurrentScreenColumn;

                        switch (eraseType)
                        {
                            case 0://Erase from current to end of line
                                Select(SelectionStart, endOfLine - SelectionStart);
                                SelectedText = String.Empty;
                                break;
                            case 1://Erase from start of line to current
                                Select(GetFirstCharIndexOfCurrentLine(), Math.Min(currentColumn, endOfLine - GetFirstCharIndexOfCurrentLine()));
                                // The erased part, up to and including the cursor, is replaced with
                                // spaces, so the characters after the cursor keep their column.
                                SelectedText = String.Empty.PadLeft(SelectionLength, ' ');
                                MoveCursorToScreenCoords(CurrentScreenRow, currentColumn - 1);
                                break;
                            case 2://Clear the whole line
                                Select(GetFirstCharIndexOfCurrentLine(), endOfLine - GetFirstCharIndexOfCurrentLine());
                                SelectedText = String.Empty;
                                MoveCursorToScreenCoords(CurrentScreenRow, currentColumn - 1);
                                break;
                        }

                        _cursor = SelectionStart;
                    }
                    break;

                case 'm': //Set Display Attributes
                    if (parms.StartsWith("["))
                    {
                        parms = parms.Substring(1);
                        // A bare "[m" resets inverse. Among the values, 7 turns inverse on, 0 or
                        // 27 turns it off, and all other values are ignored.
                        if (parms.Length > 0)
                        {
                            string[] values = parms.Split(';');

                            foreach (string value in values)
                            {
                                if (value.Equals("7"))
                                {
                                    _inverting = true;
                                    ResetTerminalCursor();
                                }
                                else if (value.Equals("0") || value.Equals("27"))
                                {
                                    _inverting = false;
                                    ResetTerminalCursor();
                                }
                            }
                        }
                        else
                        {
                            _inverting = false;
                            ResetTerminalCursor();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// This removes only the visible screen. Scrollback above _screenBufferStartIdx is kept.
        /// </summary>
        private void ClearScreen()
        {
            SelectionStart = _screenBufferStartIdx;
            SelectionLength = TextLength - SelectionStart;
            SelectedText = String.Empty;
            _cursor = SelectionStart;

            _inverting = false;
            ResetTerminalCursor();
        }

        /// <summary>
        /// GiVen the coordinates into the current screen buffer
        /// moves the cursor location to the corresponding spot
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        private void MoveCursorToScreenCoords(int row, int column)
        {
            // The row is 1-based within the screen. The column is a zero-based character offset
            // into the target line.
            if (row < 0)
            {
                throw new ArgumentOutOfRangeException("row", "Cannot move to a row number less than 1.");
            }
            if (column < 0)
            {
                throw new ArgumentOutOfRangeException("column", "Cannot move to a column number less than 1.");
            }

            int currentRow = CurrentScreenRow;

            if (row < currentRow)
            {
                //Go to previous line
                int newLineNum = GetLineFromCharIndex(SelectionStart) - (currentRow - row);
                int lineStart = GetFirstCharIndexFromLine(newLineNum);
                SelectionStart = lineStart;
            }
            else if (row > currentRow)
            {
                //If moving down is going to push the cursor below the last line, add new lines until we have a line to move to
                int lastLineNum = GetLineFromCharIndex(SelectionStart);
                int nextLineNum = lastLineNum + (row - currentRow);
                // New lines are appended until the target line exists, so moving below the end of
                // the text is allowed.
                while (GetLineFromCharIndex(Text.Length) < nextLineNum)
                {
                    AppendText(NEWLINE);
                    SelectionStart = Text.Length;
                }

                SelectionStart = GetFirstCharIndexFromLine(nextLineNum);
            }

            int end = Text.IndexOf(NEWLINE, SelectionStart);
            if (end < 0)
            {
                end = Text.Length;
            }

            //Add spaces until we get to the right column
            int lineLength = end - GetFirstCharIndexOfCurrentLine();
            // If the line is too short, it is padded with spaces. For example, a 3-character line
            // with column 10 gets 7 spaces and the caret ends at offset 10.
            if (lineLength < column)
            {
                SelectionStart = end;
                string pad = String.Empty;
                for (int i = 0; i < column - lineLength; i++)
                {
                    pad += " ";
                }

                SelectedText = pad;
                Select(SelectionStart + SelectionLength, 0);
            }
            else
            {
                SelectionStart = GetFirstCharIndexOfCurrentLine() + column;
            }

            _cursor = SelectionStart;
        }

        /// <summary>
        /// This puts the caret back at the write position and sets the colors that inserted text
        /// will take.
        /// </summary>
        private void ResetTerminalCursor()
        {
            Select(_cursor, 0);
            if (_inverting)
            {
                SelectionColor = BackColor;
                SelectionBackColor = ForeColor;
            }
            else
            {
                SelectionColor = ForeColor;
                SelectionBackColor = BackColor;
            }
        }

        private void CleanupLineBuffer()
        {
            int lineCount = GetLineFromCharIndex(Text.Length);

            // For example, with LineBufferSize 1000 and 1030 lines, 1030 > 1024, so everything
            // before line 6 is deleted and both tracked indexes move back by the deleted length.
            if (lineCount > LineBufferSize + LINE_COUNT)
            {
                //trim the line buffer back to LineBufferSize lines plus whatever is on the current screen
                int positionToTrimTo = GetFirstCharIndexFromLine(lineCount - LineBufferSize - LINE_COUNT);
                // The indexes are shifted before the delete so they keep pointing at the same
                // characters.
                if (positionToTrimTo > 0)
                {
                    _cursor -= positionToTrimTo;
                    _screenBufferStartIdx -= positionToTrimTo;
                    Select(0, positionToTrimTo);
                    SelectedText = String.Empty;
                    ResetTerminalCursor();
                }
            }
            else if (lineCount > LINE_COUNT)
            {
                //Since this terminal doesn't automatically  scroll, we want the line at the top of the scrollbar
                //to always be the top line of the current screen
                if ((lineCount - GetLineFromCharIndex(_screenBufferStartIdx)) > 0)
                {
                    _screenBufferStartIdx = GetFirstCharIndexFromLine(lineCount - LINE_COUNT + 1);
                }
            }
        }

        /// <summary>
        /// Adds text to the terminal
        /// </summary>
        /// <param name="c"></param>
        private void InsertIntoCharBuffer(char c)
        {
            _charBuffer.Add(c);

            if (_charBuffer.Count == CHAR_BUFFER_THRESHOLD)
            {
                FlushCharBuffer();
            }
        }

        /// <summary>
        /// This causes the characters in the buffer to be written to the 
        /// control. This should be called after every write to the 
        /// control since we want to show changes in reponse to commands
        /// to the terminal as soon as possible.
        /// </summary>
        private void FlushCharBuffer()
        {
            if (_charBuffer.Count == 0)
            {
                return;
            }

            // Writing starts at _cursor, not at wherever the user left the caret.
            ResetTerminalCursor();
            string bufferToWrite = new string(_charBuffer.ToArray());
            int cursorStart = SelectionStart;
            int selectionLength;

            //in the case that the cursor is at the last line but not on the end of it
            if (GetLineFromCharIndex(SelectionStart) == GetLineFromCharIndex(Text.Length))
            {
                selectionLength = Text.Length - SelectionStart;
            }
            else
            {
                //igore the newline at the end of the current line so that we don't shift
                //the existing content up a line
                selectionLength = Text.IndexOf(NEWLINE, SelectionStart) - SelectionStart;
            }

            //make sure that if we're writing over the end of the current line we don't pull content up from 
            //the next line
            selectionLength = Math.Min(selectionLength, bufferToWrite.Length);

            //Select the text we're going to be replacing
            Select(SelectionStart, selectionLength);

            SelectionColor = _inverting ? BackColor : ForeColor;
            SelectionBackColor = _inverting ? ForeColor : BackColor;
            SelectedText = bufferToWrite;
            _charBuffer.Clear();
            _cursor = cursorStart + bufferToWrite.Length;
            //We want to do a caret into the text after we write
            SelectionStart = _cursor;
        }

        /// <summary>
        /// This is 1-based: the first screen line is row 1, and rows can exceed 24 until the screen
        /// is trimmed.
        /// </summary>
        private int CurrentScreenRow
        {
            get
            {
                int screenStart = GetLineFromCharIndex(_screenBufferStartIdx);
                int currentCursorLine = GetLineFromCharIndex(SelectionStart);
                return (currentCursorLine - screenStart) + 1; //count the lines 1-24 not 0-23
            }
        }

        /// <summary>
        /// This is 1-based, so the first character of a line is column 1.
        /// </summary>
        private int CurrentScreenColumn
        {
            get
            {
                return SelectionStart - GetFirstCharIndexOfCurrentLine() + 1;
            }
        }


        /// <summary>
        /// This counts "\n" occurrences plus one. "a\nb" gives 2, and an empty string gives 1.
        /// </summary>
        private static int LineCount(string str)
        {
            int linecount = 1;
            int linepos = 0;

            while ((linepos = str.IndexOf(NEWLINE, linepos)) != -1)
            {
                linecount++;
                linepos++;
            }

            return linecount;
        }
    }
}
