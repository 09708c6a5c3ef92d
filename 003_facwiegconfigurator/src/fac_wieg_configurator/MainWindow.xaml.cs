/*
 * A WPF main window that configures a Wiegand interface device over a serial port through
 * FacWiegComm. It switches between connection, monitor and settings pages in a tab control whose
 * headers are hidden. A one-second timer watches the system port list and reruns port detection
 * when the list changes. The port picked by detection or by hand is passed to Connect. After
 * connecting, the device configuration is loaded into the form and a polling loop reports live
 * state. The Config property converts between the form's boxes and a FacWiegDevice.Configuration
 * for the read, write and default commands. Paired master and slave boxes mirror each other, and
 * each edit compares the form with originalConfig to highlight the write button. The window is
 * also a log sink that prints entries into the console list.
 */
namespace fac_wieg_configurator
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;
    using System.Windows.Documents;
    using WpfLib.Controls;
    using System.IO.Ports;
    using UtilsLib;
    using UtilsLib.ThreadTools;
    using System.Text.RegularExpressions;
    using FacWiegConfigurator;
    using WpfLib.Dialog;

    public partial class MainWindow : Window, LogInterface
    {
        /// <summary>
        /// The one communication object for the window. Its State gates port rescans, connect calls
        /// and the read, write and default buttons. It is built with a DispatcherHandler over this
        /// window's Dispatcher at Normal priority.
        /// </summary>
        private FacWiegComm Comm;

        /// <summary>
        /// Maps the Wiegand bits combo index to the stored value and back. In the Config getter,
        /// index 1 gives 26; the setter searches this array for the device value to choose the
        /// index.
        /// </summary>
        private readonly byte[] wiegandBitsConverter = new byte[] { 0, 26, 27 };

        /// <summary>
        /// Only a run of 1 to 6 digits passes here; the Modbus verify methods check the numeric
        /// range afterwards.
        /// </summary>
        private readonly Regex mbAddressTest = new Regex("^[0-9]{1,6}$");
        /// <summary>
        /// One of X, Y, M or S followed by 1 to 4 digits, tested after the text is trimmed and
        /// upper-cased.
        /// </summary>
        private readonly Regex fatRelayTest = new Regex("^[XYMS][0-9]{1,4}$");
        /// <summary>
        /// Starts with R, D or F followed by 1 to 5 digits; fatRegisterVerify then parses
        /// everything after the first letter and checks it against 0 to 65535.
        /// </summary>
        private readonly Regex fatRegisterTest = new Regex("^[RDF][0-9]{1,5}");
        /// <summary>
        /// Finds the first digit, where fatekRegStringToIndex splits a Fatek name into its letters
        /// and its number.
        /// </summary>
        private readonly Regex findDigit = new Regex("[0-9]");


        /// <summary>
        /// Foreground for valid address boxes and normal console lines; BadColor marks invalid
        /// boxes, logged errors and device faults.
        /// </summary>
        private System.Windows.Media.Brush OkColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
        private System.Windows.Media.Brush BadColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);

        /// <summary>
        /// Created in FrmMain_Loaded; ticks every second to compare the system port list with the
        /// combo items.
        /// </summary>
        private DispatcherTimer portTestTimer = null;
        /// <summary>
        /// Set while a detection runs, so any detectCommPort request made in the meantime does
        /// nothing. It is read and written only inside the dispatcher callback.
        /// </summary>
        private bool detectCommPort_running = false;
        /// <summary>
        /// Result of the last port detection, or null when none was found; CommPort and
        /// enableConnection use it when autodetect is selected.
        /// </summary>
        private String detectedCommPort = null;

        /// <summary>
        /// The previous poll result of the current session, used to log an ID only when it changes;
        /// reset to null on each successful connect.
        /// </summary>
        private FacWiegDevice.CmdStateData lastState = null;

        /// <summary>
        /// Whether the form currently differs from originalConfig; the write button colors change
        /// only when this value flips.
        /// </summary>
        private bool configChanged = false;
        /// <summary>
        /// The baseline the form is compared with: the configuration last loaded from or written to
        /// the device, or, before that, a snapshot taken on the first updateConfigChanged call.
        /// </summary>
        private FacWiegDevice.Configuration originalConfig = null;

        public MainWindow()
        {
            InitializeComponent();
            Comm = new FacWiegComm(new DispatcherHandler(Dispatcher, DispatcherPriority.Normal));
        }

        private void FrmMain_Loaded(object sender, RoutedEventArgs e)
        {
            // A style that collapses every tab item hides the page headers, so the page shown is
            // chosen only by code setting tabContent.SelectedItem.
            Style myTabStyle = new Style();
            myTabStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            tabContent.ItemContainerStyle = myTabStyle;

            // No port has been detected yet, so the buttons are enabled here only in manual mode
            // when the combo already has text.
            enableConnection();

            // The list is filled before detection starts, so a detected port can be preselected if
            // it is in the list.
            updateCommPortList();
            detectCommPort();

            // DispatcherTimer ticks run on the UI thread, so portTest_Tick can read the combo
            // items directly.
            portTestTimer = new DispatcherTimer();
            portTestTimer.Interval = TimeSpan.FromMilliseconds(1000);
            portTestTimer.Tick += new EventHandler(portTest_Tick);
            portTestTimer.Start();

            // These handlers are attached to the inner EditControl of the address boxes; each one
            // copies its text into the partner box on the other protocol tab.
            edtFMaddr.EditControl.TextChanged += new TextChangedEventHandler(edtFMaddr_TextChanged);
            edtFSaddr.EditControl.TextChanged += new TextChangedEventHandler(edtFSaddr_TextChanged);
            edtMMaddr.EditControl.TextChanged += new TextChangedEventHandler(edtMMaddr_TextChanged);
            edtMSaddr.EditControl.TextChanged += new TextChangedEventHandler(edtMSaddr_TextChanged);

            // The timeout and delay boxes only need the change check, with no mirroring.
            edtResponseTimeout.EditControl.TextChanged += new TextChangedEventHandler(textBox_TextChanged);
            edtResponseDelay.EditControl.TextChanged += new TextChangedEventHandler(textBox_TextChanged);

            // The console is cleared before this window registers as a log provider, so only
            // entries written from now on appear.
            lstConsole.Items.Clear();
            Log.LogProvider.Add(this);
        }

        /// <summary>
        /// Builds a configuration from the form and compares it with originalConfig through
        /// Configuration.Equals, then updates the write button colors. On the first call with no
        /// baseline, it stores the current form as the baseline, so nothing counts as changed.
        /// Yellow marks unsaved edits, and white means the form matches the baseline.
        /// </summary>
        private void updateConfigChanged()
        {
            bool changed = false;
            if (originalConfig == null)
            {
                originalConfig = this.Config;
            }
            else
            {
                FacWiegDevice.Configuration config = this.Config;
                if (!config.Equals(originalConfig))
                {
                    changed = true;
                }
            }

            // Colors are touched only when the changed state flips, so repeated edits with the
            // same result do no UI work.
            if (changed != this.configChanged)
            {
                this.configChanged = changed;
                if (changed)
                {
                    writeIcon.Foreground = Brushes.Yellow;
                    writeText.Foreground = Brushes.Yellow;
                }
                else
                {
                    writeIcon.Foreground = Brushes.White;
                    writeText.Foreground = Brushes.White;
                }
            }
        }

        /// <summary>
        /// The Fatek master and slave tabs share one address, so typing in either box copies the
        /// text to the other. The IsInitialized check skips this while the window is still being
        /// built.
        /// </summary>
        private void edtFMaddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.IsInitialized)
            {
                edtFSaddr.Text = edtFMaddr.Text;
                updateConfigChanged();
            }
        }
        private void edtFSaddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.IsInitialized)
            {
                edtFMaddr.Text = edtFSaddr.Text;
                updateConfigChanged();
            }
        }
        /// <summary>
        /// The same mirroring for the Modbus address boxes, copied through Value rather than Text.
        /// </summary>
        private void edtMMaddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.IsInitialized)
            {
                edtMSaddr.Value = edtMMaddr.Value;
                updateConfigChanged();
            }
        }
        private void edtMSaddr_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.IsInitialized)
            {
                edtMMaddr.Value = edtMSaddr.Value;
                updateConfigChanged();
            }
        }
        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            updateConfigChanged();
        }

        /// <summary>
        /// Rescans only while the connection is idle. The lists differ if their counts differ or if
        /// any name differs at the same position, so a reorder also counts. For example, ports
        /// [COM1, COM3] against items [COM1, COM4] rebuild the list and restart detection.
        /// </summary>
        private void portTest_Tick(object sender, EventArgs e)
        {

            if (Comm.State == FacWiegComm.CommState.Idle)
            {
                bool changed = false;
                string[] ports = SerialPort.GetPortNames();

                if (ports.Length != lstCommPorts.Items.Count)
                {
                    changed = true;
                }
                else
                {
                    for (int i = 0; i < ports.Length; i++)
                        if (ports[i] != lstCommPorts.Items[i].ToString()) changed = true;
                }

                if (changed)
                {
                    updateCommPortList();
                    detectCommPort();
                }
            }
        }

        /// <summary>
        /// Enables the three buttons that need a port. In autodetect mode they are enabled only
        /// when detection found a port; in manual mode, only when the combo text is not blank. Does
        /// nothing until the window is initialized.
        /// </summary>
        private void enableConnection()
        {
            if (this.IsInitialized)
            {
                bool button_en = false;

                if (radioAutodetect.IsChecked == true)
                {
                    button_en = !String.IsNullOrWhiteSpace(detectedCommPort);
                }
                else
                {
                    button_en = !String.IsNullOrWhiteSpace(lstCommPorts.Text);
                }

                btnConnectionNext.IsEnabled = button_en;
                btnMonitor.IsEnabled = button_en;
                btnSettings.IsEnabled = button_en;
            }
        }

        /// <summary>
        /// Runs detection on the dispatcher as an async lambda, so the UI keeps responding while
        /// Comm.DetectPort is awaited. The running flag drops repeated requests, such as timer
        /// ticks during a slow search, instead of queueing them.
        /// </summary>
        private void detectCommPort()
        {
            Dispatcher.BeginInvoke((Action)(async () =>
            {
                if (!detectCommPort_running)
                {
                    try
                    {
                        detectCommPort_running = true;

                        String commPort = await Comm.DetectPort();
                        // A null result shows the searching text, and detectedCommPort is
                        // overwritten with null below.
                        if (commPort == null)
                            edtPortFound.Text = Properties.Strings.strSearchingPort;
                        else
                        {
                            edtPortFound.Text = String.Format(Properties.Strings.strFoundPort, commPort);
                            // A found port is put into the combo only when the combo is empty and
                            // the list contains that port, so a port the user typed or chose is
                            // not replaced.
                            if (String.IsNullOrWhiteSpace(lstCommPorts.Text))
                            {
                                if (lstCommPorts.Items.Contains(commPort))
                                {
                                    lstCommPorts.Text = commPort;
                                }
                            }
                        }

                        this.detectedCommPort = commPort;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                    finally
                    {
                        // Runs on success, failure and an empty result alike, so the buttons
                        // follow the new detectedCommPort and the next detection is allowed.
                        enableConnection();
                        detectCommPort_running = false;
                    }
                }
            }));
        }

        /// <summary>
        /// Rebuilds the combo items from the system port names in the order returned; portTest_Tick
        /// later compares them position by position.
        /// </summary>
        private void updateCommPortList()
        {
            string[] ports = SerialPort.GetPortNames();

            lstCommPorts.Items.Clear();
            foreach (string port in ports) lstCommPorts.Items.Add(port);
        }

        /// <summary>
        /// The port passed to Connect: the detected port in autodetect mode, otherwise the combo
        /// text. enableConnection keeps the connect buttons disabled while this is blank.
        /// </summary>
        private String CommPort
        {
            get
            {
                if (radioAutodetect.IsChecked == true) return detectedCommPort;
                else return lstCommPorts.Text;
            }
        }

        /// <summary>
        /// Turns a zero-based index and a register class into a six-digit Modbus address: the index
        /// plus one plus a class offset. For example, HOLDING_REGISTERS with index 9 gives 400010,
        /// and COIL with index 4 gives 000005. Any other class, NONE included, gives an empty
        /// string, which the verify methods accept.
        /// </summary>
        private String modbusIndexToString(FacWiegDevice.Configuration.ModbusRegisterClass dataClass, UInt32 dataIndex)
        {

            int modbusAddr = (int)dataIndex + 1;

            switch (dataClass)
            {
                case FacWiegDevice.Configuration.ModbusRegisterClass.COIL:
                    break;
                case FacWiegDevice.Configuration.ModbusRegisterClass.DISCRETE_INPUTS:
                    modbusAddr += 100000;
                    break;
                case FacWiegDevice.Configuration.ModbusRegisterClass.INPUT_REGISTERS:
                    modbusAddr += 300000;
                    break;
                case FacWiegDevice.Configuration.ModbusRegisterClass.HOLDING_REGISTERS:
                    modbusAddr += 400000;
                    break;
                default:
                    modbusAddr = -1;
                    break;
            }
            if (modbusAddr < 0) return string.Empty;
            // The D6 format pads coil addresses with leading zeros, so every address has six
            // digits.
            return string.Format("{0,6:D6}", modbusAddr);
        }

        /// <summary>
        /// Joins the letters and the number without padding, so R and 100 give R100. An empty
        /// letter part gives an empty string, whatever the index.
        /// </summary>
        private String fatekIndexToString(String fatekEL, UInt32 index)
        {
            if (String.IsNullOrEmpty(fatekEL)) return string.Empty;
            return string.Format("{0}{1}", fatekEL, index);
        }


        /// <summary>
        /// The getter reads the form into a new Configuration, and the setter writes a
        /// Configuration back into every box. The getter takes the address and register fields only
        /// from the master boxes (Fatek or Modbus, by protocol), because the slave boxes mirror
        /// them.
        /// </summary>
        private FacWiegDevice.Configuration Config
        {
            get
            {

                FacWiegDevice.Configuration config = new FacWiegDevice.Configuration();
                try
                {
                    // TryParse leaves 0 when the text is not a number, so a blank baud rate is
                    // stored as 0 instead of throwing.
                    UInt32.TryParse(cbxBaudrate.Text, out config.Port_Baudrate);
                    // The parity enum is taken directly from the combo position, so the item order
                    // has to match the enum values.
                    config.Port_Parity = (FacWiegDevice.Configuration.Parity)cbxParity.SelectedIndex;
                    UInt32.TryParse(cbxDataBits.Text, out config.Port_DataBits);

                    UInt32.TryParse(edtResponseTimeout.Text, out config.Protocol_ResponseTimeout);
                    UInt32.TryParse(edtResponseDelay.Text, out config.Protocol_ResponseDelay);

                    config.Wiegand_DataSwap = (UInt32)(cbxWiegandSwap.SelectedIndex > 0 ? 1 : 0);
                    // Throws when no item is selected (index -1). The catch below logs the
                    // exception, and the fields filled so far are returned with the rest at their
                    // defaults.
                    config.Wiegand_Bits = wiegandBitsConverter[cbxWiegandBits.SelectedIndex];
                    // The Tag holds the size in registers ("2" or "6"), so the displayed label can
                    // change without affecting the stored value.
                    string tag = ((ComboBoxItem)cbxWiegandDataSize.SelectedItem).Tag.ToString();
                    UInt32.TryParse(tag, out config.Wiegand_DataSize);

                    bool fatek = false;

                    // True for both Fatek tabs; it chooses which address box is read.
                    if (tabProtocol.SelectedItem == tabFatekMaster)
                    {
                        fatek = true;
                        config.Protocol = FacWiegDevice.Configuration.ProtocolType.FATEK_MASTER;
                    }
                    else if (tabProtocol.SelectedItem == tabFatekSlave)
                    {
                        fatek = true;
                        config.Protocol = FacWiegDevice.Configuration.ProtocolType.FATEK_SLAVE;
                    }
                    else if (tabProtocol.SelectedItem == tabModbusMaster)
                    {
                        config.Protocol = FacWiegDevice.Configuration.ProtocolType.MODBUS_RTU_MASTER;
                    }
                    else
                    {
                        config.Protocol = FacWiegDevice.Configuration.ProtocolType.MODBUS_RTU_SLAVE;
                    }

                    // All four address boxes hold the same value; the selected protocol family
                    // decides which box is read.
                    if (fatek) UInt32.TryParse(edtFMaddr.Text, out config.Protocol_Address);
                    else UInt32.TryParse(edtMMaddr.Text, out config.Protocol_Address);

                    fatekRegStringToIndex(edtFtMasterReadyData.Text, out config.Fatek_RegIndicatorEL, out config.Fatek_RegIndicatorIndex);
                    fatekRegStringToIndex(edtFtMasterData.Text, out config.Fatek_RegDataEL, out config.Fatek_RegDataIndex);
                    fatekRegStringToIndex(edtFtMasterDiagnostic.Text, out config.Fatek_RegDiagnosticEL, out config.Fatek_RegDiagnosticIndex);

                    // An empty or unparsable Modbus box gives class NONE and index 0.
                    modbusAddressToIndex(edtMbMasterDataReady.Text, out config.Modbus_IndicatorClass, out config.Modbus_IndicatorIndex);
                    modbusAddressToIndex(edtMbMasterData.Text, out config.Modbus_DataClass, out config.Modbus_DataIndex);
                    modbusAddressToIndex(edtMbMasterDiagnostic.Text, out config.Modbus_DiagnosticClass, out config.Modbus_DiagnosticIndex);
                }
                catch (Exception ex)
                {
                    // Any failure is logged, and the partly filled configuration is still
                    // returned.
                    Log.Write(ex);
                }
                return config;
            }
            set
            {
                // Setting these texts raises the boxes' TextChanged handlers, which mirror the
                // text and call updateConfigChanged against the old baseline. Callers assign
                // originalConfig afterwards and call updateConfigChanged again, so the final state
                // is measured against the new values.
                try
                {
                    cbxBaudrate.Text = value.Port_Baudrate.ToString();
                    cbxParity.SelectedIndex = Lib.Sat((int)value.Port_Parity, 0, cbxParity.Items.Count - 1);
                    cbxDataBits.Text = value.Port_DataBits.ToString();
                    // Stop bits are not part of Configuration, so the box is always set to 1.
                    cbxStopBits.Text = "1";
                    edtResponseTimeout.Text = value.Protocol_ResponseTimeout.ToString();
                    edtResponseDelay.Text = value.Protocol_ResponseDelay.ToString();

                    // Any nonzero swap value selects the second item.
                    cbxWiegandSwap.SelectedIndex = value.Wiegand_DataSwap == 0 ? 0 : 1;
                    // If the device value is not in wiegandBitsConverter, or the data size matches
                    // no item Tag, the previous selection stays.
                    for (int i = 0; i < wiegandBitsConverter.Length; i++)
                        if (wiegandBitsConverter[i] == value.Wiegand_Bits) cbxWiegandBits.SelectedIndex = i;
                    for (int i = 0; i < cbxWiegandDataSize.Items.Count; i++)
                        if (((ComboBoxItem)cbxWiegandDataSize.Items[i]).Tag.ToString() == value.Wiegand_DataSize.ToString()) cbxWiegandDataSize.SelectedIndex = i;

                    // The one address is written to all four protocol tabs, so switching tabs
                    // keeps it.
                    String text = value.Protocol_Address.ToString();
                    edtFMaddr.Text = text;
                    edtFSaddr.Text = text;
                    edtMMaddr.Text = text;
                    edtMSaddr.Text = text;


                    // The Fatek and Modbus register texts go to both the master and the slave
                    // boxes.
                    text = fatekIndexToString(value.Fatek_RegIndicatorEL, value.Fatek_RegIndicatorIndex);
                    edtFtMasterReadyData.Text = text;
                    edtFtSlaveReadyData.Text = text;
                    text = fatekIndexToString(value.Fatek_RegDataEL, value.Fatek_RegDataIndex);
                    edtFtMasterData.Text = text;
                    edtFtSlaveData.Text = text;
                    text = fatekIndexToString(value.Fatek_RegDiagnosticEL, value.Fatek_RegDiagnosticIndex);
                    edtFtMasterDiagnostic.Text = text;
                    edtFtSlaveDiagnostic.Text = text;


                    text = modbusIndexToString(value.Modbus_IndicatorClass, value.Modbus_IndicatorIndex);
                    edtMbMasterDataReady.Text = text;
                    edtMbSlaveDataReady.Text = text;

                    text = modbusIndexToString(value.Modbus_DataClass, value.Modbus_DataIndex);
                    edtMbMasterData.Text = text;
                    edtMbSlaveData.Text = text;

                    text = modbusIndexToString(value.Modbus_DiagnosticClass, value.Modbus_DiagnosticIndex);
                    edtMbMasterDiagnostic.Text = text;
                    edtMbSlaveDiagnostic.Text = text;

                    // A protocol value outside these four leaves the selected tab unchanged.
                    switch (value.Protocol)
                    {
                        case FacWiegDevice.Configuration.ProtocolType.FATEK_MASTER:
                            tabProtocol.SelectedItem = tabFatekMaster;
                            break;
                        case FacWiegDevice.Configuration.ProtocolType.FATEK_SLAVE:
                            tabProtocol.SelectedItem = tabFatekSlave;
                            break;
                        case FacWiegDevice.Configuration.ProtocolType.MODBUS_RTU_MASTER:
                            tabProtocol.SelectedItem = tabModbusMaster;
                            break;
                        case FacWiegDevice.Configuration.ProtocolType.MODBUS_RTU_SLAVE:
                            tabProtocol.SelectedItem = tabModbusSlave;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }

        /// <summary>
        /// Parses a Modbus address into a class and a zero-based index. The hundred-thousands digit
        /// picks the class (0 coil, 1 discrete input, 3 input register, 4 holding register), and
        /// the rest minus one is the index, so 400010 gives HOLDING_REGISTERS and 9. Other leading
        /// digits leave NONE but still produce an index; unparsable text gives NONE and 0.
        /// </summary>
        private void modbusAddressToIndex(String text, out FacWiegDevice.Configuration.ModbusRegisterClass dataClass, out UInt32 dataIndex)
        {
            dataClass = FacWiegDevice.Configuration.ModbusRegisterClass.NONE;
            dataIndex = 0;

            UInt32 data;

            if (UInt32.TryParse(text.Trim(), out data))
            {
                switch (data / 100000)
                {
                    case 0:
                        dataClass = FacWiegDevice.Configuration.ModbusRegisterClass.COIL;
                        break;
                    case 1:
                        dataClass = FacWiegDevice.Configuration.ModbusRegisterClass.DISCRETE_INPUTS;
                        break;
                    case 3:
                        dataClass = FacWiegDevice.Configuration.ModbusRegisterClass.INPUT_REGISTERS;
                        break;
                    case 4:
                        dataClass = FacWiegDevice.Configuration.ModbusRegisterClass.HOLDING_REGISTERS;
                        break;
                }

                // The 1-based address becomes a 16-bit index, so 465536 gives 65535. A remainder of
                // 0, such as 400000, wraps to 0xFFFF.
                dataIndex = ((data % 100000) - 1) & 0xFFFF;
            }

        }

        /// <summary>
        /// Splits a Fatek name at its first digit after trimming and upper-casing. 'r100' gives R
        /// and 100, 'x' gives X and 0, and '100' gives an empty letter part, which
        /// fatekIndexToString later shows as an empty box. A number part that does not parse leaves
        /// index 0.
        /// </summary>
        private void fatekRegStringToIndex(String text, out String dataEL, out UInt32 dataIndex)
        {
            dataIndex = 0;
            dataEL = String.Empty;
            text = text.Trim().ToUpper();

            Match idx = findDigit.Match(text);
            if (idx.Success)
            {
                dataEL = text.Substring(0, idx.Index);
                UInt32.TryParse(text.Substring(idx.Index), out dataIndex);
            }
            else
            {
                dataEL = text;
            }
        }

        /// <summary>
        /// Callback for Comm.Disconnect. It logs and shows the disconnected state and leaves the
        /// settings page, which needs a connection; the monitor page stays as it is.
        /// </summary>
        private Object disconnectResult(Message arg)
        {
            Log.Write(LogType.Normal, Properties.Strings.strDisconnected);
            lblConnState.Text = Properties.Strings.strDisconnected;
            if (tabContent.SelectedItem == tabSettings) tabContent.SelectedItem = tabMonitor;
            return null;
        }

        /// <summary>
        /// Going back to the connection page asks first when there are unsaved edits, and if the
        /// user declines, nothing happens. A live connection is closed before the page switches.
        /// </summary>
        private void BtnConnection_Click(object sender, RoutedEventArgs e)
        {
            if (ConfigWarning())
            {
                if (Comm.State == FacWiegComm.CommState.Connected) Comm.Disconnect(disconnectResult);
                tabContent.SelectedItem = tabConnection;
            }
        }


        /// <summary>
        /// Handles each poll result. Arg1 RESULT_OK means success, RESULT_NO_CONNECT closes the
        /// connection, and any other value is logged as an error code.
        /// </summary>
        private Object stateResult(Message msg)
        {
            switch (msg.Arg1)
            {
                case FacWiegComm.RESULT_OK:
                    FacWiegDevice.CmdStateData state = (FacWiegDevice.CmdStateData)msg.Obj;
                    if (state != null)
                    {
                        lblConnState.Inlines.Clear();

                        // Uptime in seconds is shown in TimeSpan general format, so 3700 s appears
                        // as 1:01:40.
                        TimeSpan t = TimeSpan.FromSeconds(state.UpTime);
                        lblConnState.Inlines.Add(new Run(string.Format(Properties.Strings.strMachineUptime, t.ToString("g"))));

                        if (state.LastId_Valid)
                        {
                            // The age of the last ID is the uptime minus the uptime when the ID
                            // was read. UpTime 3700 and LastId_Time 3640 give 60 s, shown as
                            // 0:01:00.
                            TimeSpan d = TimeSpan.FromSeconds(state.UpTime - state.LastId_Time);
                            lblConnState.Inlines.Add(new Run("   " + string.Format(Properties.Strings.strLastCode, state.LastId_String, state.LastId_Bits, d.ToString("g"))));
                        }

                        if (state.ProtocolError) lblConnState.Inlines.Add(new Run("   " + Properties.Strings.strProtocolError) { Foreground = BadColor });

                        // A Wiegand error hides the invalid-ID notice, so at most one Wiegand
                        // message is shown.
                        if (state.WiegandError)
                            lblConnState.Inlines.Add(new Run("   " + Properties.Strings.strWiegandDown) { Foreground = BadColor });
                        else if (state.WiegandInvalidId)
                            lblConnState.Inlines.Add(new Run("   " + Properties.Strings.strLastWiegandInvalid) { Foreground = BadColor });

                        // The first poll of a session only sets the baseline. Later polls log the
                        // ID when its value, bit count or read time changes, so the same card read
                        // twice is logged again because its time differs.
                        if (lastState != null)
                        {
                            if ((lastState.LastId != state.LastId || lastState.LastId_Bits != state.LastId_Bits) ||
                                 lastState.LastId_Time != state.LastId_Time)
                            {
                                Log.Write(LogType.Normal, string.Format("ID: {0}", state.LastId_String));
                            }
                        }
                        lastState = state;
                    }
                    else
                    {
                        Log.Write(LogType.Error, "Invalid msg.Obj type");
                    }
                    break;
                // A lost connection during polling is closed through disconnectResult, which also
                // leaves the settings page.
                case FacWiegComm.RESULT_NO_CONNECT:
                    Comm.Disconnect(disconnectResult);
                    break;
                default:
                    Log.Write(LogType.Error, string.Format("Error {0}", msg.Arg1));
                    break;
            }
            return null;
        }

        /// <summary>
        /// Callback for Comm.Connect. On success it loads the device configuration into the form
        /// and sets it as the baseline before polling starts. The baseline is assigned after the
        /// setter, so the form's own TextChanged checks are followed by a final compare with the
        /// device values. A failure is only logged, and the page the button opened stays shown.
        /// </summary>
        private Object connectResult(Message msg)
        {

            if (msg.Arg1 == FacWiegComm.RESULT_OK)
            {
                FacWiegComm.ConnectResultInfo info = msg.Obj as FacWiegComm.ConnectResultInfo;

                if (info == null)
                {
                    Log.Write(LogType.Error, "Invalid msg.Obj type");
                }
                else
                {
                    Log.Write(LogType.Normal, "Connected");
                    this.Config = info.Config;
                    this.originalConfig = info.Config;
                    updateConfigChanged();

                    // Polling starts only after a successful connect, so stateResult always sees a
                    // connected session; its first poll is the new session's baseline.
                    lastState = null;
                    Comm.StartStatePolling(stateResult);
                }
            }
            else
            {
                Log.Write(LogType.Normal, String.Format("Can't connect error={0}", msg.Arg1));
            }
            return null;
        }

        private void BtnMonitor_Click(object sender, RoutedEventArgs e)
        {
            // Connects only when not already connected, and shows the monitor page at once, before
            // the connect result arrives.
            if (Comm.State != FacWiegComm.CommState.Connected) Comm.Connect(connectResult, CommPort);
            tabContent.SelectedItem = tabMonitor;
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Works like the monitor button but opens the settings page; if the connection later
            // drops, disconnectResult moves back to the monitor page.
            if (Comm.State != FacWiegComm.CommState.Connected) Comm.Connect(connectResult, CommPort);
            tabContent.SelectedItem = tabSettings;
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Accepts a coil address (1–65536) or a discrete input address (100001–165536). Empty text
        /// is allowed and gives -1. Colors the box green or red. Returns true when the text is
        /// valid.
        /// </summary>
        Boolean mbCoilVerify(TextBox edit, out int resultAddress)
        {
            Boolean ret = false;
            Boolean valid = false;

            String text = edit.Text.Trim();
            resultAddress = 0;

            if (!String.IsNullOrEmpty(text))
            {

                // The regex rejects signs, spaces and more than six digits before the range check,
                // so TryParse only sees plain digits.
                ret = mbAddressTest.IsMatch(text);
                if (ret)
                {
                    int data;
                    ret = Int32.TryParse(text, out data);
                    if (ret)
                    {
                        if ((data >= 1 && data <= 65536) || (data >= 100001 && data <= 165536))
                        {
                            resultAddress = data;
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }
            else
            {
                ret = true;
                resultAddress = -1;
            }

            if (ret)
            {
                edit.Foreground = OkColor;
                valid = true;
            }
            else
            {
                edit.Foreground = BadColor;
            }
            return valid;
        }

        /// <summary>
        /// Works like mbCoilVerify for register addresses: input registers 300001 to 365536 and
        /// holding registers 400001 to 465536. Empty text is valid and gives -1. Anything else,
        /// such as 400000 or 100001, turns the box red and returns false.
        /// </summary>
        Boolean mbRegisterVerify(TextBox edit, out int resultAddress)
        {
            Boolean ret = false;
            Boolean valid = false;

            String text = edit.Text.Trim();
            resultAddress = 0;

            if (!String.IsNullOrEmpty(text))
            {

                ret = mbAddressTest.IsMatch(text);
                if (ret)
                {
                    int data;
                    ret = Int32.TryParse(text, out data);
                    if (ret)
                    {
                        if ((data >= 300001 && data <= 365536) || (data >= 400001 && data <= 465536))
                        {
                            resultAddress = data;
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }
            else
            {
                ret = true;
                resultAddress = -1;
            }

            if (ret)
            {
                edit.Foreground = OkColor;
                valid = true;
            }
            else
            {
                edit.Foreground = BadColor;
            }
            return valid;
        }

        /// <summary>
        /// Checks a Fatek register name, case-insensitive: R, D or F followed by a number from 0 to
        /// 65535. resultAddress gets the normalized form, so 'r12' gives R00012. Empty text is
        /// valid with an empty result. Colors the box and returns whether the text is valid.
        /// </summary>
        Boolean fatRegisterVerify(TextBox edit, out String resultAddress)
        {
            Boolean ret = false;
            Boolean valid = false;

            String text = edit.Text.Trim().ToUpper();
            resultAddress = string.Empty;

            if (!String.IsNullOrEmpty(text))
            {

                ret = fatRegisterTest.IsMatch(text);
                if (ret)
                {
                    int data;

                    // Everything after the first letter has to parse as a whole number, so letters
                    // after the digits make this fail.
                    ret = Int32.TryParse(text.Substring(1), out data);
                    if (ret)
                    {
                        if (data >= 0 && data <= 0xFFFF)
                        {
                            resultAddress = string.Format("{0}{1,5:D5}", text.Substring(0, 1), data);
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }
            else
            {
                ret = true;
            }

            if (ret)
            {
                edit.Foreground = OkColor;
                valid = true;
            }
            else
            {
                edit.Foreground = BadColor;
            }
            return valid;
        }


        /// <summary>
        /// The same check for Fatek relay names: X, Y, M or S with a number from 0 to 9999, padded
        /// to four digits, so 'x5' gives X0005.
        /// </summary>
        Boolean fatRelayVerify(TextBox edit, out String resultAddress)
        {
            Boolean ret = false;
            Boolean valid = false;

            String text = edit.Text.Trim().ToUpper();
            resultAddress = string.Empty;

            if (!String.IsNullOrEmpty(text))
            {

                ret = fatRelayTest.IsMatch(text);
                if (ret)
                {
                    int data;

                    ret = Int32.TryParse(text.Substring(1), out data);
                    if (ret)
                    {
                        if (data >= 0 && data <= 9999)
                        {
                            resultAddress = string.Format("{0}{1,4:D4}", text.Substring(0, 1), data);
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }
            }
            else
            {
                ret = true;
            }

            if (ret)
            {
                edit.Foreground = OkColor;
                valid = true;
            }
            else
            {
                edit.Foreground = BadColor;
            }
            return valid;
        }

        /// <summary>
        /// Each Modbus handler checks its own box first, so the color updates even before the
        /// window is initialized. Only valid text is copied to the partner tab and counted as a
        /// change; an invalid entry stays only in the box being edited.
        /// </summary>
        private void TxtMbSlaveDataReady_TextChanged(object sender, TextChangedEventArgs e)
        {
            int addr;
            if (mbCoilVerify(edtMbSlaveDataReady, out addr) && this.IsInitialized)
            {
                edtMbMasterDataReady.Text = edtMbSlaveDataReady.Text;
                updateConfigChanged();
            }
        }

        private void TxtMbMasterDataReady_TextChanged(object sender, TextChangedEventArgs e)
        {
            int addr;
            if (mbCoilVerify(edtMbMasterDataReady, out addr) && this.IsInitialized)
            {
                edtMbSlaveDataReady.Text = edtMbMasterDataReady.Text;
                updateConfigChanged();
            }
        }

        /// <summary>
        /// The data and diagnostic boxes take register addresses, while the ready boxes take coil
        /// or discrete input addresses.
        /// </summary>
        private void TxtMbMasterData_TextChanged(object sender, TextChangedEventArgs e)
        {
            int addr;
            if (mbRegisterVerify(edtMbMasterData, out addr) && this.IsInitialized)
            {
                edtMbSlaveData.Text = edtMbMasterData.Text;
                updateConfigChanged();
            }
        }

        private void TxtMbMasterDiagnostic_TextChanged(object sender, TextChangedEventArgs e)
        {
            int addr;
            if (mbRegisterVerify(edtMbMasterDiagnostic, out addr) && this.IsInitialized)
            {
                edtMbSlaveDiagnostic.Text = edtMbMasterDiagnostic.Text;
                updateConfigChanged();
            }
        }


        private void TxtMbSlaveDiagnostic_TextChanged(object sender, TextChangedEventArgs e)
        {
            int addr;
            if (mbRegisterVerify(edtMbSlaveDiagnostic, out addr) && this.IsInitialized)
            {
                edtMbMasterDiagnostic.Text = edtMbSlaveDiagnostic.Text;
                updateConfigChanged();
            }
        }

        private void TxtMbSlaveData_TextChanged(object sender, TextChangedEventArgs e)
        {
            int addr;
            if (mbRegisterVerify(edtMbSlaveData, out addr) && this.IsInitialized)
            {
                edtMbMasterData.Text = edtMbSlaveData.Text;
                updateConfigChanged();
            }
        }

        /// <summary>
        /// The Fatek data and diagnostic boxes accept register names only and are copied to the
        /// slave tab when valid.
        /// </summary>
        private void FatMasterData_TextChanged(object sender, TextChangedEventArgs e)
        {
            String addr;
            if (fatRegisterVerify(edtFtMasterData, out addr) && this.IsInitialized)
            {
                edtFtSlaveData.Text = edtFtMasterData.Text;
                updateConfigChanged();
            }
        }

        private void EdtFtMasterDiagnostic_TextChanged(object sender, TextChangedEventArgs e)
        {
            String addr;
            if (fatRegisterVerify(edtFtMasterDiagnostic, out addr) && this.IsInitialized)
            {
                edtFtSlaveDiagnostic.Text = edtFtMasterDiagnostic.Text;
                updateConfigChanged();
            }
        }

        private void EdtFtSlaveData_TextChanged(object sender, TextChangedEventArgs e)
        {
            String addr;
            if (fatRegisterVerify(edtFtSlaveData, out addr) && this.IsInitialized)
            {
                edtFtMasterData.Text = edtFtSlaveData.Text;
                updateConfigChanged();
            }
        }

        private void EdtFtSlaveDiagnostic_TextChanged(object sender, TextChangedEventArgs e)
        {
            String addr;
            if (fatRegisterVerify(edtFtSlaveDiagnostic, out addr) && this.IsInitialized)
            {
                edtFtMasterDiagnostic.Text = edtFtSlaveDiagnostic.Text;
                updateConfigChanged();
            }
        }

        /// <summary>
        /// The ready box accepts a register name or a relay name. Because || stops at the first
        /// true result, the relay check runs only when the register check fails, and whichever
        /// check runs last sets the color. 'X10' fails as a register (red) and then passes as a
        /// relay (green), while 'R10' passes at once.
        /// </summary>
        private void EdtFtSlaveReadyData_TextChanged(object sender, TextChangedEventArgs e)
        {
            String addr;
            if ((fatRegisterVerify(edtFtSlaveReadyData, out addr) || fatRelayVerify(edtFtSlaveReadyData, out addr)) &&
                this.IsInitialized)
            {
                edtFtMasterReadyData.Text = edtFtSlaveReadyData.Text;
                updateConfigChanged();
            }
        }

        private void EdtFtMasterReadyData_TextChanged(object sender, TextChangedEventArgs e)
        {
            String addr;
            if ((fatRegisterVerify(edtFtMasterReadyData, out addr) || fatRelayVerify(edtFtMasterReadyData, out addr)) &&
                this.IsInitialized)
            {
                edtFtSlaveReadyData.Text = edtFtMasterReadyData.Text;
                updateConfigChanged();
            }
        }

        /// <summary>
        /// Switching between autodetect and manual port re-evaluates the connection buttons.
        /// </summary>
        private void RadioAutodetect_Checked(object sender, RoutedEventArgs e)
        {
            enableConnection();
        }

        private void RadioManualPort_Checked(object sender, RoutedEventArgs e)
        {
            enableConnection();
        }

        private void LstCommPorts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            enableConnection();
        }

        private void LstCommPorts_TextChanged(object sender, TextChangedEventArgs e)
        {
            enableConnection();
        }

        private void LstCommPorts_DropDownClosed(object sender, EventArgs e)
        {
            enableConnection();
        }

        /// <summary>
        /// Writes the form's current configuration, and the device's answer is loaded back through
        /// writeConfigResult. Does nothing when not connected.
        /// </summary>
        private void BtnWrite_Click(object sender, RoutedEventArgs e)
        {
            if (Comm.State == FacWiegComm.CommState.Connected)
            {
                Comm.WriteReadConfig(writeConfigResult, Config);
            }
        }

        /// <summary>
        /// On success, the returned configuration, when present, replaces the form and becomes the
        /// baseline, which clears the change highlight. The success message is shown even when no
        /// configuration came back.
        /// </summary>
        private Object writeConfigResult(Message arg)
        {
            if (arg.Arg1 == FacWiegComm.RESULT_OK)
            {
                FacWiegDevice.Configuration value = arg.Obj as FacWiegDevice.Configuration;
                if (value != null)
                {
                    this.Config = value;
                    this.originalConfig = value;
                    updateConfigChanged();
                }
                Msg.Info(this, "Configuration written.");
            }
            else
            {
                Msg.Error(this, "Cannot write configuration!");
            }
            return null;
        }

        /// <summary>
        /// Reloads the form the same way as writeConfigResult but shows no success message. A
        /// failure shows an error and leaves the form as it was.
        /// </summary>
        private Object readConfigResult(Message arg)
        {
            if (arg.Arg1 == FacWiegComm.RESULT_OK)
            {
                FacWiegDevice.Configuration value = arg.Obj as FacWiegDevice.Configuration;
                if (value != null)
                {
                    this.Config = value;
                    this.originalConfig = value;
                    updateConfigChanged();
                }
            }
            else
            {
                Msg.Error(this, "The configuration cannot be read!");
            }
            return null;
        }

        private void BtnDefault_Click(object sender, RoutedEventArgs e)
        {
            if (Comm.State == FacWiegComm.CommState.Connected)
            {
                // Sends the current form with Version set to 255 through the same write path, and
                // loads whatever the device returns.
                FacWiegDevice.Configuration value = this.Config;
                value.Version = 255;
                Comm.WriteReadConfig(writeConfigResult, value);
            }
        }

        private void BtnRead_Click(object sender, RoutedEventArgs e)
        {
            if (Comm.State == FacWiegComm.CommState.Connected)
            {
                // Passes null as the configuration and routes the answer to readConfigResult.
                Comm.WriteReadConfig(readConfigResult, null);
            }
        }

        /// <summary>
        /// LogInterface sink, queued onto the dispatcher so that code on any thread can log. Error,
        /// Exception and Input entries are red and all others green. Exception entries appear only
        /// when Log.LogMode has the Popup flag. Each entry shown is selected and scrolled into
        /// view.
        /// </summary>
        public void Write(LogType type, String text)
        {
            this.Dispatcher.BeginInvoke((Action)(async () =>
            {
                Brush color = OkColor;
                switch (type)
                {
                    case LogType.Error:
                    case LogType.Exception:
                    case LogType.Input:
                        color = BadColor;
                        break;
                }
                if ((type != LogType.Exception) || (Log.LogMode & LogType.Popup) != 0)
                {
                    Run r = new Run(text);
                    r.Foreground = color;
                    lstConsole.Items.Add(r);
                    lstConsole.SelectedIndex = lstConsole.Items.Count - 1;
                    lstConsole.ScrollIntoView(lstConsole.SelectedItem);
                }
            }));
        }

        /// <summary>
        /// There is nothing to flush, because entries are added to the console directly.
        /// </summary>
        public void Flush() { }

        /// <summary>
        /// Closing the log closes nothing here (Window.Close would close the window).
        /// </summary>
        void LogInterface.Close() { }

        private void BtnMonErase_Click(object sender, RoutedEventArgs e)
        {
            lstConsole.Items.Clear();
        }

        /// <summary>
        /// Combo changes are checked when a drop-down closes rather than on each selection.
        /// </summary>
        private void Cbx_DropDownClosed(object sender, EventArgs e)
        {
            updateConfigChanged();
        }

        private void TabProtocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateConfigChanged();
        }

        /// <summary>
        /// Asks the user only when there are unsaved edits on a live connection and returns the
        /// answer, true meaning go on. In all other cases it returns true without asking.
        /// </summary>
        private Boolean ConfigWarning()
        {
            if (this.configChanged && Comm.State == FacWiegComm.CommState.Connected)
            {
                return Msg.WarningYesNo(this, Properties.Strings.strConfigWarning);
            }
            return true;
        }

        private void FrmMain_Closing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled when the user answers no to the unsaved-changes warning.
            if (!ConfigWarning()) e.Cancel = true;
        }
    }
}
