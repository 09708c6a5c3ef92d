using System.Windows;
using System.Windows.Controls;

namespace AppLib.Visual.Control
  {
  /// <summary>
  /// Interaction logic for SerialPortConfig.xaml
  /// </summary>
  public partial class SerialPortConfig : UserControl
    {
    /// <summary>
    /// The port settings behind the named controls of this view.
    /// </summary>
    public SerialPortBaseControl PortControl { get; private set; }

    /// <summary>
    /// Supplies the named controls that SerialPortBaseControl looks up by name.
    /// </summary>
    public SerialPortConfig()
      {
      InitializeComponent();
      PortControl = new SerialPortBaseControl(this);
      }
    }
  }
