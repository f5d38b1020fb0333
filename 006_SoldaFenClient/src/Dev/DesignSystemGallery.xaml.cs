/*
 * Code-behind whose constructor only loads the control's markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace SoldaFen.Client.Dev;

public partial class DesignSystemGallery : UserControl
{
    public DesignSystemGallery()
    {
        InitializeComponent();
    }
}
