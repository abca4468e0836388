using System.Windows.Forms;

namespace MediaServer.PreviewControls
{
    /// <summary>
    /// The base of the panels the main window shows in its preview slot.
    /// </summary>
    public class GenericPreview : UserControl
    {
    }
}
