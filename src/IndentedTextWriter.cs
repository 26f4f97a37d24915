/*
 * Wraps another TextWriter and prefixes each line with IndentLevel copies of an indent string. The
 * indent is written lazily: every WriteLine overload records that a line has ended, and the next
 * Write or WriteLine emits the indent first, so changing IndentLevel between lines affects only
 * lines not yet started. Only WriteLine calls count as line ends, so a line break inside a string
 * passed to Write gets no indent after it. Encoding, NewLine, Flush and Close all forward to the
 * wrapped writer.
 */
using System.IO;
using System.Text;
using System.Globalization;

class IndentedTextWriter : TextWriter
{
    int _indentLevel = 0;
    public int IndentLevel
    {
        get { return _indentLevel; }
        set
        {
            // Negative levels are clamped, so decrementing past zero (0 minus 1) leaves the level
            // at 0 instead of failing.
            if (value < 0)
                value = 0;
            _indentLevel = value;
        }
    }

    readonly TextWriter _writer;
    public TextWriter InnerWriter
    {
        get { return _writer; }
    }

    readonly string _tab;
    internal string IndentString
    {
        get { return _tab; }
    }

    /// <summary>
    /// True when a line has ended and its indent is still owed; it starts false, so the first line
    /// written is never indented.
    /// </summary>
    bool _startOfLine;
    public const string DefaultIndent = "    ";

    public IndentedTextWriter(TextWriter writer)
        : this(writer, DefaultIndent)
    {
    }

    /// <summary>
    /// The invariant culture sets this writer's FormatProvider, but numbers are formatted by the
    /// wrapped writer's own Write overloads and so follow that writer's provider.
    /// </summary>
    public IndentedTextWriter(TextWriter writer, string tab)
        : base(CultureInfo.InvariantCulture)
    {
        _writer = writer;
        _tab = tab;
        _indentLevel = 0;
        _startOfLine = false;
    }

    public override Encoding Encoding
    {
        get { return _writer.Encoding; }
    }

    public override string NewLine
    {
        get { return _writer.NewLine; }
        set { _writer.NewLine = value; }
    }

    public override void Close()
    {
        _writer.Close();
    }

    public override void Flush()
    {
        _writer.Flush();
    }

    /// <summary>
    /// Writes the indent unconditionally and leaves the pending flag as it is, unlike
    /// WriteIndentIfPending; at level 2 with the default four-space indent it writes eight spaces.
    /// </summary>
    internal void WriteIndent()
    {
        for (int i = 0; i < _indentLevel; i++)
        {
            _writer.Write(_tab);
        }
    }

    /// <summary>
    /// Being virtual, it lets a subclass override how the owed indent is emitted; every Write and
    /// WriteLine override calls it before forwarding.
    /// </summary>
    protected virtual void WriteIndentIfPending()
    {
        if (_startOfLine)
        {
            for (int i = 0; i < _indentLevel; i++)
            {
                _writer.Write(_tab);
            }
            _startOfLine = false;
        }
    }
    #region Write
    /// <summary>
    /// Each overload emits any owed indent, then forwards unchanged; none sets the pending flag,
    /// since a plain write never ends a line.
    /// </summary>
    public override void Write(bool value)
    {
        WriteIndentIfPending();
        _writer.Write(value);
    }

    public override void Write(char value)
    {
        WriteIndentIfPending();
        _writer.Write(value);
    }

    public override void Write(char[] buffer)
    {
        WriteIndentIfPending();
        _writer.Write(buffer);
    }

    public override void Write(double value)
    {
        WriteIndentIfPending();
        _writer.Write(value);
    }

    public override void Write(int value)
    {
        WriteIndentIfPending();
        _writer.Write(value);
    }

    public override void Write(long value)
    {
        WriteIndentIfPending();
        _writer.Write(value);
    }

    public override void Write(object value)
    {
        WriteIndentIfPending();
        _writer.Write(value);
    }

    public override void Write(float value)
    {
        WriteIndentIfPending();
        _writer.Write(value);
    }

    public override void Write(string value)
    {
        WriteIndentIfPending();
        _writer.Write(value);
    }

    public override void Write(string format, object arg0)
    {
        WriteIndentIfPending();
        _writer.Write(format, arg0);
    }

    public override void Write(string format, params object[] arg)
    {
        WriteIndentIfPending();
        this._writer.Write(format, arg);
    }

    public override void Write(string format, object arg0, object arg1)
    {
        WriteIndentIfPending();
        this._writer.Write(format, arg0, arg1);
    }

    public override void Write(char[] buffer, int index, int count)
    {
        WriteIndentIfPending();
        this._writer.Write(buffer, index, count);
    }

    #endregion

    #region WriteLine

    /// <summary>
    /// Even an empty line gets any owed indent written before its line break, so blank lines inside
    /// an indented block carry trailing indent characters.
    /// </summary>
    public override void WriteLine()
    {
        WriteIndentIfPending();
        _writer.WriteLine();
        // Set after the line break so the indent lands on the following line, not this one.
        _startOfLine = true;
    }

    public override void WriteLine(bool value)
    {
        WriteIndentIfPending();
        _writer.WriteLine(value);
        _startOfLine = true;
    }

    public override void WriteLine(char value)
    {
        WriteIndentIfPending();
        _writer.WriteLine(value);
        _startOfLine = true;
    }

    public override void WriteLine(double value)
    {
        WriteIndentIfPending();
        _writer.WriteLine(value);
        _startOfLine = true;
    }

    public override void WriteLine(char[] buffer)
    {
        WriteIndentIfPending();
        _writer.WriteLine(buffer);
        _startOfLine = true;
    }

    public override void WriteLine(int value)
    {
        WriteIndentIfPending();
        _writer.WriteLine(value);
        _startOfLine = true;
    }

    public override void WriteLine(long value)
    {
        WriteIndentIfPending();
        _writer.WriteLine(value);
        _startOfLine = true;
    }

    public override void WriteLine(object value)
    {
        WriteIndentIfPending();
        _writer.WriteLine(value);
        _startOfLine = true;
    }

    public override void WriteLine(float value)
    {
        WriteIndentIfPending();
        _writer.WriteLine(value);
        _startOfLine = true;
    }

    public override void WriteLine(string value)
    {
        WriteIndentIfPending();
        _writer.WriteLine(value);
        _startOfLine = true;
    }

    public override void WriteLine(uint value)
    {
        WriteIndentIfPending();
        _writer.WriteLine(value);
        _startOfLine = true;
    }

    public override void WriteLine(string format, object arg0)
    {
        WriteIndentIfPending();
        _writer.WriteLine(format, arg0);
        _startOfLine = true;
    }

    public override void WriteLine(string format, params object[] arg)
    {
        WriteIndentIfPending();
        this._writer.WriteLine(format, arg);
        _startOfLine = true;
    }

    public override void WriteLine(string format, object arg0, object arg1)
    {
        WriteIndentIfPending();
        this._writer.WriteLine(format, arg0, arg1);
        _startOfLine = true;
    }

    public override void WriteLine(char[] buffer, int index, int count)
    {
        WriteIndentIfPending();
        this._writer.WriteLine(buffer, index, count);
        _startOfLine = true;
    }

    #endregion

    /// <summary>
    /// Writes value and a line break with no indent and without setting the pending flag, so the
    /// line after it is indented only if an indent was already owed before this call.
    /// </summary>
    public void WriteRaw(string value)
    {
        this._writer.WriteLine(value);
    }
}
