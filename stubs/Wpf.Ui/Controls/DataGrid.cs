// Stands in for WPF-UI's DataGrid, which is WPF's DataGrid in the library's look; here it keeps WPF's own.
namespace Wpf.Ui.Controls;

public class DataGrid : System.Windows.Controls.DataGrid
{
}
