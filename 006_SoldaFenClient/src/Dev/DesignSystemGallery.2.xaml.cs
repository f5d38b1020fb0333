using System.Windows.Controls;

namespace SoldaFen.Client.Dev;
public partial class DesignSystemGallery : UserControl { }
