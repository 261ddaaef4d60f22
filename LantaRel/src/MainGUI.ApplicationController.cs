using System.Windows.Forms;
using Core;

namespace LantaRel
{
    public partial class MainGUI : Form
    {
        /// <summary>
        /// The running application logic, for windows the main window opens without passing it
        /// (the about box).
        /// </summary>
        internal ApplicationLogic ApplicationController
        {
            get { return _applicationController; }
        }
    }
}
