using System.Windows.Forms;

namespace MediaServer
{
    /// <summary>
    /// The button the program's panels and dialogs use.
    /// </summary>
    public class dialogButton : Button
    {
    }
}
