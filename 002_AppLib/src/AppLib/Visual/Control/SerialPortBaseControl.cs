/*
 * Binds a group of serial-port settings combo boxes, found by name anywhere under a parent
 * element, to typed properties and to a ConfigParams snapshot. The constructor locates each
 * control, fills its choices, and only then attaches change handlers, so the initial defaults
 * raise no Change event. Every property and step skips a control that was not found. Property
 * setters raise LocalLockEventChange while they write, so changes made from code are not reported.
 * Only edits made by the user reach Change subscribers, and only when LockEventChange is also off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using AppLib.Lib;
using System.Collections;

using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.IO.Ports;
using AppLib.Lib.Comm;
using static UtilsLib.StringUtils;
using System.Management;

namespace AppLib.Visual.Control
  {
  public class SerialPortBaseControl
		{
		#region Controls
		private ComboBox SerialPort_Port = null;
		private ComboBox SerialPort_Baudrate = null;
		private ComboBox SerialPort_Parity = null;
		private ComboBox SerialPort_DataBits = null;
		private ComboBox SerialPort_StopBits = null;

		private System.Windows.Controls.Control SerialPort_PortLabel = null;
		private System.Windows.Controls.Control SerialPort_BaudrateLabel = null;
		private System.Windows.Controls.Control SerialPort_ParityLabel = null;
		private System.Windows.Controls.Control SerialPort_DataBitsLabel = null;
		private System.Windows.Controls.Control SerialPort_StopBitsLabel = null;
		#endregion

		private string _Baudrate;
		protected bool LocalLockEventChange = false;
		public string CommPort
			{
			// Reads the port name from the Tag of the StackPanel that SetPortNames built for each
			// item, not from the visible labels, so the description text never leaks into the
			// value.
			get { string res = string.Empty; if (SerialPort_Port != null) { if (SerialPort_Port.SelectedItem != null) res = ((StackPanel) SerialPort_Port.SelectedItem).Tag.ToString(); } return res; }
			// Scans every item and selects the one whose tag matches; an unknown name leaves the
			// current selection as it was.
			set { LocalLockEventChange = true; try { if (SerialPort_Port != null) { for (int i = 0; i < SerialPort_Port.Items.Count; i++) { if (((StackPanel)SerialPort_Port.Items[i]).Tag.ToString() == value) SerialPort_Port.SelectedIndex = i; } } } finally { LocalLockEventChange = false; } }
			}

		public Parity Parity
			{
			// The Tag holds the Parity enum value that SetParity attached, so no text parsing is
			// needed.
			get { Parity res = Parity.None; if (SerialPort_Parity != null) { if (SerialPort_Parity.SelectedItem != null) res = (Parity)((Label)SerialPort_Parity.SelectedItem).Tag; } return res; }
			set { LocalLockEventChange = true; try { if (SerialPort_Parity != null) { for (int i = 0; i < SerialPort_Parity.Items.Count; i++) { if ((Parity)((Label)SerialPort_Parity.Items[i]).Tag == value) SerialPort_Parity.SelectedIndex = i; } } } finally { LocalLockEventChange = false; } }
			}

		public int Baudrate
			{
			// The baud combo is editable, so its text may be anything the user typed; text that is
			// not an integer, such as "abc", falls back to 9600.
			get { int bd; int res = 9600; if (SerialPort_Baudrate !=null) if (int.TryParse(SerialPort_Baudrate.Text, out bd)) res = bd; return res; }
			// Stores _Baudrate before writing Text so SerialPort_TextChanged sees equal strings
			// and skips its change report.
			set { LocalLockEventChange = true; try { if (SerialPort_Baudrate != null) { _Baudrate = value.ToString(); SerialPort_Baudrate.Text = _Baudrate; } } finally { LocalLockEventChange = false; } }
			}

		public int StopBits
			{
			// Falls back to one stop bit when the text does not parse.
			get { int b; int res = 1; if (SerialPort_StopBits != null) if (int.TryParse(SerialPort_StopBits.Text, out b)) res = b; return res; }
			set { LocalLockEventChange = true; try { if (SerialPort_StopBits != null) SerialPort_StopBits.Text = value.ToString(); } finally { LocalLockEventChange = false; } }
			}

		public int DataBits
			{
			// Falls back to 8, a serial line's default, when the text does not parse.
			get { int b; int res = 8; if (SerialPort_DataBits != null) if (int.TryParse(SerialPort_DataBits.Text, out b)) res = b; return res; }
			set { LocalLockEventChange = true; try { if (SerialPort_DataBits != null) SerialPort_DataBits.Text = value.ToString(); } finally { LocalLockEventChange = false; } }
			}

    /// <summary>
    /// ORs together the changed flags from each ConfigParams setter, so the result is true if any
    /// key changed. Baud rate is written only when its text parses. Data and stop bits are written
    /// as raw strings, and the Config setter reads them back with GetInt.
    /// </summary>
    private bool ModifyConfig(ConfigParams config)
      {
      int i;
      bool bChanged = false;
      if (SerialPort_Port != null) bChanged |= config.SetString(NetUtils.cfgComPort, CommPort);
      if (SerialPort_Baudrate != null)
        { if (int.TryParse(SerialPort_Baudrate.Text, out i)) bChanged |= config.SetInt(NetUtils.cfgBaudrate, i); }
      if (SerialPort_Parity != null)
        {
        if (SerialPort_Parity.SelectedItem != null)
          {
          Parity p = (Parity)((Label)SerialPort_Parity.SelectedItem).Tag;
          // Parity is stored as the string from CommSerial.Parity_ToString, and the Config setter
          // reads it back with StringToParity.
          bChanged |= config.SetString(NetUtils.cfgParity, CommSerial.Parity_ToString(p));
          }
        }
      if (SerialPort_DataBits != null) bChanged |= config.SetString(NetUtils.cfgDataBits, SerialPort_DataBits.Text);
      if (SerialPort_StopBits != null) bChanged |= config.SetString(NetUtils.cfgStopBits, SerialPort_StopBits.Text);
      return bChanged;
      }

    public ConfigParams Config
      {
      get
        {
        // A fresh ConfigParams is filled on each read, so the changed flag from ModifyConfig
        // carries no meaning here and is dropped.
        ConfigParams config = new ConfigParams();
        ModifyConfig(config);
        return config;
        }
      set
        {
        string s;
        // Applies only the keys present in the supplied config and leaves other controls
        // untouched. Each assignment goes through a property setter, so none of them raises
        // Change.
        if (value.GetString(NetUtils.cfgComPort, out s)) CommPort = s;
        int i;
        if (value.GetInt(NetUtils.cfgBaudrate, out i)) Baudrate = i;
        if (value.GetString(NetUtils.cfgParity, out s)) Parity = CommSerial.StringToParity(s);
        if (value.GetInt(NetUtils.cfgDataBits, out i)) DataBits = i;
        if (value.GetInt(NetUtils.cfgStopBits, out i)) StopBits = i;
        }
      }

    public override string ToString()
      {
      return Config.ToString();
      }

    /// <summary>
    /// External switch that mutes Change; DoChange also checks the internal LocalLockEventChange
    /// flag set by the property setters.
    /// </summary>
    public bool LockEventChange { get; set; } = false;
    /// <summary>
    /// Handshake, Dtr and Rts are declared, but the handlers in this class raise only the first
    /// five values.
    /// </summary>
    public enum ChangeEvent { Port, Baudrate, Parity, DataBits, StopBits, Handshake, Dtr, Rts }
    public delegate void ChangeEventHandler(ChangeEvent ev);
    public event ChangeEventHandler Change;

    private void DoChange(ChangeEvent ev)
      {
      if (!LockEventChange && !LocalLockEventChange) { if (Change != null) Change(ev); }
      }

    /// <summary>
    /// Names the WMI property whose text is shown beside each port; returning null or empty turns
    /// off the WMI lookup entirely.
    /// </summary>
    public virtual string PortDecriptionItem()
      {
      return "Description";
      }

    public virtual void SetPortNames()
      {
      if (SerialPort_Port != null)
        {
        string descName = PortDecriptionItem();
        // Only ports that the serial API reports are listed; WMI entries serve only to attach a
        // description to them.
        List<string> comPorts = new List<string>(System.IO.Ports.SerialPort.GetPortNames());
        SortedList<string, string> sorted = new SortedList<string,string>(comPorts.Count);

        if (!string.IsNullOrEmpty(descName))
          {
          try
            {
            // Matches Plug and Play devices whose caption contains "(COM".
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
              {
              ManagementObjectCollection found = searcher.Get();
              List<ManagementBaseObject> res = found.Cast<ManagementBaseObject>().ToList();
              foreach (ManagementBaseObject o in res)
                {
                string s = o["Caption"].ToString();
                int i = s.IndexOf("(COM");
                // Example: for the caption "Dev (COM3)", i points at "(" and j at ")". The test j
                // > i + 4 requires at least one character after "COM", and Substring(i + 1, j - i
                // - 1) yields "COM3".
                int j = s.IndexOf(")", i);
                if (j > i + 4)
                  {
                  s = s.Substring(i + 1, j - i - 1);
                  if (comPorts.Contains(s))
                    {
                    // Removing the port both stops a second device with the same name from
                    // reaching SortedList.Add, which throws on a duplicate key, and keeps the
                    // later loop from adding it again.
                    comPorts.Remove(s);
                    sorted.Add(s, o[descName].ToString());
                    }
                  }
                }
              // The query's objects hold COM resources until disposed.
              res.ForEach(o => o.Dispose());
              found.Dispose();
              }
            }
          catch { }
          }
        foreach(string comPort in comPorts)
          {
          sorted.Add(comPort, string.Empty);
          }

        SerialPort_Port.Items.Clear();
        // SortedList orders the ports by string comparison, so "COM10" comes before "COM2".
        foreach(KeyValuePair<string, string> kv in sorted)
          {
          StackPanel sp = new StackPanel();
          sp.Orientation = Orientation.Horizontal;
          sp.VerticalAlignment = VerticalAlignment.Center;
          sp.Tag = kv.Key;
          sp.Margin = new Thickness(0, -2, 0, 0);
          Label lb = new Label();
          lb.Content = kv.Key;
          lb.VerticalAlignment = VerticalAlignment.Center;
          sp.Children.Add(lb);
          if (!string.IsNullOrEmpty(kv.Value))
            {
            lb = new Label();
            lb.Content = kv.Value;
            lb.VerticalAlignment = VerticalAlignment.Center;
            lb.Margin = new Thickness(5, 0, 0, 0);
            lb.Foreground = SystemColors.GrayTextBrush;
            sp.Children.Add(lb);
            }
          SerialPort_Port.Items.Add(sp);
          }
        if (SerialPort_Port.Items.Count > 0)
          {
          // Selecting the first port here raises no Change during construction, because the
          // handler is attached afterwards.
          SerialPort_Port.SelectedIndex = 0;
          }
        }
      }

    public virtual void SetParity()
      {
      if (SerialPort_Parity != null)
        {
        SerialPort_Parity.Items.Clear();
        List<object[]> pl = new List<object[]>(10);
        // List order fixes the item indices, and index 0, Parity.None, becomes the default
        // selection below.
        pl.Add(new object[] { "bez parity", Parity.None });
        pl.Add(new object[] { "sudá", Parity.Even });
        pl.Add(new object[] { "lichá", Parity.Odd });
        pl.Add(new object[] { "1", Parity.Mark });
        pl.Add(new object[] { "0", Parity.Space });
        foreach (object[] o in pl)
					{
          Label l = new Label();
          // The display text is passed through WpfLib.Lib.LStr before it is shown, while the Tag
          // keeps the enum value.
          l.Content = WpfLib.Lib.LStr((string)o[0]);
          l.Tag = o[1];
          SerialPort_Parity.Items.Add(l);
					}
        SerialPort_Parity.SelectedIndex = 0;
        }
      }

    public virtual int[] GetBaudrateList()
      {
      return new int[] { 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200 };
      }

    public virtual void SetBaudrate()
      {
      if (SerialPort_Baudrate != null)
        {
        // Making the combo editable lets the user type a rate that is not in the list.
        SerialPort_Baudrate.IsReadOnly = false;
        SerialPort_Baudrate.IsEditable = true;
        int[] list = GetBaudrateList();
        SerialPort_Baudrate.Items.Clear();
        foreach (int i in list)
          {
          SerialPort_Baudrate.Items.Add(i.ToString());
          }
        // Goes through the property setter so that _Baudrate matches the displayed text from the
        // start.
        Baudrate = 9600;
        }
      }

    public virtual void SetDataBits()
      {
      if (SerialPort_DataBits != null)
        {
        SerialPort_DataBits.Items.Add(8);
        SerialPort_DataBits.Items.Add(7);
        SerialPort_DataBits.Text = "8";
        }
      }

    public virtual void SetStopBits()
      {
      if (SerialPort_StopBits != null)
        {
        SerialPort_StopBits.Items.Add(1);
        SerialPort_StopBits.Items.Add(2);
        SerialPort_StopBits.Text = "1";
        }
      }

    public SerialPortBaseControl(DependencyObject parent)
      {
      // Each control is looked up by name under the given parent. A control that is missing leaves
      // its field null, and every member of this class then skips it.
      SerialPort_Port = WpfLib.Lib.FindChild<ComboBox>(parent, "SerialPort_Port");
      SerialPort_PortLabel = WpfLib.Lib.FindChild<Label>(parent, "SerialPort_PortLabel");
      SerialPort_Baudrate = WpfLib.Lib.FindChild<ComboBox>(parent, "SerialPort_Baudrate");
      SerialPort_BaudrateLabel = WpfLib.Lib.FindChild<Label>(parent, "SerialPort_BaudrateLabel");
      SerialPort_Parity = WpfLib.Lib.FindChild<ComboBox>(parent, "SerialPort_Parity");
      SerialPort_ParityLabel = WpfLib.Lib.FindChild<Label>(parent, "SerialPort_ParityLabel");
      SerialPort_DataBits = WpfLib.Lib.FindChild<ComboBox>(parent, "SerialPort_DataBits");
      SerialPort_DataBitsLabel = WpfLib.Lib.FindChild<Label>(parent, "SerialPort_DataBitsLabel");
      SerialPort_StopBits = WpfLib.Lib.FindChild<ComboBox>(parent, "SerialPort_StopBits");
      SerialPort_StopBitsLabel = WpfLib.Lib.FindChild<Label>(parent, "SerialPort_StopBitsLabel");

      SetPortNames();
      SetBaudrate();
      SetParity();
      SetDataBits();
      SetStopBits();
      if (SerialPort_Port != null) SerialPort_Port.SelectionChanged += SerialPort_SelectionChanged;
      // The baud combo is editable, so its typing is caught through the TextChanged routed event
      // from its inner text box rather than through SelectionChanged.
      if (SerialPort_Baudrate != null) SerialPort_Baudrate.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(SerialPort_TextChanged));
      if (SerialPort_Parity != null) SerialPort_Parity.SelectionChanged += SerialPort_SelectionChanged;
      if (SerialPort_DataBits != null) SerialPort_DataBits.SelectionChanged += SerialPort_SelectionChanged;
      if (SerialPort_StopBits != null) SerialPort_StopBits.SelectionChanged += SerialPort_SelectionChanged;
      }

    /// <summary>
    /// One handler serves all four selection combos and maps the sender to its ChangeEvent value.
    /// </summary>
    private void SerialPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
      if (sender == SerialPort_Port) DoChange(ChangeEvent.Port);
      if (sender == SerialPort_Parity) DoChange(ChangeEvent.Parity);
      if (sender == SerialPort_DataBits) DoChange(ChangeEvent.DataBits);
      if (sender == SerialPort_StopBits) DoChange(ChangeEvent.StopBits);
      }

    private void SerialPort_TextChanged(object sender, TextChangedEventArgs e)
      {
      if (sender == SerialPort_Baudrate)
        {
        string text = SerialPort_Baudrate.Text;
        // Comparing against the last known text reports only real changes and ignores text the
        // setter already recorded.
        if (text != _Baudrate)
          {
          _Baudrate = text;
          if (!LockEventChange && !LocalLockEventChange)
            {
            // Defers the Change call to a later dispatcher turn, after the current text update has
            // finished. DoChange checks both locks again when the call runs.
            SerialPort_Baudrate.Dispatcher.BeginInvoke(new Action(()=>{DoChange(ChangeEvent.Baudrate);}));
            }
          }
        }
      }
    }
  }
