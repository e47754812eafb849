using System.Windows.Forms;

namespace MelnoRia.AddIn.Common
{
    public class TaskPaneControl : UserControl
    {
    }
}
