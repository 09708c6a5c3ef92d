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
    /// Supplies the named controls that SerialPortBaseControl looks up by name.
    /// </summary>
    public SerialPortConfig()
      {
      InitializeComponent();
      }
    }
  }
